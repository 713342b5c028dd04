namespace AICommunicationSystem
{
    /// <summary>
    /// Resolves the VFR fallback region from a setting. Unset or native-default
    /// settings return the controller's native region.
    /// </summary>
    public static class VfrRegionPreference
    {
        public static ControllerAI.AIRegion ResolveFallback(IntValue setting, ControllerAI.AIRegion nativeDefault)
        {
            // A null setting resolves to the native default; any value outside US, UK or AU also
            // falls to the native region.
            VfrFallbackRegion p = setting != null ? (VfrFallbackRegion)setting.Value : VfrFallbackRegion.NativeDefault;
            switch (p)
            {
                case VfrFallbackRegion.US: return ControllerAI.AIRegion.US;
                case VfrFallbackRegion.UK: return ControllerAI.AIRegion.UK;
                case VfrFallbackRegion.AU: return ControllerAI.AIRegion.AU;
                default:                   return nativeDefault;
            }
        }
    }
}
