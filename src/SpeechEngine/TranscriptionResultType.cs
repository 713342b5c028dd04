namespace SpeechEngine
{
    public enum TranscriptionResultType
    {
        Success,
        Empty,
        NoAudio,
        ParseFailed,
        NetworkError,
        Cancelled,
    }
}
