/// <summary>
/// Premium speech model of a controller character; ElevenLabsSpeechPayload turns it into the model id.
/// </summary>
public enum ElevenLabsModel
{
    Turbo_v2,
    Turbo_v2_5,
    MultiLingual,
    Legacy,
}
