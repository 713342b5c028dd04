/*
 * Issues the first radar-contact call owed to an IFR aircraft that is announced to this controller
 * and not handed off. If the transponder check fails, the call is a transponder-off or squawk
 * reminder. Otherwise it is a go-around acknowledgement or, for aircraft bound to center, a
 * with-you call. Aircraft flagged doNotTransferToCenter are served only by non-center controllers,
 * and all others only by centers. Each call sets a flag so it is made once; CenterHandoff clears
 * centerRadarContact again so the next center can repeat the contact.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Center Radar Contact")]
    public class CenterRadarContact : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft aircraft = atcAI.IFR_ControlledAircraft[i];

                bool isAnnouncedToAtcAi = atcAI.ReturnAircraftAnnounced(aircraft);

                if (!isAnnouncedToAtcAi)
                {
                    continue;
                }

                bool isHandled = atcAI.ReturnAircraftHandedOff(aircraft);

                if (isHandled)
                {
                    continue;
                }

                bool isLocal = aircraft.FlightPlan.doNotTransferToCenter;
                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                // A go-around reopens an aircraft already in radar contact so the acknowledgement
                // below can be issued.
                if (flags.centerRadarContact && !flags.isGoingAround)
                {
                    continue;
                }

                if (isLocal && atcAI.IsCenter)
                {
                    continue;
                }

                if (!isLocal && !atcAI.IsCenter)
                {
                    continue;
                }

                string sqwkCode = aircraft.FlightPlan.squawkCode;
                var checkTransponder = aircraft.CheckTransponder();

                // Each reminder is one-shot: its flag stays set, so a transponder left off or on
                // the wrong code yields no further reminder from this task.
                if (!checkTransponder)
                {
                    if (aircraft.IsTransponderOff())
                    {
                        if (!aircraft.AircraftStateFlags.transponderOffReminder)
                        {
                            aircraft.AircraftStateFlags.transponderOffReminder = true;
                            var checkTransponderScript = new CheckTransponderModeScript(aircraft, atcAI, isProxy);

                            return (true, checkTransponderScript, aircraft);
                        }
                    }
                    else
                    {
                        if (!aircraft.AircraftStateFlags.squawkReminder)
                        {
                            // The flight plan's code is copied to assignedSquawk before
                            // AssignSquawkCodeScript is built.
                            aircraft.AircraftStateFlags.assignedSquawk = sqwkCode;
                            aircraft.AircraftStateFlags.squawkReminder = true;
                            var squawkReminderScript = new AssignSquawkCodeScript(aircraft, atcAI, isProxy);

                            return (true, squawkReminderScript, aircraft);
                        }
                    }
                }
                else
                {
                    // Go-arounds from a visual approach are excluded, and
                    // centerAcknowledgeGoAround limits this to one acknowledgement.
                    if (flags.isGoingAround && !flags.centerAcknowledgeGoAround && !flags.isGoingAroundFromVisual)
                    {
                        var transitionScript =
                            new TraconGoAroundWithYouScript(aircraft, atcAI, isProxy, false); // Same script, re-use.
                        flags.centerAcknowledgeGoAround = true;
                        return (true, transitionScript, aircraft);
                    }

                    // Local aircraft never get the with-you call here, so for them this task only
                    // yields reminders and go-around acknowledgements.
                    if (!isLocal && !flags.centerRadarContact)
                    {
                        var withYouScript = new CenterWithYouScript(aircraft, atcAI, isProxy);
                        var action = new GenericWithYou(aircraft);
                        // GenericWithYou is the request type that CenterWithYouListener answers.
                        atcAI.SetCurrentRequest(action);
                        flags.centerRadarContact = true;
                        return (true, withYouScript, aircraft);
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
