public enum GroundHoldSource
{
    None,
}
