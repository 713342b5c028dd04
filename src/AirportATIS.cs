/*
 * Pairs an ATIS message's display text with its spoken form, set together.
 */
using UnityEngine;

public struct AirportATIS 
{
    public string text;
    public string speak;
    public AirportATIS(string textATIS, string spokenATIS)
    {
        this.text = textATIS;
        this.speak = spokenATIS;
    }

} 
