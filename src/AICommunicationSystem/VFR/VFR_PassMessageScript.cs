/*
 * Answers an initial call from an aircraft by inviting it to pass its message, with wording chosen
 * by ControllerAI.VFRAIRegion. A player aircraft not yet verified first gets an evaluator
 * communication that pushes a callsign check. Unlike the startup script, the reply is still built
 * after that check. When the script finishes, OnReady completes it and marks the controller as
 * waiting for the player's follow-up.
 */
using System;

namespace AICommunicationSystem.VFR
{
    public class VFR_PassMessageScript : ScriptGenerator
    {
        /// <summary>
        /// This starts as the constructor argument and is switched to true once the check is
        /// queued. A later GenerateScript call on this instance then adds no second check.
        /// </summary>
        private bool skipCallsignCheck;

        public VFR_PassMessageScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnReady);
            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                EvaluatorCommunication evalComm = script.NewEvaluatorCommunication(true);
                skipCallsignCheck = true;
                TextSpeakPhrase callsignCheckPhrase = new TextSpeakPhrase("Aircraft calling, say callsign.");
                evalComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, callsignCheckPhrase);
            }
            string controllerName = ControllerAI.CommDetails.commName;
            string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);
            // For example, a greeting of "good morning," gives " good morning,", and the AU call
            // reads "<callsign>, <controller>, good morning, go ahead with your request." An empty
            // greeting gives "" and "<callsign>, <controller>, go ahead with your request."
            string greetingSuffix = !string.IsNullOrEmpty(greeting) ? " " + greeting.Trim() : "";
            atcComm = script.NewAtcCommunication(false);
            switch (ControllerAI.VFRAIRegion)
            {
                case ControllerAI.AIRegion.US:
                    {
                        // The US wording puts a comma before the greeting and strips trailing
                        // commas. So " good morning," becomes ", good morning" and the plain call
                        // reads "<callsign>, <controller>, good morning."
                        string gs = string.IsNullOrEmpty(greetingSuffix) ? "" : "," + greetingSuffix.TrimEnd(',');

                        // The plain call-up is added three times, making it three of the five
                        // phrases in this transmission.
                        for (int i = 0; i < 3; i++)
                        {
                            atcComm.transmission.NewPhrase(callsignText + ", " + controllerName + gs + ".",
                                                           callsignSpoken + ", " + controllerName + gs + ".");
                        }
                        atcComm.transmission.NewPhrase(callsignText + ", " + controllerName + "," + greetingSuffix + " go ahead.",
                                                       callsignSpoken + ", " + controllerName + "," + greetingSuffix + " go ahead.");
                        atcComm.transmission.NewPhrase(callsignText + ", " + controllerName + "," + greetingSuffix + " say request.",
                                                       callsignSpoken + ", " + controllerName + "," + greetingSuffix + " say request.");
                        break;
                    }
                case ControllerAI.AIRegion.AU:
                    atcComm.transmission.NewPhrase(callsignText + ", " + controllerName + "," + greetingSuffix + " go ahead with your request.",
                                                   callsignSpoken + ", " + controllerName + "," + greetingSuffix + " go ahead with your request.");
                    break;
                // Any other region gets "pass your message".
                default:
                    atcComm.transmission.NewPhrase(callsignText + ", " + controllerName + "," + greetingSuffix + " pass your message.",
                                                   callsignSpoken + ", " + controllerName + "," + greetingSuffix + " pass your message.");
                    break;
            }
            return script;
        }

        private void OnReady()
        {
            OnScriptComplete();
            ControllerAI.SetWaitingForPlayerFollowUp();
        }
    }
}
