/*
 * Tries to assign VFR parking to the aircraft, then hands off at once. If the assignment
 * completed, it starts the final taxi-to-gate instruction; otherwise it starts the
 * no-parking-available script. This script transmits nothing itself and only pushes one of these
 * two.
 */
using AICommunicationSystem.IFR;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class VFR_AssignRampAndTaxiScript : ScriptGenerator
    {
        public VFR_AssignRampAndTaxiScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            ScriptCommon.TryAssignVFRParking(TargetAircraft, ControllerAI);

            EvaluatorCommunication evaluatorComm = script.NewEvaluatorCommunication(false);
            // Read right after TryAssignVFRParking, so the flag reflects this attempt or an
            // earlier completed one.
            if (TargetAircraft.AircraftStateFlags.gateAssignmentComplete)
            {
                evaluatorComm.pushScriptOnStart = new TaxiToGateInstructionFinal(TargetAircraft, ControllerAI, IsProxy, false);
                return script;
            }

            evaluatorComm.pushScriptOnStart = new TaxiToGateNoAvailable(TargetAircraft, ControllerAI, IsProxy, false);
            return script;
        }
    }
}
