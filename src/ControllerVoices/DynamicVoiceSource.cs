namespace ControllerVoices
{
    /// <summary>
    /// Which mapping chose a dynamic voice: the registration prefix, the airline, the airline default set, or none.
    /// </summary>
    public enum DynamicVoiceSource
    {
        None,
        Registration,
        Airline,
        AirlineDefault,
    }
}
