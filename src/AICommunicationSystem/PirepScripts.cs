/*
 * Builds the ATC side of pilot weather reports and of pilot altitude-change requests. Each report
 * starts with an evaluator script that grades the pilot's transmission for callsign, type (icing
 * only) and intensity. A failed check points at a follow-up script that asks for the missing item,
 * and that follow-up re-checks the items still to come. A turbulence report that matches "extreme"
 * leads to a verify-and-assist exchange. The altitude request class answers by voice through
 * evaluators, or by CPDLC by parsing the cached message and assigning the level directly. All
 * generators overwrite the inherited atcComm, pilotComm, action and evaluator members step by step
 * as they build.
 */
using AICommunicationSystem;
using System.Linq;

namespace AICommunicationSystem
{
    /// <summary>
    /// This evalutator script will evaluate the Icing PIREPS
    /// 
    /// CONTROLLER BINDING: bind c.e. c.e.commontasks IcingPIREP
    /// 
    /// </summary>
    public class IcingPirepEvaluatorScript : ScriptGenerator
    {
        public IcingPirepEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Puts one evaluator communication first, holding three checks in sequence: callsign,
        /// icing type and icing intensity. An acknowledgement from ATC follows. Each check names
        /// its own follow-up for failure, so a report missing only one item triggers a question
        /// about just that item.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);

            EvaluatorCommunication evalComm1 = returningScript.NewEvaluatorCommunication();
                evaluator = evalComm1.NewEvaluator();
                // A null callsign number is passed as an empty string so NewKeyword never receives
                // null.
                evaluator.NewKeyword(keyword: callsignNumber ?? "", rule: KeywordParseRule.CallsignExactNumeric, gradeValue: "");
                evaluator.pushScriptOnFailure = new IcingPirepSayCallsignScript(TargetAircraft, this.ControllerAI, false);

                // "rhyme" is accepted alongside "rime" as a match for the same type.
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "rime", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "rhyme", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "clear", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "mixed", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.pushScriptOnFailure = new IcingPirepSayTypeScript(TargetAircraft, this.ControllerAI, false);

                // This intensity list has four words; unlike the follow-up scripts, it has no
                // "extreme".
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(TargetAircraft, this.ControllerAI, false);


            // The acknowledgement is added after the evaluator communication, so it comes after
            // the report has been graded.
            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }

    /// <summary>
    /// This action script will ask for the airframe callsign if missing from icing pirep transmission
    /// 
    /// </summary>    
    public class IcingPirepSayCallsignScript : ScriptGenerator
    {
        public IcingPirepSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// The callsign is unknown here, so the question is addressed generically. The pilot's
        /// answer is graded against the callsign number. Type and then intensity are re-checked,
        /// each in its own evaluator communication, with the same failure follow-ups as the first
        /// script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);
                
                atcComm = returningScript.NewAtcCommunication();
                // No callsign is prefixed because failing to identify it is what led here.
                atcComm.transmission.NewPhrase("Aircraft reporting PIREP say callsign.", "Aircraft reporting PIREP say callsign.");
                
                pilotComm = returningScript.NewPilotCommunication();
                // The written readback ends with a period and the spoken one does not.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(keyword: callsignNumber ?? "", rule: KeywordParseRule.CallsignExactNumeric, gradeValue: "");
                // This evaluator's ATC response repeats the callsign question.
                evaluator.atcResponse.NewPhrase("Aircraft reporting PIREP say callsign.");

                // Unlike the first script, the type check and the intensity check each get a
                // separate evaluator communication.
                EvaluatorCommunication evalComm1 = returningScript.NewEvaluatorCommunication(true);
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "rime", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "rhyme", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "clear", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "mixed", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.pushScriptOnFailure = new IcingPirepSayTypeScript(TargetAircraft, this.ControllerAI, false);

