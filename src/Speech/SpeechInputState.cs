namespace Speech
{
    /// <summary>
    /// Where the exchange between the pilot's microphone and the controllers stands.
    /// </summary>
    public enum SpeechInputState
    {
        None,
        MicReady = None,
        AwaitingSpeech,
        AwaitingTranscription,
        RequestSubmitted,
        TransitionReady,
        NonPlayerSpeaking,
        PlayerAutoRespond,
    }
}
