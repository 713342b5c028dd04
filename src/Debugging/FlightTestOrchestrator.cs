/*
 * Empty MonoBehaviour with no fields or methods; it only declares the component.
 */
using UnityEngine;

namespace Debugging
{
    public class FlightTestOrchestrator : MonoBehaviour
    {
    }
}
