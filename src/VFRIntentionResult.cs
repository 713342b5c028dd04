public enum VFRIntentionResult
{
    None,
    Unknown,
    Departure,
    Circuits,
    Parking,
}