                evalComm1 = returningScript.NewEvaluatorCommunication(true);
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: "");
                // This intensity check also accepts "extreme", which the first icing evaluator
                // does not.
                evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(TargetAircraft, this.ControllerAI, false);

            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }

    /// <summary>
    /// This action script will ask for the airframe icing intensity if missing from icing pirep transmission
    /// 
    /// </summary>    
    public class IcingPirepSayIntensityScript : ScriptGenerator
    {
        public IcingPirepSayIntensityScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Asks for intensity and offers four pilot answers, each with a single Standalone
        /// evaluator. The closing acknowledgement is added after the pilot communication.
        /// </summary>
        public override Script GenerateScript()
        {

            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);

                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", say intensity.", callsignSpoken + ", say intensity.");

                pilotComm = returningScript.NewPilotCommunication();

                // NewAction takes the action name, then the written and spoken readbacks, each
                // ending with the callsign.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Light", true, "Light icing, " + callsignText + ".", "Light icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // On pilot actions the keyword grade value is the callsign number; on
                // evaluator-communication checks it is an empty string.
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "lite", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                // "lite" and "while" also select the Light answer.
                evaluator.NewKeyword(keyword: "while", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Moderate", true, "Moderate icing, " + callsignText + ".", "Moderate icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
              
                action = pilotComm.NewAction(TargetAircraft, commonData, "Heavy", true, "Heavy icing, " + callsignText + ".", "Heavy icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                
                action = pilotComm.NewAction(TargetAircraft, commonData, "Severe", true, "Severe icing, " + callsignText + ".", "Severe icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }

    /// <summary>
    /// This action script will ask for the airframe icing type if missing from icing pirep transmission
    /// 
    /// </summary> 

    public class IcingPirepSayTypeScript : ScriptGenerator
    {
        public IcingPirepSayTypeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Asks for the icing type and offers three answers. It then re-checks intensity in a new
        /// evaluator communication, so a failed intensity check after the type answer still leads
        /// to the intensity question.
        /// </summary>
        public override Script GenerateScript()
        {

            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);


                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", say type.", callsignSpoken + ", say type.");



                pilotComm = returningScript.NewPilotCommunication();

                action = pilotComm.NewAction(TargetAircraft, commonData, "Rime", true, "Rime icing, " + callsignText + ".", "Rime icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "rime", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                // "rhyme" selects Rime, matching the alternate used in the evaluator checks.
                evaluator.NewKeyword(keyword: "rhyme", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Clear", true, "Clear icing, " + callsignText + ".", "Clear icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "clear", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                
                action = pilotComm.NewAction(TargetAircraft, commonData, "Mixed", true, "Mixed icing, " + callsignText + ".", "Mixed icing, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "mixed", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                EvaluatorCommunication evalComm1 = returningScript.NewEvaluatorCommunication(true);
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: "");
                // Same four-word intensity list as the first icing evaluator.
                evaluator.pushScriptOnFailure = new IcingPirepSayIntensityScript(TargetAircraft, this.ControllerAI, false);

            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }
    /// <summary>
    /// This evalutator script will evaluate the Turbulence PIREPS
    /// 
    /// CONTROLLER BINDING: bind c.e. c.e.commontasks TurbulencePIREP
    /// 
    /// </summary>
    public class TurbulencePirepEvaluatorScript : ScriptGenerator
    {
        public TurbulencePirepEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Checks callsign and a five-level intensity list in one evaluator communication. A second
        /// communication matches "extreme" on its own and pushes the extreme follow-up on success.
        /// That makes an extreme report trigger verification, while a missing intensity still leads
        /// to the intensity question.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);

                EvaluatorCommunication evalComm1 = returningScript.NewEvaluatorCommunication();
                    evaluator = evalComm1.NewEvaluator();
                    evaluator.NewKeyword(keyword: callsignNumber ?? "", rule: KeywordParseRule.CallsignExactNumeric, gradeValue: "");
                    evaluator.pushScriptOnFailure = new TurbulencePirepSayCallsignScript(TargetAircraft, this.ControllerAI, false);

                    evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.pushScriptOnFailure = new TurbulencePirepSayIntensityScript(TargetAircraft, this.ControllerAI, false);

                // This check uses a success follow-up rather than a failure one, so it acts only
                // when "extreme" is heard.
                evalComm1 = returningScript.NewEvaluatorCommunication(true);
                    evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                    evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: "");
                    evaluator.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, this.ControllerAI, false);
           
            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }

    /// <summary>
    /// This action script will ask for the airframe callsign if missing from turbulence pirep transmission
    /// 
    /// </summary>    

    public class TurbulencePirepSayCallsignScript : ScriptGenerator
    {
        public TurbulencePirepSayCallsignScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Mirrors the icing callsign follow-up, but re-checks turbulence intensity and adds the
        /// separate "extreme" success check before the acknowledgement.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);

                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase("Aircraft reporting PIREP say callsign.", "Aircraft reporting PIREP say callsign.");

                pilotComm = returningScript.NewPilotCommunication();
                action = pilotComm.NewAction(TargetAircraft, commonData, "Say Callsign", true, callsignText + ".", callsignSpoken);

                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword(keyword: callsignNumber ?? "", rule: KeywordParseRule.CallsignExactNumeric, gradeValue: "");
                evaluator.atcResponse.NewPhrase("Aircraft reporting PIREP say callsign.");

                EvaluatorCommunication evalComm1 = returningScript.NewEvaluatorCommunication(true);
                evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: "");
                evaluator.pushScriptOnFailure = new TurbulencePirepSayIntensityScript(TargetAircraft, this.ControllerAI, false);

            // This block is at method level in the source, but it is still built from the same
            // script, in order.
            evalComm1 = returningScript.NewEvaluatorCommunication(true);
            evaluator = evalComm1.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: "");
            evaluator.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, this.ControllerAI, false);

            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }
    /// <summary>
    /// This evalutator script will ask for the airframe turbulence intensity for missing from turbulence pirep transmission
    /// </summary>

    public class TurbulencePirepSayIntensityScript : ScriptGenerator
    {
        public TurbulencePirepSayIntensityScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Offers five answers, including Extreme. Only the Extreme answer carries a follow-up, set
        /// on the action itself, so choosing it leads to the verification exchange.
        /// </summary>
        public override Script GenerateScript()
        {

            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);

                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", say intensity.", callsignSpoken + ", say intensity.");
                
                pilotComm = returningScript.NewPilotCommunication();

                action = pilotComm.NewAction(TargetAircraft, commonData, "Light", true, "Light turbulence, " + callsignText + ".", "Light turbulence, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "light", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "lite", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                // As with icing, "lite" and "while" select Light.
                evaluator.NewKeyword(keyword: "while", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Moderate", true, "Moderate turbulence, " + callsignText + ".", "Moderate turbulence, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "moderate", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Heavy", true, "Heavy turbulence, " + callsignText + ".", "Heavy turbulence, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "heavy", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Severe", true, "Severe turbulence, " + callsignText + ".", "Severe turbulence, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "severe", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

                action = pilotComm.NewAction(TargetAircraft, commonData, "Extreme", true, "Extreme turbulence, " + callsignText + ".", "Extreme turbulence, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "extreme", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                // Set on the action rather than on an evaluator, so it fires when this answer is
                // chosen.
                action.pushScriptOnSuccess = new TurbulencePirepExtremeScript(TargetAircraft, this.ControllerAI, false);

            atcComm = returningScript.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP.", callsignSpoken + ", roger, thanks for the pirep.");

            return returningScript;
        }
    }

    /// <summary>
    /// This evalutator script will verify extreme turbulence pirep and check if player needs assitance
    /// </summary>

    public class TurbulencePirepExtremeScript : ScriptGenerator
    {
        public TurbulencePirepExtremeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Asks ATC's verification question and offers affirm, which leads to the assistance reply,
        /// or negative, which has no follow-up. The closing line is added after the pilot
        /// communication.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);

                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", verify extreme turbulence. Do you need assistance?", callsignSpoken + ", verify extreme turbulence. Do you need assistance?");
           
                pilotComm = returningScript.NewPilotCommunication();

                // The same regional choice as the misunderstood-action verify script: "Affirm" for
                // ICAO, "Affirmative" elsewhere.
                string affirmative = this.ControllerAI.Region == Phraseology.ICAO ? "Affirm" : "Affirmative";
                action = pilotComm.NewAction(TargetAircraft, commonData, affirmative, true, affirmative + ", " + callsignText + ".",  affirmative + ", " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "affirmative", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "affirm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "afirm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "a firm", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "roger", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "yes", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                action.pushScriptOnSuccess = new TurbulencePirepExtremeAffirmitiveScript(TargetAircraft, this.ControllerAI, false);

                // Only "negative" and "no" select this answer.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Negative", true, "Negative, " + callsignText + ".", "Negative, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                evaluator.NewKeyword(keyword: "negative", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);
                evaluator.NewKeyword(keyword: "no", rule: KeywordParseRule.Exact, gradeValue: callsignNumber);

            atcComm = returningScript.NewAtcCommunication();
            // This closing line adds a parting remark to the usual PIREP acknowledgement.
            atcComm.transmission.NewPhrase(callsignText + ", roger, thanks for the PIREP. Stay safe up there.", callsignSpoken + ", roger, thanks for the pirep. Stay safe up there.");

            return returningScript;
        }
    }

    public class TurbulencePirepExtremeAffirmitiveScript : ScriptGenerator
    {
        public TurbulencePirepExtremeAffirmitiveScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Produces a single ATC transmission with no pilot communication or evaluator, so the
        /// exchange ends after it.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script returningScript = new Script(OnScriptComplete);

                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", you're seriously reporting EXTREME turbulence inside Microsoft Flight Simulator and asking a robot for assistance. Ok let me just wave my magic airplane wand for you.", callsignText + ", you're seriously reporting EXTREME turbulence inside Microsoft Flight Simulator and asking a robot for assistance. Ok let me just wave my magic airplane wand for you.");
            return returningScript;
        }
    }

    /// <summary>
    /// This evaluator script will parse transmissions for several altitude change phrasing - "maintain 1000", "maintain flight level 01000"
    /// <br></br>
    /// CONTROLLER BINDING:
    /// <br></br>
    /// bind c.p.commontasks RequestAltitudeChange
    /// </summary>

    public class RequestAltitudeChangeEvaluatorScript : ScriptGenerator
    {
        public RequestAltitudeChangeEvaluatorScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy) { }

        /// <summary>
        /// Answers a CPDLC altitude request with exactly one message. A parse failure or a failed
        /// altitude check returns an UNABLE message with NE. Otherwise the level is assigned to the
        /// aircraft and flight plan, and a CLIMB or DESCEND instruction is returned with R.
        /// </summary>
        public override CPDLCScript GenerateCpdlcScript()
        {
            CPDLCScript returningCPDLCScript = new();
            string requestRaw = this.ControllerAI.CommonData.CachedCPDLCMessage.Value;
            // The digits pulled from the message are treated as a flight level, not as feet.
            string requestedAltitude = StringUtilities.ReturnNumbersInString(requestRaw, false);

            // Missing digits and digit strings too large for int both fail here and give the
            // parse-error reply.
            if (string.IsNullOrEmpty(requestedAltitude) || !int.TryParse(requestedAltitude, out int parsedFL))
            {
                EventLogger.Log($"[CPDLC] Could not parse altitude from message: '{requestRaw}'", true);

                returningCPDLCScript.AddCPDLCMessageToScript(
                    "UNABLE: ALTITUDE PARSE ERROR",
                    CPDLCSystem.CPDLCHeader.ResponseRequired.NE);

                return returningCPDLCScript;
            }

            // Flight level to feet; for example, extracted digits 350 give 35000 ft.
            int requestedAltitudeFt = parsedFL * 100;

            // STEP 1: PERFORM ALTITUDE CHECKS:
            RequestAltitudeChangeParseAltitude RequestAltitudeChangeParseAltitude = new RequestAltitudeChangeParseAltitude(this.TargetAircraft, this.ControllerAI, this.IsProxy);
            AircraftStateFlags aircraft = this.TargetAircraft.AircraftStateFlags;

            // This check receives the extracted digit string, while the next one receives the
            // value in feet.
            if (RequestAltitudeChangeParseAltitude.QueryOperativeAltitudeTooLow(requestedAltitude))
            {
                EventLogger.Log($"[CPDLC] Altitude request rejected — invalid altitude '{requestedAltitude}'", true);

                returningCPDLCScript.AddCPDLCMessageToScript(
                    "UNABLE: ALTITUDE INVALID",
                    CPDLCSystem.CPDLCHeader.ResponseRequired.NE);

                return returningCPDLCScript;
            }

            // A request that passes this check is treated as already at altitude and refused
            // before anything is assigned.
            if (RequestAltitudeChangeParseAltitude.QueryWithinOperativeAltitude(requestedAltitudeFt))
            {
                EventLogger.Log($"[CPDLC] Altitude request rejected — already at FL{requestedAltitude}", true);

                returningCPDLCScript.AddCPDLCMessageToScript(
                    "UNABLE: ALREADY AT ALTITUDE",
                    CPDLCSystem.CPDLCHeader.ResponseRequired.NE);

                return returningCPDLCScript;
            }

            // STEP 3: SET ALTITUDE
            this.TargetAircraft.FlightPlan.planCruiseLevelFeet = requestedAltitudeFt.ToString();
            aircraft.SetAssignedAltitude(requestedAltitudeFt, this.useMetricAltitude, this.TargetAircraft.ReturnRouteBearing());
            // Reset because the cruise level has just changed.
            aircraft.hasReachedCruise = false;

            // Segment altitudes are set before the path update, so the path is rebuilt from the
            // new levels.
            Singleton<FlightPlanningUtilities>.main.TrySetAltsAcrossAllFlightSegments(this.TargetAircraft.FlightPlan, true);
            Singleton<FlightPlanningUtilities>.main.UpdateFlightPath(this.TargetAircraft);

            // STEP 4: CONFIRM CLIMB OR DESCENT
            if (parsedFL * 100 > UnityEngine.Mathf.RoundToInt(this.TargetAircraft.AircraftData.Altitude))
            {
                returningCPDLCScript.AddCPDLCMessageToScript(
                    $"CLIMB TO FL{parsedFL}",
                    CPDLCSystem.CPDLCHeader.ResponseRequired.R);
            }
            else
            {
                returningCPDLCScript.AddCPDLCMessageToScript(
                    $"DESCEND TO FL{parsedFL}",
                    CPDLCSystem.CPDLCHeader.ResponseRequired.R);
            }

            return returningCPDLCScript;
        }
        /// <summary>
        /// Voice path for the same request. During the landing phase it replies unable and stops.
        /// Otherwise it grades the pilot's transmission for callsign and for an altitude. A missing
        /// altitude leads to the say-altitude follow-up, and a matched one leads to the
        /// altitude-parsing script.
        /// </summary>
        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script returningScript = new Script(OnScriptComplete);

            // STEP 1: CLEAR TO WORK:
            if (this.TargetAircraft.AircraftStateFlags.isLandingPhase)
            {
                atcComm = returningScript.NewAtcCommunication();
                atcComm.transmission.NewPhrase(callsignText + ", unable altitude change at this time.", callsignSpoken + ", unable altitude change at this time.");
                return returningScript;
            }

            // STEP 2: RUN EVALUATOR
            EvaluatorCommunication evaluatorCommunication = returningScript.NewEvaluatorCommunication();

            //2.1 CALLSIGN IDENTIFIER
            this.evaluator = evaluatorCommunication.NewEvaluator();
            this.evaluator.NewKeyword(keyword: this.callsignNumber ?? "", rule: KeywordParseRule.CallsignExactNumeric, gradeValue: "");
            this.evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayCallsignScript(this.TargetAircraft, this.ControllerAI, false);

            //2.2 ALTITUDE IDENTIFIER

            // 1. SEPERATE EVALUATOR FOR HANDLING THE NUMERIC FORMATS & ALTITUDE TEXTS.
            this.evaluator = evaluatorCommunication.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // Three numeric-format patterns of increasing length, graded with the callsign number,
            // let altitudes written with different digit counts match.
            this.evaluator.NewKeyword(keyword: "XXX", rule: KeywordParseRule.NumericFormat, gradeValue: this.callsignNumber);
            this.evaluator.NewKeyword(keyword: "XXXX", rule: KeywordParseRule.NumericFormat, gradeValue: this.callsignNumber);
            this.evaluator.NewKeyword(keyword: "XXXXX", rule: KeywordParseRule.NumericFormat, gradeValue: this.callsignNumber);
            // Word forms such as "flight level" and "thousand" are also accepted in the same Join
            // evaluator.
            this.evaluator.NewKeyword(keyword: "flight level", rule: KeywordParseRule.Exact, gradeValue: "");
            this.evaluator.NewKeyword(keyword: "level", rule: KeywordParseRule.Exact, gradeValue: "");
            this.evaluator.NewKeyword(keyword: "FL", rule: KeywordParseRule.Exact, gradeValue: "");
            this.evaluator.NewKeyword(keyword: "thousand", rule: KeywordParseRule.Exact, gradeValue: "");
            this.evaluator.NewKeyword(keyword: "hundred", rule: KeywordParseRule.Exact, gradeValue: "");

            this.evaluator.pushScriptOnFailure = new RequestAltitudeChangeSayAltitude(this.TargetAircraft, this.ControllerAI, this.IsProxy, false, false);
            // On success the parsing script is pushed; the CPDLC path uses the same class only for
            // queries.
            this.evaluator.pushScriptOnSuccess = new RequestAltitudeChangeParseAltitude(this.TargetAircraft, this.ControllerAI, this.IsProxy);

            return returningScript;
        }
    }
}
