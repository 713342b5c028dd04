public enum GroundInteractionType
{
    None,
    SameDirectionFollow,
    OncomingMerge,
    DepartureSequence,
}
