/*
 * Editor-creatable asset that holds one AircraftData value for debugging.
 */
using UnityEngine;

namespace Debugging
{
    [CreateAssetMenu(menuName = "TorriLio/Debugging/Debug Aircraft Data")]
    public class DebugAircraftData : ScriptableObject
    {
        [field: SerializeField]
        public AircraftData AircraftData { get; private set; }
    }
}
