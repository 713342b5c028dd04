/*
 * Builds one casual pilot–controller radio exchange when the object is constructed, picks it at
 * random, and records which exchange it picked in ScriptData. The constructor first reads the
 * aircraft's phraseology region. It then adds center small talk when the controller is a center,
 * and airport small talk when the controller has an airport and is on Clearance or Ground.
 * GenerateScript later hands back that prebuilt script unchanged. Each dialogue alternates traffic
 * and ATC communications on the shared Script. Some lines change wording by region or approach
 * conditions, or insert the aircraft's live altitude or type.
 */
using UnityEngine;
using ATC;

namespace AICommunicationSystem
{
    public class PilotStoryScript : ScriptGenerator
    {
        /// <summary>
        /// Copied from the target aircraft's data in the constructor before either generator runs.
        /// Both switch statements read it for their FAA versus non-FAA wording.
        /// </summary>
        private Phraseology region;
        /// <summary>
        /// Holds the script assembled in the constructor. GenerateScript returns this same instance
        /// on every call instead of building a new one.
        /// </summary>
        private Script preGeneratedScript;

        /// <summary>
        /// Carries the identifier and bufferTimeDelay of the chosen dialogue. It keeps the value
        /// set in the constructor when no branch picks a dialogue. That happens when the controller
        /// is neither a center nor an airport controller on Clearance or Ground, or when airport
        /// case 3 runs on Clearance.
        /// </summary>
        public PilotStorySystemManager.ScriptData ScriptData { get; private set; }

        /// <summary>
        /// All selection happens here, once per instance, so the dialogue is fixed for the object's
        /// lifetime. The base constructor runs before this body, so TargetAircraft and ControllerAI
        /// are set before they are read below.
        /// </summary>
        public PilotStoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
            ScriptData = new PilotStorySystemManager.ScriptData();

            // The completion callback is bound when the script is created. The inherited
            // OnScriptComplete therefore fires whenever this prebuilt script finishes, no matter
            // how much later GenerateScript hands it out.
            Script script = new Script(OnScriptComplete);

            ScriptData = new PilotStorySystemManager.ScriptData();

            // This must be set before the Generate calls below, because both of them read region
            // to choose their wording.
            region = TargetAircraft.AircraftData.Region;

            // Airport small talk needs a non-null Airport, because GenerateAirportScripts reads
            // its approachConditions. It is also limited to the Clearance and Ground frequencies.
            bool isAirport = ControllerAI.Airport != null 
                && (ControllerAI.CommDetails.frequency == Frequency.Clearance || ControllerAI.CommDetails.frequency == Frequency.Ground);

            // The center and airport checks are independent. A controller that meets both gets
            // center lines followed by airport lines in the same script. ScriptData then describes
            // the airport dialogue, because that one is assigned last.
            if (ControllerAI.IsCenter)
            {
                // The local script is passed by ref, but the helpers only add communications to it
                // and never replace it.
                GenerateCenterScripts(ref script);
            }

            if (isAirport)
            {
                GenerateAirportScripts(ref script);
            }

            preGeneratedScript = script;
        }

        /// <summary>
        /// Uses no randomness and does no work of its own. The dialogue was fixed when the object
        /// was built, so every call returns the identical Script object.
        /// </summary>
        public override Script GenerateScript()
        {
            return preGeneratedScript;
        }

