/*
 * Empty MonoBehaviour with no state; InputManager holds a serialized reference to it.
 */
using UnityEngine;

public class HidFilter : MonoBehaviour
{
}
