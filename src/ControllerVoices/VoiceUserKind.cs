namespace ControllerVoices
{
    public enum VoiceUserKind
    {
        Controller,
        Traffic,
    }
}
