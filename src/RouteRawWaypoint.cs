using System;

/// <summary>
/// A route fix as the flight plan source gives it (planning service navlog, simulator .PLN or a
/// resolved route string), kept as text until the route is built.
/// </summary>
[Serializable]
public class RouteRawWaypoint
{
    public string fixId;
    public string fixName;
    public string fixType;
    // Decimal degrees in invariant-culture text.
    public string lat;
    public string lon;
    public string planAltitude;
    // SID and STAR fixes are left to the procedure generators.
    public bool isSidStar;
}
