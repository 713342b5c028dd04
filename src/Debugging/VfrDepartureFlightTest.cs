/*
 * Empty MonoBehaviour with no fields or methods; it only declares the component.
 */
#nullable enable
using UnityEngine;
using TrafficAI;

namespace Debugging
{
    public class VfrDepartureFlightTest : MonoBehaviour
    {
    }
}
