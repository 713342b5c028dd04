namespace AICommunicationSystem
{
    /// <summary>
    /// How a keyword of a parse evaluator is matched against the transcription.
    /// </summary>
    public enum KeywordParseRule
    {
        Exact,
        NumericExact,
        NumericFormat,
        RadioExact,
        RunwayExact,
        TaxiExact,
        CallsignExactNumeric,
        CallsignExactAlphabetic,
    }
}
