using System.Collections.Generic;
using System.IO;
using System.Linq;
using ControllerVoices;
using SpeechEngine;
using UI;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

// J21: the controllers' voices on the flight at the gate.
[Collection(AtTheGate.Name)]
public class VoiceTests
{
    readonly ProgramFlight flight;
    public VoiceTests(ProgramFlight flight)
    {
        this.flight = flight;
        flight.Pace = 10;
    }

    // The controller answers in the voice of its airport's area, spoken by the local voice and played on COM1.
    [Fact]
    public void J21_The_controller_speaks_with_its_areas_voice()
    {
        flight.Sim(("com1", "121.800"));
        var ground = flight.Player.TunedControllerAI;
        Assert.StartsWith("London", ground.Character.name);
        var com1 = UnityEngine.Object.FindObjectOfType<SpeechGenerator>();
        var playback = (AudioSource)Wire.Get(com1, "playbackSource");
        flight.Say("radio check");
        // the reply, spoken in the controller's voice
        flight.Check(flight.Until(() => playback.isPlaying && com1.CurrentSpeechRequest?.transmissionType == SpeechTransmission.TransmissionType.ATC));
        Assert.Same(ground.Character, com1.CurrentSpeechRequest.character);
        Assert.True(playback.clip.length > 1);
    }
}

public class VoiceRules
{
    /// <summary>One radio of the scene: a speech generator with its audio sources, mixer group and static clips.</summary>
    static SpeechGenerator Radio(RadioChannel channel)
    {
        var go = new GameObject("SpeechEngine_" + channel);
        go.SetActive(false);
        var radio = go.AddComponent<SpeechGenerator>();
        Wire.Fill(radio);
        foreach (string source in new[] { "playbackSource", "staticSource", "toneSource", "sfx_clickStart", "sfx_clickEnd" })
            Wire.Set(radio, source, go.AddComponent<AudioSource>());
        Wire.Set(Wire.Get(radio, "chatterBucket"), "sfxSources", new List<AudioSource> { go.AddComponent<AudioSource>() });
        Wire.Set(radio, "staticClips", new List<AudioClip> { null, AudioClip.Create("static", 8000, 1, 8000, false) });
        Wire.Set(radio, "comm1Group", new AudioMixerGroup());
        Wire.Set(radio, "channel", channel);
        Wire.Set(radio, "isProxy", channel == RadioChannel.Com2);
        go.SetActive(true);
        return radio;
    }

    static ControllerCharacter Voice(string name, int localIndex, string premiumKey = null)
    {
        var character = ScriptableObject.CreateInstance<ControllerCharacter>();
        character.name = name;
        Wire.Set(character, "LocalVoiceIndex", localIndex);
        Wire.Set(character, "ElevenLabsVoiceKey", premiumKey);
        return character;
    }

    static ControllerCharacterSet Set(params ControllerCharacter[] voices)
    {
        var set = ScriptableObject.CreateInstance<ControllerCharacterSet>();
        Wire.Fill(set);
        set.Controllers.AddRange(voices);
        return set;
    }

    static AudioSource Playback(SpeechGenerator radio) => (AudioSource)Wire.Get(radio, "playbackSource");

