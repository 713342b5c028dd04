namespace TrafficAI
{
    /// <summary>
    /// Publisher of an AI traffic model package in the simulator's community folder.
    /// </summary>
    public enum ModelAuthor
    {
        FSLTL,
        AIG,
        JF,
        BravoATG,
        GAMOD,
        MS24,
    }
}
