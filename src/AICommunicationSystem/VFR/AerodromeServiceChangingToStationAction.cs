namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Station choice under the Aerodrome Service frequency change: the pilot tells the station
    /// which unit it is changing to.
    /// </summary>
    public class AerodromeServiceChangingToStationAction : UK_VFR_ChangingToStationAction
    {
        public AerodromeServiceChangingToStationAction(Aircraft aircraft, CommonData commonData, string stationName, string freqText, string freqSpeak, int actionPriority)
            : base(aircraft, commonData, stationName, actionPriority, freqText, freqSpeak)
        {
            actionLlmHint = "The pilot announces they are leaving the frequency for " + stationName + ". Phrases: 'changing to " + stationName + "'.";
        }

        protected override string CallWords => "changing to";
        protected override string CallKeyword => "changing to";

        /// <summary>
        /// The chosen station is recorded and the sub-menu closed as for the UK change; the
        /// request goes to the aerodrome service.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            base.ReturnRequest();
            return new AerodromeServiceChangingFrequencyRequest(aircraft);
        }
    }
}