    static byte[] Wav(int samples)
    {
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2); w.Write(new byte[samples * 2]);
        return wav.ToArray();
    }

    // Voice quality decides the engine: premium goes to the speech relay with the character's voice while session units last,
    // else (or for a character without a premium voice) the local voice speaks; off speaks nothing but logs and keeps the radio
    // busy for a second.
    [Fact]
    public void QualityPicksRelayLocalOrSilence()
    {
        Wire.Reset();
        var quality = Wire.Asset<VoiceQualityValue>("controllerVoiceQuality");
        Wire.Asset<BoolValue>("voicesEnabledSetting").SetValue(true);
        var radio = Radio(RadioChannel.Com1);
        var log = new List<string>();
        Wire.Asset<LogEvent>().OnEvent += (text, type, toPlayer) => log.Add(text);
        var premium = Voice("premium", 1, "voice-42");
        void Say(string text, ControllerCharacter who) => Wire.Asset<SpeechTransmissionEvent>().Invoke(new SpeechTransmission(
            new TextSpeakPhrase(text), SpeechTransmission.TransmissionType.ATC, who, 0, TransmissionLogType.ATC, 0, default, 40f, false));

        using var relay = new Wire.Service((path, tag, body) => (200, Wav(16000)));
        quality.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Premium;
        Wire.Set(Wire.Asset<SessionInformationAsset>(), "StandardUnits", 1000L);
        Say("Hold short runway 26L", premium);
        Assert.True(Wire.Wait(() => Playback(radio).isPlaying));
        var (_, _, sent) = Assert.Single(relay.Requests);
        Assert.Contains("voice-42", sent);
        Assert.Contains("hold short runway", sent);
        Assert.Equal(2f, Playback(radio).clip.length);

        Say("Line up and wait", Voice("local", 2));
        Assert.True(Wire.Wait(() => log.Count == 2 && Playback(radio).isPlaying && Playback(radio).clip.length != 2f));
        Wire.Set(Wire.Asset<SessionInformationAsset>(), "StandardUnits", 0L);
        Say("Cleared for takeoff", premium);
        Assert.True(Wire.Wait(() => log.Count == 3 && Playback(radio).isPlaying && Playback(radio).clip.length != 2f));
        Assert.Single(relay.Requests);

        quality.speechVoiceQuality = SpeechGenerator.SpeechVoiceQuality.Off;
        Say("Contact departure", premium);
        TestScene.Frames(2);
        Assert.Equal(("Contact departure", true), (log[3], radio.IsPlaying));
        TestScene.Frames(60);
        Assert.True(radio.IsReadyAndNotPlaying);
        Assert.Single(relay.Requests);
    }

    // The voice of a station: the airport's own set, else its area code's set (one letter for the regions that use one), else the
    // accent map's fallback. The voice of an aircraft: its airline's set, else its registration's longest prefix, else the
    // airlines' default set (which also wins when the airline is preferred).
    [Fact]
    public void VoiceChosenByAirportAreaAirlineOrRegistration()
    {
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        ControllerCharacter amsterdam = Voice("amsterdam", 1), uk = Voice("uk", 2), us = Voice("us", 3), fallback = Voice("fallback", 4);
        ControllerCharacterSet ukSet = Set(uk), usSet = Set(us);
        Wire.Set(ukSet, "AccentIndex", 1);
        ukSet.AccentAreaCodes.Add("EG");
        Wire.Set(usSet, "AccentIndex", 2);
        usSet.AccentAreaCodes.Add("K");
        var map = new Texture2D(2, 1);
        map.SetPixel(0, 0, new Color(9 / 255f, 0, 0));
        map.SetPixel(1, 0, new Color(9 / 255f, 0, 0));
        var accents = Wire.Make<AccentLookup>(a => Wire.Set(a, "accentMap", map));
        var manager = Wire.Make<ControllerCharacterManager>(m =>
        {
            ((System.Collections.IList)Wire.Get(m, "characterSetsByAirport")).Add(AirportSet("EHAM", Set(amsterdam)));
            ((List<ControllerCharacterSet>)Wire.Get(m, "characterSets")).AddRange(new[] { ukSet, usSet });
            Wire.Set(m, "fallbackCharacterSet", Set(fallback));
        }, accents);
        var at = new WorldCoordinate(52.3, 4.76);
        Assert.Equal(new[] { amsterdam, uk, us, fallback }, new[] { manager.ReturnCharacterByCodePosition("EH", at, "EHAM"),
            manager.ReturnCharacterByCodePosition("EG", at, "EGKK"), manager.ReturnCharacterByCodePosition("K6", at, "KJFK"),
            manager.ReturnCharacterByCodePosition("LF", at, "LFPG") });

        ControllerCharacter british = Voice("british", 5), dutch = Voice("dutch", 6), n12 = Voice("n12", 7), n = Voice("n", 8), airlines = Voice("airlines", 9);
        var baw = ScriptableObject.CreateInstance<AirlineCharacterSet>();
        Wire.Set(baw, "ControllersSet", Set(british));
        baw.Delimiters.Add("BAW");
        var defaults = ScriptableObject.CreateInstance<AirlineCharacterSet>();
        defaults.IsDefault = true;
        Wire.Set(defaults, "ControllersSet", Set(airlines));
        Wire.Set(commonData.AirlineCharacterMaster, "Defaultset", defaults);
        commonData.AirlineCharacterMaster.AccentSets.AddRange(new[] { defaults, baw });
        Wire.Call(commonData.AirlineCharacterMaster, "BuildDictionary");
        foreach (var (set, prefix) in new[] { (Set(dutch), "PH-"), (Set(n), "N"), (Set(n12), "N12") })
            commonData.RegistrationPrefixVoiceMap.PrefixEntries.Add(new RegistrationPrefixVoiceMap.RegistrationPrefixEntry { ControllersSet = set, Prefixes = { prefix } });

        (ControllerCharacter, DynamicVoiceSource, int) Pick(string airline, string tail, bool preferAirline = false) =>
            (DynamicVoiceSelector.ReturnDynamicCharacter(commonData, airline, tail, out int index, out var source, preferAirlineOverRegistration: preferAirline), source, index);
        Assert.Equal((british, DynamicVoiceSource.Airline, 5), Pick("BAW", "G-EUPT"));
        Assert.Equal((dutch, DynamicVoiceSource.Registration, 6), Pick("KLM", "PH-BXA"));
        Assert.Equal((airlines, DynamicVoiceSource.AirlineDefault, 9), Pick("KLM", "PH-BXA", true));
        Assert.Equal((n12, DynamicVoiceSource.Registration, 7), Pick("", "N123AB"));
        Assert.Equal((airlines, DynamicVoiceSource.AirlineDefault, 9), Pick("XYZ", "ZZ-ABC"));
    }

    static object AirportSet(string icao, ControllerCharacterSet set)
    {
        var entry = System.Activator.CreateInstance(typeof(ControllerCharacterManager).GetNestedType("ControllerSetByAirport", System.Reflection.BindingFlags.NonPublic));
        entry.GetType().GetField("airportIcao").SetValue(entry, icao);
        entry.GetType().GetField("controllerSet").SetValue(entry, set);
        return entry;
    }
}
