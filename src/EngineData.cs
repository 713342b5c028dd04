/*
 * Keeps two integer values and a one-way started flag: SetEngineRotationData always stores both
 * values, but returns true only on the first call where either value is nonzero.
 */
using System;
using UnityEngine;

[Serializable]
public class EngineData
{
    public bool EngineStarted { get; private set; }

    public int Nodal1;
    public int Nodal2;

    public EngineData()
    {
        Nodal1 = 0;
        Nodal2 = 0;
        EngineStarted = false;
    }

    public bool SetEngineRotationData(int nodal1, int nodal2)
    {
        Nodal1 = nodal1;
        Nodal2 = nodal2;

        if (EngineStarted) return false;
        if (Nodal1 == 0 && Nodal2 == 0) return false;

        EngineStarted = true;
        return true;
    }
}
