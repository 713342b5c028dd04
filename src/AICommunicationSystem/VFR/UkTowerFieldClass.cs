namespace AICommunicationSystem.VFR
{
    public enum UkTowerFieldClass
    {
        Standard,
        AtzOnly,
        TowerField,
        Contained,
        CtrOwner,
        Delegated,
        DelegatedFull,
        Regional,
    }
}
