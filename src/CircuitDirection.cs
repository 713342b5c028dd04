public enum CircuitDirection
{
    Left,
    Right,
}
