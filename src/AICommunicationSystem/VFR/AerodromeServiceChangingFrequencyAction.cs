namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR Aerodrome Service frequency change. The pilot tells the station it is leaving the
    /// frequency; when built as the sub-menu opener it expands into the nearby stations instead.
    /// </summary>
    public class AerodromeServiceChangingFrequencyAction : UK_VFR_ChangingFrequencyAction
    {
        public AerodromeServiceChangingFrequencyAction(Aircraft aircraft, CommonData commonData, bool startingSubMenu, int priority)
            : base(aircraft, commonData, startingSubMenu, priority)
        {
            // Inside the station list this is the generic "other station" choice.
            actionName = startingSubMenu ? "Report Changing Frequency" : "Changing Frequency";
            actionLlmHint = "The pilot announces to the uncontrolled field's station that they are leaving the frequency. Phrases: 'changing frequency', 'changing to', 'leaving frequency'.";
            // It stands in the exclusive station list while that list is shown, whatever its priority.
            if (!startingSubMenu)
            {
                isExclusiveSubMenu = aircraft.AircraftStateFlags.showChangingFrequencySubMenu;
            }
        }

        protected override string CallWords => "changing frequency";
        protected override string CallKeyword => "frequency change";

        /// <summary>
        /// The sub-menu is closed and no station is recorded, as for the UK change; the request
        /// goes to the aerodrome service.
        /// </summary>
        public override AtcRequestBase ReturnRequest()
        {
            base.ReturnRequest();
            return new AerodromeServiceChangingFrequencyRequest(aircraft);
        }
    }
}
