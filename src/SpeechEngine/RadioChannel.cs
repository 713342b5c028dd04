namespace SpeechEngine
{
    public enum RadioChannel
    {
        Com1,
        Com2,
    }
}
