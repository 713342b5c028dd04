using System.Net.Http.Headers;
using UnityEngine;

/// <summary>
/// MetaData about the model used. Mostly uneeded
/// </summary>
public class ElevenLabsModelId
{
    public string model_id;
}
/// <summary>
/// A container for the settings used for generating speech
/// </summary>
public class ElevenLabsVoiceSettings
{
    public float stability;
    public float similarity_boost;
    public float style;
    public float speed;
    /// <summary>
    /// Never set by the constructor, so it is serialized as 0.
    /// </summary>
    public int optimize_streaming_latency;

    /// <param name="speed"> Does not work with Turbo models</param>
    public ElevenLabsVoiceSettings(float stability, float similarity_boost, float style, float speed)
    {
        this.stability = stability;
        this.similarity_boost = similarity_boost;
        this.speed = speed;
        this.style = style;
    }
}
/// <summary>
/// Contains all the data required when calling a server to generate speech. Combination of voice settings and metadata.
/// </summary>
public class ElevenLabsSpeechPayload
{
    public string text;
    public string model_id;
    public ElevenLabsVoiceSettings voice_settings;
    /// <summary>
    /// Any unlisted model value falls to the default.
    /// </summary>
    public ElevenLabsSpeechPayload(string text, ElevenLabsVoiceSettings settings, ElevenLabsModel model)
    {
        this.text = text;
        this.voice_settings = settings;
        switch (model)
        {
            case ElevenLabsModel.Legacy:
                model_id = "eleven_monolingual_v1";
                break;
            case ElevenLabsModel.MultiLingual:
                model_id = "eleven_multilingual_v2";
                break;
            case ElevenLabsModel.Turbo_v2_5:
                model_id = "eleven_turbo_v2_5";
                break;
            default:
                model_id = "eleven_turbo_v2";
                break;
        }
    }
}

/// <summary>
/// A container for sending speech generation requests to an ElevenLabs proxy.
/// </summary>
public class ElevenLabsSpeechContainer : BaseSpeechContainer
{
    public string voiceKey;
    public ElevenLabsSpeechPayload payload;

    public ElevenLabsSpeechContainer (string voiceKey, ElevenLabsSpeechPayload payload)
    {
        this.voiceKey = voiceKey;
        this.payload = payload;
        service = 1;
    }

    /// <summary>
    /// This overload ignores modelid and leaves service at 0.
    /// </summary>
    public ElevenLabsSpeechContainer(string voiceKey, string modelid, ElevenLabsSpeechPayload payload)
    {
        this.voiceKey = voiceKey;
        this.payload = payload;
    }
}

/// <summary>
/// Voice configuration used in Google Speech output
/// </summary>
public class GoogleAudioConfig
{
    public string audioEncoding = "MP3";
}
/// <summary>
/// Voice configuration used in Google Speech output
/// </summary>
public class GoogleVoice
{
    public string languageCode;
    public string name;
    public string ssmlGender = "MALE";

    /// <summary>
    /// audioConfig is ignored. GoogleBody always creates its own MP3 config.
    /// </summary>
    public GoogleVoice(string languageCode, string name, GoogleAudioConfig audioConfig)
    {
        this.languageCode = languageCode;
        this.name = name;
    }
}

/// <summary>
/// A container for speech generation text
/// </summary>
public class GoogleText
{
    public string text;
    public GoogleText(string text)
    {
        this.text = text;
    }
}

/// <summary>
/// Combines Voice, Text and Audio config together.
/// </summary>
public class GoogleBody
{
    public GoogleText input;
    public GoogleVoice voice;
    public GoogleAudioConfig audioConfig;
    public GoogleBody(GoogleText input, GoogleVoice voice)
    {
        this.input = input;
        this.voice = voice;
        this.audioConfig = new GoogleAudioConfig();
    }
}

/// <summary>
/// A settings container for Google speech requests
/// </summary>
public class GoogleSpeechContainer : BaseSpeechContainer
{
    public GoogleBody payload;
    public GoogleSpeechContainer(GoogleBody body)
    {
        this.service = 2;
        this.payload = body;
    }
}
