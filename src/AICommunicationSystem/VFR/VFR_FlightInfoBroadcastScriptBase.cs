/*
 * Holds the shared shape of flight-information broadcasts. GenerateScript opens one ATC
 * communication, created with true unlike the readback scripts, and puts in it the single phrase a
 * subclass returns from BuildPhrase. No pilot readback is built, and sourceAirport is only kept
 * here for subclasses.
 */
using AICommunicationSystem;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public abstract class VFR_FlightInfoBroadcastScriptBase : ScriptGenerator
    {
        protected readonly Airport sourceAirport;

        protected VFR_FlightInfoBroadcastScriptBase(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Airport sourceAirport)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.sourceAirport = sourceAirport;
        }

        public override Script GenerateScript()
        {
            var script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication(true);

            TextSpeakPhrase tsPhrase = BuildPhrase();
            atcComm.transmission.NewPhrase(tsPhrase.text, tsPhrase.speak);

            return script;
        }

        protected abstract TextSpeakPhrase BuildPhrase();
    }
}
