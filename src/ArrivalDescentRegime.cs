/// <summary>
/// How an arrival is brought down: along the STAR restrictions, at pilot's discretion on the STAR, or in steps with or without a STAR.
/// </summary>
public enum ArrivalDescentRegime
{
    Unset,
    ViaStarRestricted,
    StarPilotsDiscretion,
    SteppedStar,
    SteppedNoStar,
}
