/// <summary>
/// Category of an airspace volume as written in the airspace table.
/// </summary>
public enum AirspaceCategory
{
    Other,
    Controlled,
    Restricted,
    Prohibited,
    Danger,
}
