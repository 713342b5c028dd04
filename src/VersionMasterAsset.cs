using System;
using UnityEngine;

/// <summary>
/// Identity of the running build - its version, its version class (the entitlement channel) and
/// the features it ships with.
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Version Master")]
public class VersionMasterAsset : ScriptableObject
{
    [Serializable]
    public class BuildVersionData
    {
        // Shown to the player, e.g. "1.4.2".
        public string Version = string.Empty;
        // GUID of the version channel the account must be entitled to.
        public string VersionClass = string.Empty;

        public bool EnableVFR = true;
        public bool EnableTraffic = true;
        public bool EnableLLM = true;
        public bool EnableCPDLC = true;
        public bool EnableEnrouteSectors = true;
        public bool EnableMetricAltitude = true;
        public bool EnableJetwayDocking = true;
        public bool EnableLiveFollow = true;
        public bool EnableTrafficBaroDatumCorrection = true;
        public bool EnableGsxIntegration = true;
    }

    [field: SerializeField]
    public BuildVersionData BuildVersion { get; private set; } = new BuildVersionData();

    // Version of the companion toolbar this build expects.
    [field: SerializeField]
    public string ToolbarVersion { get; private set; } = string.Empty;

    // Internal builds skip the version entitlement check.
    [field: SerializeField]
    public bool InternalBuild { get; private set; }
}
