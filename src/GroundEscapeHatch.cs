public enum GroundEscapeHatch
{
    None,
}
