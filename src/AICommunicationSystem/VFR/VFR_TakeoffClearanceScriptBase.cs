/*
 * Prepares the shared pieces of a VFR takeoff clearance and leaves the wording to a regional
 * subclass. GenerateScript fills the protected fields (wind, runway phrase, wake caution, no-delay
 * phrase, intersection taxiway, circuit direction). It then calls either BuildCircuitCommunication
 * or BuildDepartureCommunication, both of which read those fields, so the fields hold meaningful
 * values only from that call onward. On the circuit path the aircraft is registered with the
 * circuit manager during generation.
 */
using static AircraftData;
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// VFR takeoff clearance script. Builds the circuit clearance when the aircraft is
    /// looking for circuits; the departure clearance otherwise.
    /// </summary>
    public abstract class VFR_TakeoffClearanceScriptBase : ScriptGenerator
    {
        private bool isCommand;
        private WakeDesignation lastWakeOnRunway;
        private string pendingCircuitRunwaySwap;

        protected bool isDirectClearance;
        protected CommonData commonData;
        protected string wind;
        protected TextSpeakPhrase tsRunway;
        protected string circuitDirection;

        protected string noDelay;
        protected string cautionWakeTurbulence;
        protected bool isIntersectionDeparture;
        protected string intersectionTaxiwayText;
        protected string intersectionTaxiwaySpeak;
        protected bool hasKnownCircuitDirection;
        // Region-specific helpers.
        protected abstract string FormatWind(string rawWind);
        protected abstract string GetNoDelay(int roll);
        protected abstract TextSpeakPhrase GetCallsignVerificationPhrase();
        protected abstract string ProcessCircuitDirection(string rawDirection);
        protected abstract void BuildCircuitCommunication(Script script);
        protected abstract void BuildDepartureCommunication(Script script);

        protected VFR_TakeoffClearanceScriptBase(Aircraft targetAircraft, ControllerAI controllerAI,
            bool isProxy, bool isCommand, WakeDesignation lastWakeOnRunway)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.isCommand = isCommand;
            // isDirectClearance is set only from the constructor's isCommand and is not updated
            // here when isCommand is later set to true for callsign verification.
            isDirectClearance = !isCommand;
            this.lastWakeOnRunway = lastWakeOnRunway;
        }

        public override Script GenerateScript()
        {
            commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Script script = new Script(OnScriptComplete);

            string runwayId = flags.assignedRunway;
            // For a runway id not in runwaysById, the method returns a Script built with a null
            // callback, before any field is prepared or OnScriptComplete is registered.
            if (!ControllerAI.Airport.runwaysById.TryGetValue(runwayId, out RunwayDetails runway))
                return new Script(null);

            isIntersectionDeparture = flags.isIntersectionDeparture;
            // The taxiway fields are refreshed only for intersection departures and should be read
            // only when isIntersectionDeparture is true.
            if (isIntersectionDeparture)
            {
                intersectionTaxiwayText = flags.intersectionTaxiwayIcao;
                intersectionTaxiwaySpeak = WordConverter.ConvertLettersToPhonetic(
                    flags.intersectionTaxiwayIcao);
            }

            string rawWind = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            wind = FormatWind(rawWind);

            tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            WakeDesignation myWakeType = TargetAircraft.AircraftData.AirframeWakeType;
            // The comparison uses the enums' underlying numbers. A preceding aircraft whose wake
            // value is higher than this airframe's adds the caution, while an equal or lower value
            // adds nothing. The leading space lets subclasses append it straight after a sentence.
            cautionWakeTurbulence = (int)lastWakeOnRunway > (int)myWakeType
                ? " Caution wake turbulence."
                : string.Empty;

            var incomingResult = ControllerAI.Airport.airportInstance.RunwayController
                .ReturnClosestIncomingAircraft(runwayId);
            Aircraft aircraft = incomingResult.Item1;
            int distance = incomingResult.Item2;
            noDelay = string.Empty;

            // The distance must lie strictly between 0 and 8, so an incoming aircraft at 5
            // triggers the no-delay phrase while one at 0 or 8 does not. The flag is written to
            // the aircraft state at once, and Random.Range(0, 3) picks variant 0, 1 or 2.
            if (aircraft && distance < 8 && distance > 0)
            {
                flags.noDelayTakeoff = true;
                noDelay = GetNoDelay(UnityEngine.Random.Range(0, 3));
            }

            if (TargetAircraft.IsPlayer && !isCommand)
            {
                EvaluatorCommunication evaluatorComms = script.NewEvaluatorCommunication(true);
                isCommand = true;

                TextSpeakPhrase callsignVerification = GetCallsignVerificationPhrase();
                evaluatorComms.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft, ControllerAI, IsProxy, this, callsignVerification);
            }

            // Resolve the airport once for the flight path (circuit vs departure) and the
            // circuit direction lookup. The circuit runway swap is deferred to
            // OnScriptComplete so assignedRunway stays unmodified until the clearance
            // has actually been issued.
            Airport targetAirport = TargetAircraft.ReturnClosestAirport();
            string circuitRunway = flags.vfrCircuitRunway;
            // An empty or null vfrCircuitRunway falls back to the assigned runway.
            if (string.IsNullOrEmpty(circuitRunway))
                circuitRunway = runwayId;
            // Both circuit values are computed on either path, so either Build method can read
            // them.
            hasKnownCircuitDirection = targetAirport.HasExplicitCircuitDirection(circuitRunway);
            circuitDirection = ProcessCircuitDirection(targetAirport.GetCircuitDirection(circuitRunway));

            if (flags.lookingForVFRCircuits)
            {
                // Register the aircraft with the circuit for the circuit runway.
                targetAirport.airportInstance.CircuitManager.RegisterCircuitAircraft(TargetAircraft, circuitRunway);

                // The assigned runway is switched to the circuit runway once the script completes.
                pendingCircuitRunwaySwap = circuitRunway;
                BuildCircuitCommunication(script);
            }
            else
            {
                BuildDepartureCommunication(script);
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            // Only the circuit path sets the pending swap, so departures keep their assigned
            // runway.
            if (!string.IsNullOrEmpty(pendingCircuitRunwaySwap))
                TargetAircraft.AircraftStateFlags.assignedRunway = pendingCircuitRunwaySwap;
        }
    }
}
