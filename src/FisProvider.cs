/// <summary>
/// Who gives a radio service: a LARS radar unit (Basic/Traffic service) or a FISO station (Basic service only).
/// </summary>
public enum FisProvider
{
    Lars,
    Fiso,
}
