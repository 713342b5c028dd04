/*
 * Holds a serialized list of strings as a Unity asset created from the editor menu, with no logic
 * attached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Automated ATIS Airports")]
public class AutomatedAtisAirportsData : ScriptableObject
{
    [field: SerializeField]
    public List<String> AutomatedAtisAirports { get; private set; } = new List<String>();
}
