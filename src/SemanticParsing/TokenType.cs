namespace SemanticParsing
{
    public enum TokenType
    {
        Altitude,
        Heading,
        Squawk,
        Frequency,
        Runway,
        Taxiway,
        Acknowledgment,
    }
}