        /// <summary>
        /// Replaces ScriptData with the chosen dialogue's identifier and delay, then appends its
        /// lines to the shared script. Each line reuses the inherited trafficComm or atcComm field,
        /// so after the method returns those fields hold only the last pilot-side and last ATC-side
        /// communication created.
        /// </summary>
        private void GenerateCenterScripts(ref Script script)
        {
            // Unity's integer Random.Range excludes its upper bound, so the draw is uniform over 0
            // to 15.
            int randomResult = Random.Range(0, 16);

            switch (randomResult)
            {
                // A fixed exchange that uses no callsign, region or flight data. Every case from 0
                // through 15 passes 7.0 as bufferTimeDelay. Only the identifier string tells these
                // dialogues apart in ScriptData.
                case 0:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_01",
                            bufferTimeDelay: 7.0f
                            );

                        // Overwriting trafficComm for each pilot line is deliberate. The field is
                        // only a handle for attaching the phrase that follows.
                        trafficComm = script.NewTrafficCommunication(false);
                        // The line holds no callsign or aircraft data, so the one-string NewPhrase
                        // overload is enough.
                        trafficComm.transmission.NewPhrase("So, how's your day been?");

                        // atcComm is the inherited controller-side handle and, like trafficComm,
                        // is reassigned for every controller line.
                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Excellent, thanks for asking. You?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Much better now that I know you care, friend.");
                        break;

                    }
                case 1:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_02",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Not very busy tonight, eh?");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Look, I'm not complaining.");

                        if (region == Phraseology.FAA)
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("I hear that.");
                        }
                        else
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Indeed.");
                        }
                        break;
                    }
                case 2:
                    {
                        // A four-line exchange with no callsign, region or flight data, so every
                        // phrase uses the single-string overload.
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_03",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("So, ever considered becoming a pilot?");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Me? No never, afraid of heights.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("But you're in the control tower.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Huh, never thought about it like that.");

                        break;
                    }
                case 3:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_04",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Slow one today?");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Yeah not too much going on.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("We have some day old stale coffee if you want some.");

                        atcComm = script.NewAtcCommunication(false);
                        // The shift length is fixed dialogue text and is not read from the
                        // controller.
                        atcComm.transmission.NewPhrase("I'm on a 7 hour shift, might take you up on that.");
                        break;
                    }
                case 4:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_05",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Uhh, not exactly in need of assistance just yet but I should not have had the fish.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Look, I'm not a pilot and even I know not to have the fish.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("What can I say, it wasn't in the training material.");
                        break;
                    }
                // This case and case 7 insert the aircraft's current altitude. Both also require a
                // closest airport, because its transition level feeds the altitude formatter.
                case 5:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_06",
                            bufferTimeDelay: 7.0f
                            );

                        // The altitude is first rounded to a whole number, then passed through
                        // RoundToNearestHundred. For example, 31,949.6 becomes 31,950 before that
                        // second step. The result is stored as a float and cast back to int for
                        // the formatter.
                        float targetAltitude = ExtensionMethods.RoundToNearestHundred(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));
                        // This requires ReturnClosestAirport to return an airport, because
                        // transitionLevel is read from the result at once.
                        int airportTransistionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;

                        // The formatter takes the rounded altitude, the transition level, the
                        // region, a false flag and the inherited useMetricAltitude setting. Its
                        // out value is discarded. The returned TextSpeakPhrase's text part is
                        // paired with callsignText and its speak part with callsignSpoken in the
                        // lines below.
                        TextSpeakPhrase aircraftAltitude = StringUtilities.ReturnAltitudeDynamic((int)targetAltitude,
                                                                                                 airportTransistionLevel,
                                                                                                 region, out _, false,
                                                                                                 useMetricAltitude);


                        trafficComm = script.NewTrafficCommunication(false);
                        // The two-argument NewPhrase takes a displayed string and a spoken string.
                        // Each is built from the matching callsign field and the matching form of
                        // the altitude, so the two stay parallel.
                        trafficComm.transmission.NewPhrase(callsignText + ", just got some nasty bumps at " + aircraftAltitude.text + ".", callsignSpoken + ", just got some nasty bumps at " + aircraftAltitude.speak + ".");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Copy, " + callsignText + ", are you in need of assistance?", "Copy, " + callsignSpoken + ", are you in need of assistance?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Negative, just wanted to let you know.");

                        atcComm = script.NewAtcCommunication(false);
                        // The text and spoken forms differ beyond the callsign here. The spoken
                        // form writes the report as "pie-rep" so it is voiced as a word.
                        atcComm.transmission.NewPhrase("Roger, " + callsignText + ", thanks for the PIEREP.", "Roger, " + callsignSpoken + ", thanks for the pie-rep.");
                        break;
                    }
                case 6:
                    {
                        // The controller opens this exchange. It reads AircraftData.IcaoType but
                        // needs no airport lookup.
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_07",
                            bufferTimeDelay: 7.0f
                            );

                        // The ICAO type code is inserted unchanged into both the text and the
                        // spoken sentence, with no spoken expansion.
                        string aircraftType = TargetAircraft.AircraftData.IcaoType;

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", can you confirm your aircraft type for me?", callsignSpoken + ", can you confirm your aircraft type for me?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", we're a " + aircraftType + ".", callsignSpoken + ", we're a " + aircraftType + ".");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Roger that, thanks for the confirmation.");
                        break;
                    }
                case 7:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_08",
                            bufferTimeDelay: 7.0f
                            );

                        // Uses the same altitude rounding and closest-airport transition level as
                        // case 5. Here the pilot reads the formatted altitude back in answer to
                        // the controller's query.
                        float targetAltitude = ExtensionMethods.RoundToNearestHundred(Mathf.RoundToInt(TargetAircraft.AircraftData.Altitude));
                        int airportTransistionLevel = TargetAircraft.ReturnClosestAirport().transitionLevel;

                        TextSpeakPhrase aircraftAltitude = StringUtilities.ReturnAltitudeDynamic((int)targetAltitude,
                                                                                                 airportTransistionLevel,
                                                                                                 region, out _, false,
                                                                                                 useMetricAltitude);

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", we are showing a slight discrepancy in your altitude, please confirm altitude.",
                            callsignSpoken + ", we are showing a slight discrepancy in your altitude, please confirm altitude.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", confirming " + aircraftAltitude.text + ".", callsignSpoken + ", confirming " + aircraftAltitude.speak + ".");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Copy that, " + callsignText + ". Thanks for the clarification.", "Copy that, " + callsignSpoken + ". Thanks for the clarification.");
                        break;
                    }
                case 8:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_09",
                            bufferTimeDelay: 7.0f
                            );

                        // The fuel figure in the reply is fixed text and is not taken from the
                        // aircraft.
                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", can you tell me your fuel state?", callsignSpoken + ", can you tell me your fuel state?");
                       
                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", we have 3 hours of fuel remaining.", callsignSpoken + ", we have 3 hours of fuel remaining.");
                        
                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Roger, thanks for that. Keep us posted if there are any changes.");
                        break;
                    }
                case 9:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_10",
                            bufferTimeDelay: 7.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        // The two transponder codes exist only in the dialogue; nothing here
                        // changes the aircraft's squawk. The spoken form writes each digit as a
                        // word so the code is voiced digit by digit.
                        atcComm.transmission.NewPhrase(callsignText + ", I see your transponder code is showing as 6217, please reset it to 5532.",
                            callsignSpoken + ", I see your transponder code is showing as six two one seven, please reset it to five five three two.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", squawking 5532 now.", callsignSpoken + ", squawking five five three two now.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Thank you.");
                        break;
                    }
                case 10:
                    {
                        // The warning is scripted text, and no speed value is read from the
                        // aircraft.
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_11",
                             bufferTimeDelay: 7.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", we're getting a low-speed warning from your flight data. Are you experiencing any issues?",
                            callsignSpoken + ", we're getting a low-speed warning from your flight data. Are you experiencing any issues?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", no issues, just adjusting speed to maintain separation.", callsignSpoken + ", no issues, just adjusting speed to maintain separation.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", understood, thanks for the update.", callsignSpoken+ ",  understood, thanks for the update.");

                        break;
                    }
                case 11:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_12",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        // The text and spoken strings are identical because neither includes the
                        // callsign, yet the two-argument overload is still used.
                        trafficComm.transmission.NewPhrase("...so I told him if he doesn't want the layover he can swap with — wait, am I keyed up?",
                            "...so I told him if he doesn't want the layover he can swap with — wait, am I keyed up?");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Affirm, " + callsignText + ". Just you, me, and everyone else on this frequency.",
                            "Affirm, " + callsignSpoken + ". Just you, me, and everyone else on this frequency.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Apologies about that, " + callsignText + ".", "Apologies about that, " + callsignSpoken + ".");

                        break;
                    }
                case 12:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_13",
                            bufferTimeDelay: 7.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        // The altitude in this line is fixed text and is not the aircraft's
                        // altitude. The spoken form writes it out in words.
                        trafficComm.transmission.NewPhrase("Ladies and gentlemen, from the flight deck this is your captain speaking, we've reached our cruising altitude of 32,000 feet and we're looking at a smooth ride -- whoops. Wrong button.",
                            "Ladies and gentlemen, from the flight deck this is your captain speaking, we've reached our cruising altitude of thirty-two thousand feet and we're looking at a smooth ride -- whoops. Wrong button.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Bravo. It's almost like we're right there in the plane with you.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Um, let's keep this one between us.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("You got it. Just you, me, and the rest of this frequency.");

                        break;
                    }
                case 13:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_14",
                            bufferTimeDelay: 7.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        // Asks about conditions "through your altitude" without reading or
                        // formatting the aircraft's altitude, unlike cases 5 and 7.
                        atcComm.transmission.NewPhrase(callsignText + ", any ride reports through your altitude?", callsignSpoken + ", any ride reports through your altitude?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", smooth so far. First officer's coffee survived.", callsignSpoken + ", smooth so far. First officer's coffee survived.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Good news, we'll pass that along.");

                        break;
                    }
                case 14:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_15",
                            bufferTimeDelay: 7.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        // The controller's opening line and the pilot's reply both lead with the
                        // callsign, and the closing ATC line ends with it.
                        atcComm.transmission.NewPhrase(callsignText + ", can I get your best forward speed? Got a heavy catching you up.",
                            callsignSpoken + ", can I get your best forward speed? Got a heavy catching you up.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase(callsignText + ", already at the wall, but we'll lean on her.",
                            callsignSpoken + ", already at the wall, but we'll lean on her.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Appreciate it, " + callsignText + ".", "Appreciate it, " + callsignSpoken + ".");
                        break;
                    }
                case 15:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_16",
                            bufferTimeDelay: 7.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", just so you know — you're my last aircraft before I retire.",
                            callsignSpoken + ", just so you know — you're my last aircraft before I retire.");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Congratulations! Have a great retirement, we'll buy the first round if we're ever through your home patch.", 
                            "Congratulations! Have a great retirement, we'll buy the first round if we're ever through your home patch.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Appreciate that, " + callsignText + ". Safe flight.", "Appreciate that, " + callsignSpoken + ". Safe flight.");
                        break;
                    }
                case 16:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_17",
                            bufferTimeDelay: 14.0f
                            );

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", Kevin is that you? It's John! Man, it's been a long time since the Navy days.",
                            callsignSpoken + ", Kevin is that you? It's John! Man, it's been a long time since the Navy days");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Hey John! What a small world, still controlling us pilots I see?",
                            "Hey John! What a small world, still controlling us pilots I see?");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Absolutely, when you land send me a message and we'll have to arrange a catch up. Kate would love to see you and Sarah.",
                            "Absolutely, when you land send me a message and we'll have to arrange a catch up. Kate would love to see you and Sarah");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Will do John, looking forward to catching up.",
                            "Will do John, looking forward to catching up");

                        break;
                    }
                case 17:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_18",
                            bufferTimeDelay: 14.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Meow.", "Meow");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Uhh - to the cat on frequency, I have a number for you to call.",
                            "Uhh - to the cat on frequency, I have a number for you to call.");
                        break;
                    }
                case 18:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "PilotCheckin_19",
                            bufferTimeDelay: 14.0f
                            );

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Just to let you know we're having an engine failure and are monitoring " + callsignText + ".",
                            "Just let you know we're having an engine failure and are monitoring " + callsignSpoken);

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase(callsignText + ", roger that, confirm you are delcaring an emgergency?",
                            callsignSpoken + ", roger that, confirm you are declaring an emergency?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Actually we're not an emergency, just for your information " + callsignText + ".",
                            "Actually we're not an emergency, just for your information " + callsignSpoken);

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Oh you're not an emergency?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Negative! No, we have an engine failure, but not an emergency.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Oh, not an emergency. Okay, just an engine failure but you're not an emergency? Are you overweight for landing at all?");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Not at all, not even that!");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Not even that!");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("No.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Alright!");

                        trafficComm = script.NewTrafficCommunication(false);
                        trafficComm.transmission.NewPhrase("Otherwise we could have called you.");

                        atcComm = script.NewAtcCommunication(false);
                        atcComm.transmission.NewPhrase("Oh yes! No it's alright, either way, we'll make sure you get in within a timely manner.");

                        break;
                    }

            }
        }

        /// <summary>
        /// Picks one of four airport dialogues whose lines depend on whether the airport is running
        /// visual approaches. ControllerAI.Airport must be non-null here; the constructor checks
        /// this before calling.
        /// </summary>
        private void GenerateAirportScripts(ref Script script)
        {
            // Any approach type other than Visual selects the poor-weather else branches below.
            bool isVisibleTonight = ControllerAI.Airport.approachConditions == Airport.ApproachType.Visual;

            // The integer draw excludes 4, so results run from 0 to 3.
            int randomResult = Random.Range(0, 4);

            switch (randomResult)
            {
                case 0:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "Airport_01",
                            bufferTimeDelay: 7.0f
                            );

                        if (isVisibleTonight)
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Beautiful day for flying. Last week we got caught in a storm over the Atlantic.");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("It's been clearing up the past week, thank goodness.");
                        }
                        else
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Have to admit; flown in better weather than this.");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("Don't envy you today.");
                        }

                        break;
                    }
                case 1:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "Airport_02",
                            bufferTimeDelay: 7.0f
                            );

                        // The visual branch repeats case 0's exchange word for word. Only the
                        // poor-weather lines differ between the two cases, although ScriptData
                        // records Airport_02.
                        if (isVisibleTonight)
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Beautiful day for flying. Last week we got caught in a storm over the Atlantic.");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("It's been clearing up the past week, thank goodness.");
                        }
                        else
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Thanks for helping getting us down safe in this soup.");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("Hey, your job looked harder than mine! No problem.");
                        }
                        break;
                    }
                case 2:
                    {
                        ScriptData = new PilotStorySystemManager.ScriptData(
                            "Airport_03",
                            bufferTimeDelay: 7.0f
                            );

                        if (isVisibleTonight)
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("Glad it's better weather conditions than last week.");

                            // FAA wording ends the coffee joke with "queue"; every other region
                            // uses "line".
                            string term = region == Phraseology.FAA ? "queue" : "line";

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("We had a stack of planes longer than the Monday morning coffee " + term + " at the pilot's lounge last week. You're telling me.");
                        }
                        else
                        {
                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("This weather, huh?");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("You're telling me.");
                        }
                        break;
                    }
                case 3:
                    {
                        // Only a Ground controller gets this taxi exchange. On Clearance, the case
                        // adds no lines and leaves ScriptData unchanged.
                        if (ControllerAI.CommDetails.frequency == Frequency.Ground)
                        {
                            ScriptData = new PilotStorySystemManager.ScriptData(
                            "Airport_04",
                             bufferTimeDelay: 7.0f
                             );

                            trafficComm = script.NewTrafficCommunication(false);
                            trafficComm.transmission.NewPhrase("And there goes the coffee all over my notepad. Say again taxi instructions.");

                            atcComm = script.NewAtcCommunication(false);
                            atcComm.transmission.NewPhrase("Just park it there. I don't remember what I gave you either to be honest.");
                        }

                        break;
                    }
            }


        }
    }
}
