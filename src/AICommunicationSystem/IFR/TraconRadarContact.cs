using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Tracon Radar Contact")]
    public class TraconRadarContact : AITaskBase
    {
        /// <summary>
        /// The approach unit takes over the aircraft handed to it: a departure the tower made ready
        /// for radar contact gets its check-in reply once announced, and an arrival the center handed
        /// over for the approach gets its approach instruction.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.IsCenter) return (false, null, null);

            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (atcAI.ReturnAircraftHandedOff(aircraft)) continue;

                if (flags.readyForRadarContact && !flags.givenRadarContact && atcAI.ReturnAircraftCanBeHandled(aircraft))
                {
                    flags.givenRadarContact = true;
                    return (true, new TraconDepartureWithYouScript(aircraft, atcAI, isProxy, false), aircraft);
                }

                if (flags.traconHandlesApproach && flags.isOnApproach && !flags.hasApproachInstruction && aircraft.ReturnDestAirport() == atcAI.Airport)
                {
                    atcAI.AnnounceAircraft(aircraft);
                    flags.assignedRunway = aircraft.FlightPlan.GetAndValidateDestRunway(aircraft, atcAI.CommonData, out _);
                    flags.hasApproachInstruction = true;
                    return (true, new TraconApproachInstructionScript(aircraft, atcAI, isProxy), aircraft);
                }
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }
    }
}
