namespace ControllerVoices
{
    public enum VoiceGender
    {
        Unspecified,
        Male,
        Female,
    }
}
