public enum FisCoverageType
{
    Circle,
    ChartDefined,
}
