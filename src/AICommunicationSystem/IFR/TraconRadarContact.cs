using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Tracon/Tracon Radar Contact")]
    public class TraconRadarContact : AITaskBase
    {
        /// <summary>
        /// The approach unit takes over the aircraft handed to it: a departure the tower made ready
        /// for radar contact gets its check-in reply once announced, an arrival the center handed
        /// over for the approach gets its approach instruction, and a go-around past the airport is
        /// marked so and, when the tower handed it back, welcomed back.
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

                // A go-around is past the airport once past its runway's landing threshold; one the tower handed back is then
                // taken over and welcomed back, and the approach's own tasks bring it in again.
                if (flags.isGoingAround && !flags.hasGoAroundPassedAirport && aircraft.ReturnDestAirport() == atcAI.Airport
                    && atcAI.Airport.runwaysById.TryGetValue(flags.assignedRunway, out RunwayDetails runway)
                    && Vector3.Dot(aircraft.WorldPosition.Position - runway.ReturnLandPos(atcAI.CommonData.PlayerData),
                        runway.ReturnRunwayDir(atcAI.CommonData.PlayerData)) > 0f)
                {
                    flags.hasGoAroundPassedAirport = true;
                    if (!atcAI.ReturnAircraftAnnounced(aircraft))
                    {
                        atcAI.AnnounceAircraft(aircraft);
                        return (true, new TraconGoAroundWithYouScript(aircraft, atcAI, isProxy, true), aircraft);
                    }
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
