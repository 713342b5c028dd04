/*
 * Builds the controller's short reply when a player or AI aircraft checks in with approach after a
 * go-around. It tells the aircraft to continue and accepts any pilot response as the readback. For
 * a player talking to a non-centre controller, it first queues a callsign-verification step unless
 * the constructor asked to skip it.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class TraconGoAroundWithYouScript: ScriptGenerator
    {
        bool skipCallsign;
        
        public
        TraconGoAroundWithYouScript
        (
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool skipCallsign
        )
        :base
        (
            targetAircraft,
            controllerAI,
            isProxy
        )
        {
            this.skipCallsign = skipCallsign;
        }
        
        public override
        Script
        GenerateScript
        ()
        {
            var commonData = ControllerAI.CommonData;
            
            var _script = new Script(OnScriptComplete);

            // Queues a callsign verification before the greeting. skipCallsign is then set to
            // true, so any later GenerateScript call on this same instance does not queue it
            // again.
            if (TargetAircraft.IsPlayer && !ControllerAI.IsCenter && !skipCallsign)
            {
                var verifyCallsign = _script.NewEvaluatorCommunication(true);
                skipCallsign = true;
                verifyCallsign.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript
                (
                    TargetAircraft,
                    ControllerAI,
                    IsProxy,
                    this,
                    new TextSpeakPhrase(string.Empty)
                );
            }

            atcComm = _script.NewAtcCommunication();
            atcComm.transmission.NewPhrase
            (
                $"{callsignText}, welcome back. Continue.",
                $"{callsignSpoken} welcome back. Continue."
            );
            
            pilotComm = _script.NewPilotCommunication();
            
            action = pilotComm.NewAction
            (
                TargetAircraft,
                commonData,
                ScriptCommon.acknowledgeInstruction,
                true
            );


            action.transmission.NewPhrase
            (
                $"Continue, {callsignText}.",
                $"Continue, {callsignSpoken}."
            );

            evaluator = action.parseEntry.NewEvaluator();
            // Any pilot response passes this evaluator, so no keyword has to match.
            evaluator.passOnAnyResponse = true;
            
            return _script;
        }
    }
}
