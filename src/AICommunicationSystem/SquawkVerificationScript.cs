/*
 * Asks the target aircraft to confirm or reset its transponder code, but only while its assigned
 * squawk still equals the code captured when the generator was created. The firmer flag selects
 * the stronger "reset" wording.
 */
namespace AICommunicationSystem
{
    public class SquawkVerificationScript : ScriptGenerator
    {
        /// <summary>
        /// Captured at construction and compared with the aircraft's current assignment each time a
        /// script is generated.
        /// </summary>
        private readonly string assignedSquawk;
        private readonly bool firmer;

        public SquawkVerificationScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string assignedSquawk, bool firmer) : base(targetAircraft, controllerAI, isProxy)
        {
            this.assignedSquawk = assignedSquawk;
            this.firmer = firmer;
        }

        public override Script GenerateScript()
        {
            string aircraftSquawk = TargetAircraft.AircraftStateFlags.assignedSquawk;

            // A null or empty current assignment, or one that has changed since construction,
            // returns null instead of a script. For example, a captured 4521 with the aircraft now
            // assigned 7312 gives null.
            if (string.IsNullOrEmpty(aircraftSquawk) || aircraftSquawk != assignedSquawk)
                return null;

            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(true);

            // With firmer true and code 4521, the line reads "<callsign>, reset squawk 4521.";
            // with firmer false it says "confirm squawk 4521." instead.
            string squawkText = firmer ? ("reset squawk " + assignedSquawk) : ("confirm squawk " + assignedSquawk);

            atcComm.transmission.NewPhrase(callsignText + ", " + squawkText + ".", callsignSpoken + ", " + squawkText + "."); 

            return script;
        }

    }
}
