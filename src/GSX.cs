/*
 * Drives the GSX ground-services menu through native SimConnect calls so that the arrival gate and
 * the departure pushback are chosen automatically. Setup reads the enable settings and locates the
 * install, which fixes the path of the menu text file. The two async flows then open the menu and
 * repeatedly call a selection step that reads that file, picks an option index by matching the
 * title and entries, and sends it with gsxSetMenuChoice. The steps share gateSelectionComplete and
 * pushbackSelectionComplete with the flows and set them to end the polling loops, which otherwise
 * stop after a fixed number of passes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;
using Utilities;
using UnityEngine;

public class GSX : Singleton<GSX>
{
    [SerializeField] private CommonData commonData;
    /// <summary>
    /// Its OnValueChanged event re-runs Setup while this component is enabled; see OnEnable and
    /// OnDisable.
    /// </summary>
    [SerializeField] private BoolValue gsxIntegrationSetting;

    // GSX Interop
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxGetStarted")] public static extern float gsxGetStarted();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "getGSXDisplayToolbar")] public static extern bool getGSXDisplayToolbar();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxGetMenuStateUpdate")] public static extern bool gsxGetMenuStateUpdate();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxGetMenuState")] public static extern int gsxGetMenuState();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxGetRemoteControl")] public static extern float gsxGetRemoteControl();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxGetPushbackStatus")] public static extern float gsxGetPushbackStatus();
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxSetRemoteControl")] public static extern float gsxSetRemoteControl(float value);
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxSetMenuOpen")] public static extern float gsxSetMenuOpen(float value);
    [DllImport("TaltarexSimConnect.dll", EntryPoint = "gsxSetMenuChoice")] public static extern float gsxSetMenuChoice(float value);

    /// <summary>
    /// Filled by GetGSXLocation. Until then menuFile is empty, the read in GetMenuOptions fails,
    /// and an empty title with no options comes back.
    /// </summary>
    private string gsxLocation = "";
    private string menuFile = "";
    private const string gsxLocationReg = "Software\\Fsdreamteam";

    /// <summary>
    /// These limits count passes, not time. The gate loop allows 51 passes of at least 400 ms each,
    /// about 20 s. The pushback loop allows 16 passes of at least 500 ms each, about 8 s.
    /// </summary>
    private const int gateSelectionTimeout = 50;
    private const int pushbackSelectionTimeout = 15;

    private bool gsxDepartureEnabled = false;
    private bool gsxArrivalEnabled = false;
    private bool gsxAnyEnabled { get => gsxDepartureEnabled || gsxArrivalEnabled; }
    
    public bool gateSelectionComplete = false;
    private bool pushbackSelectionComplete = false;

    /// <summary>
    /// Re-evaluates integration from commonData every time it runs and resets both completion
    /// flags. If the install cannot be located, it shows an error and returns before touching the
    /// enable flags, so they keep the values the previous call left.
    /// </summary>
    public void Setup(bool? enable = null)
    {
        if (commonData.IsAnyGsxEnabled)
        {
            EventLogger.Log("[GSX] Checking install.. ", logToDotLog: false);
            if (main.GetGSXLocation() != 1)
            {
                commonData.OnDisplayError.Invoke("Could not find GSX install location! You may need to repair your GSX install. Alternatively turn off GSX integration.", false, false);
                return;
            }

            gateSelectionComplete = false;
            pushbackSelectionComplete = false;

            gsxArrivalEnabled = commonData.GsxArrivalSetting.Value;
            gsxDepartureEnabled = commonData.GsxDepartureSetting.Value;

            EventLogger.Log($"[GSX] Integration enabled.. Departure Handling: {gsxDepartureEnabled} | Arrival Handling: {gsxArrivalEnabled}");
        }
        else
        {
            gsxArrivalEnabled = false;
            gsxDepartureEnabled = false;
            EventLogger.Log("[GSX] Integration disabled");
        }
    }

    public int GetGSXLocation()
    {
        // A null registry value means no install is recorded; 0 is returned and gsxLocation is
        // left unchanged.
        string regLocation = RegistryUtilities.ReadRegKey(gsxLocationReg, "root");
        if (regLocation != null)
        {
            gsxLocation = regLocation;

            EventLogger.Log("[GSX] Found GSX install location at: " + gsxLocation, logToDotLog: false);
            // The selection steps read the current menu from this file: the first line is the
            // title and each following line is one option.
            menuFile = gsxLocation + "\\MSFS\\fsdreamteam-gsx-pro\\html_ui\\InGamePanels\\FSDT_GSX_Panel\\menu";

            return 1;
        }
        else
            return 0;
    }

    /// <summary>
    /// Because this is async void, callers cannot await it or observe its exceptions. It runs only
    /// when arrival handling is on and the direct SimConnect link is up. It then opens the menu,
    /// waits 500 ms for it to load, and makes one forced selection before polling.
    /// </summary>
    public async void ExecuteGateAssignmentFlow(string gateName, string gateNumber, string gateSuffix)
    {
        if (!gsxAnyEnabled)
        {
            EventLogger.Log("[GSX] GSX option not in use, will not execute gate assignment flow.");
            return;
        }

        if (!gsxArrivalEnabled)
        {
            EventLogger.Log("[GSX] GSX arrival option not in use, will not execute gate assignment flow.");
            return;
        }

        if (!ServerCommunicator.main.isInitializedDirectSimmconnect)
        {
            EventLogger.Log("[GSX] SimConnect not open, will not execute gate assignment flow.");
            return;
        }

        EventLogger.Log($"[GSX] Execute Gate Assignment Flow for gate:\nName:{gateName}\nNumber:{gateNumber}\nSuffix:{gateSuffix}");

        // Cleared before polling because the selection step sets it when it reaches a closing menu
        // or finds neither a gate nor a Next Page option.
        gateSelectionComplete = false;

        gsxSetMenuOpen(1);
        await Task.Delay(500);

        // skipStateCheck lets this first pass act on the newly opened menu even when
        // gsxGetMenuStateUpdate reports no change.
        await SelectArrivalGateSequence(gateName, gateNumber, gateSuffix, skipStateCheck: true);

        int counter = 0;
        // A pass acts only when the menu state is 1 and an update is reported, so passes that do
        // nothing still count toward gateSelectionTimeout.
        while (!gateSelectionComplete)
        {
            if (counter > gateSelectionTimeout)
            {
                EventLogger.Log("[GSX] gate selection timed out.");
                return;
            }

            counter++;

            await SelectArrivalGateSequence(gateName, gateNumber, gateSuffix);
            await Task.Delay(400);
        }

        EventLogger.Log("[GSX] Completed Gate Assignment Flow");
    }

    /// <summary>
    /// Uses the same guard order as the gate flow, but checks departure handling.
    /// </summary>
    public async void ExecutePushbackFlow()
    {
        if (!gsxAnyEnabled)
        {
            EventLogger.Log("[GSX] GSX option not in use, will not execute pushback flow.");
            return;
        }

        if (!gsxDepartureEnabled)
        {
            EventLogger.Log("[GSX] GSX departure option not in use, will not execute pushback flow.");
            return;
        }

        if (!ServerCommunicator.main.isInitializedDirectSimmconnect)
        {
            EventLogger.Log("[GSX] SimConnect not open, will not execute pushback flow.");
            return;
        }

        EventLogger.Log("[GSX] Execute Pushback Flow");

        pushbackSelectionComplete = false;

        // Check if pushback is already in execution
        var pushbackState = gsxGetPushbackStatus();

        // Any nonzero status stops the flow, not just one particular value.
        if (pushbackState != 0)
        {
            EventLogger.Log($"[GSX] Pushback status ({pushbackState}) indicates it's already been called, as such will not execute pushback flow");
            return;
        }

        // Main flow
        gsxSetMenuOpen(1);
        await Task.Delay(500);

        // Select "prepare for push"
        await SelectPushbackSequence(skipStateCheck: true);

        int counter = 0;
        while (!pushbackSelectionComplete)
        {
            if (counter > pushbackSelectionTimeout)
            {
                EventLogger.Log("[GSX] Pushback selection timed out.");
                return;
            }

            // Check if aircraft has started moving
            // If it has.. then cancel the pushback
            if (commonData.PlayerData.groundVelocity > 0)
            {
                EventLogger.Log("[GSX] Player already moving, will cancel pushback.");
                return;
            }

            counter++;

            await SelectPushbackSequence();
            await Task.Delay(500);
        }

        // GSX has now accepted pushback request.. We will now wait for 10 seconds and will then close GSX menu.
        // Done non-blocking so that the main movement loop can continue.
        await Task.Delay(10000);
        gsxSetMenuOpen(1);
        await Task.Delay(100);
        gsxSetMenuOpen(0);
        
        EventLogger.Log("[GSX] Completed Execute Pushback Flow");
    }

    /// <summary>
    /// Reads the whole file on each call. The title is lowercased, so callers compare it against
    /// lowercase text. Options keep their case, which is why most option searches use
    /// OrdinalIgnoreCase. An unreadable or empty file (result[0] throws) is logged and yields an
    /// empty title and no options, so every branch in the selection steps misses.
    /// </summary>
    private (string choiceTitle, string[] choiceOptions) GetMenuOptions()
    {
        try
        {
            var result = File.ReadAllLines(menuFile);
            return (result[0].ToLower(), result.Skip(1).ToArray());
        }
        catch (Exception exception)
        {
            EventLogger.Log($"[GSX] There was an error reading the menu options file..\nFile Location: {menuFile}\nError: {exception}", logToDotLog: false);
        }

        return ("", new string[]{});
    }

    /// <summary>
    /// Returns an already completed Task because all the work is synchronous, so awaiting it adds
    /// no delay. It picks at most one option per call and sends that option's zero-based index. The
    /// menu title decides which matching rule applies.
    /// </summary>
    private Task SelectArrivalGateSequence(string gateName, string gateNumber, string gateSuffix, bool skipStateCheck = false)
    {
        // Stops us from spamming the request while menu state is still in loading state.
        int menuState = gsxGetMenuState();
        if (menuState != 1)
        {
            EventLogger.Log($"[GSX] Didn't run Gate Seq Task as menu state incorrect! (Current state: {menuState})");
            return Task.CompletedTask;
        }
            
        // Stops us from running until a menu has actually been updated
        if (!gsxGetMenuStateUpdate() && !skipStateCheck)
            return Task.CompletedTask;

        int choice = -1;

        var (menuTitle, menuOptions) = GetMenuOptions();
        
        EventLogger.Log($"[GSX] In Arrival Gate Sequence Flow..\nMenu Title: {menuTitle}\nCurrent GSX Menu Options: {String.Join("\n", menuOptions)}");

        // Select gate/airline window
        if (menuTitle.Contains("select airport"))
        {
            // Select "[PLANNED]" GSX handling option
            choice = menuOptions.ToList().FindIndex(item => item.Contains("[PLANNED]"));
            
            // [PLANNED] is matched case-sensitively because options are not lowercased.
            if (choice >= 0)
                gsxSetMenuChoice(choice);
        }
        // Select gate window
        else if (menuTitle.Contains("select parking at") || menuTitle.Contains("select position at"))
        {
            // OWN PARKING METHOD IMPLEMENTATION
            EventLogger.Log("[GSX] Current Menu: Select Parking at");
            
            // Patterns are tried from most to least specific. The first pattern that matches any
            // option wins, and the choice is the first option in list order that it matches. Gate
            // values are inserted into the patterns exactly as given.
            var regexes = new List<string>{
                // What these strings match are, respectively: {Name} {Suffix} (, {Suffix} {Name} (, {Number} (, {Name} (
                gateName + " " + gateSuffix + "\\s*\\(", 
                gateSuffix + " " + gateName + "\\s*\\(", 
                gateNumber + "\\s*\\(", 
                gateName  + "\\s*\\(",
                // And then these as whole words: {Name} {Suffix}, {Suffix} {Name}, {Number}, {Name}
                "\\s*\\b" + gateName + " " + gateSuffix + "\\b\\s*" , 
                "\\s*\\b" + gateSuffix + " " + gateName + "\\b\\s*" , 
                "\\s*\\b" + gateNumber + "\\b\\s*",
                "\\s*\\b" + gateName + "\\b\\s*",
                // And then options that start with an opening bracket followed by the gate
                "^\\s*\\(\\s*" + gateName + " " + gateSuffix + "\\b",
                "^\\s*\\(\\s*" + gateName + " " + gateName + "\\b",
                "^\\s*\\(\\s*" + gateNumber + "\\b",
                "^\\s*\\(\\s*" + gateName + "\\b",
                "\\s*\\b" + gateSuffix + "\\b\\s*"
            };
            
            foreach (var pattern in regexes)
            {
                if (menuOptions.ToList().FindIndex(item => Regex.IsMatch(item, pattern, RegexOptions.IgnoreCase)) >= 0)
                {
                    choice = menuOptions.ToList().FindIndex(item => Regex.IsMatch(item, pattern, RegexOptions.IgnoreCase));
                    break; // Once one of the above branches is elected - we should stop trying.
                }
            }       

            // With no match, a Next Page entry is chosen so the next poll sees the following page.
            // When neither exists, the flow is marked complete, which ends polling early instead
            // of waiting for the timeout.
            if (choice >= 0)
                EventLogger.Log("[GSX] Found initial gate menu", logToDotLog: false);
            else if (menuOptions.ToList().FindIndex(item => item.Contains("Next Page", StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                EventLogger.Log("[GSX] Initial gate menu not found.. Finding next page button");
                choice = menuOptions.ToList().FindIndex(item => item.Contains("Next Page", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                gateSelectionComplete = true;
                EventLogger.Log("[GSX] Could not find initial gate menu!");
            }
        }
        // All parking positions window
        else if (menuTitle.Contains("show all positions"))
        {
            // Select "Show all positions"
            choice = menuOptions.ToList().FindIndex(item => item.Contains("show all positions", StringComparison.OrdinalIgnoreCase));
        }
        else if (menuTitle.Contains("positions"))
        {
            // Without a gate number only the "terminal" pattern is tried, as the number patterns
            // would then match options unrelated to the gate.
            var regexes = new List<string>
            {
                // What these strings match are, respectively:
                // {Suffix} {Number}
                // {Number} {Suffix}
                // {Name} {Number}
                // {Number}
                // terminal
                $@"{gateSuffix}\s+{gateNumber}",
                $@"{gateNumber}\s+{gateSuffix}",
                $@"{gateName}\s+{gateNumber}",
                gateNumber ?? "",
                "terminal"
            };

            // This branch comes after the show all positions check because that title also
            // contains positions and would otherwise land here.
            EventLogger.Log("[GSX] Current Menu: All parking positions");
            EventLogger.Log($"[GSX] Running match for gate: {gateName} {gateNumber} {gateSuffix}");
                
            foreach (var pattern in regexes)
            {
                // Example: if gateNumber is null or empty, only terminal is tried. With gateNumber
                // "12" and gateSuffix "B", an option reading "B 12" is picked by the first pattern
                // before a bare "12" is considered.
                if (string.IsNullOrEmpty(gateNumber) && pattern != "terminal")
                    continue;
                if (menuOptions.ToList().FindIndex(item => Regex.IsMatch(item, pattern, RegexOptions.IgnoreCase)) >= 0)
                {
                    
                    choice = menuOptions.ToList().FindIndex(item => Regex.IsMatch(item, pattern, RegexOptions.IgnoreCase));
                    break; // Once one of the above branches is elected - we should stop trying.
                }
            }

            if (choice >= 0)
                EventLogger.Log("[GSX] Found gate menu.");
            else
            {
                // Unlike the parking branch, a miss here never completes the flow. If there is no
                // Next Page either, choice stays -1, nothing is sent, and the loop keeps polling
                // until it times out.
                EventLogger.Log("[GSX] Gate not found.. Finding next page button");
                choice = menuOptions.ToList().FindIndex(item => item.Contains("Next Page", StringComparison.OrdinalIgnoreCase));
            }
        }
        // Request follow me
        else if (menuTitle.Contains("request follow"))
        {
            // Select the "no" follow me option
            choice = menuOptions.ToList().FindIndex(item => item.Contains("no", StringComparison.OrdinalIgnoreCase));
            // The first option that contains "no" anywhere, in any case, is picked. The flow is
            // marked complete in the same pass, so polling stops after this menu.
            gateSelectionComplete = true;
        }
        // Select handling operator
        else if (menuTitle.Contains("select handling operator"))
        {
            // Select GSX handling option in the menu
            choice = menuOptions.ToList().FindIndex(item => item.Contains("gsx choice", StringComparison.OrdinalIgnoreCase));
            // Reaching this menu also completes the flow, even when no gsx choice option exists.
            gateSelectionComplete = true;
        }
        // Change parking?
        // The menu option will only exist if GSX has automatically assigned a gate (Menu State 5)
        // Stop the gate assignment flow at this point as we can assume it's already been assigned by GSX and should have been logged above.
        else if (menuTitle.Contains("change parking"))
        {
            // Returns before any choice is sent, so the menu is left as it is.
            EventLogger.Log($"[GSX] There is an existing gate selected ({menuOptions[0]}).. will mark gate assignment flow as completed");
            gateSelectionComplete = true;
            return Task.CompletedTask;
        }

        if (choice >= 0)
        {
            EventLogger.Log($"[GSX] Setting menu choice to: {choice} (Title: {menuOptions[choice]})");
            gsxSetMenuChoice(choice);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Works like SelectArrivalGateSequence but handles only two menus. In the services menu it
    /// picks prepare for push. The appearance of a handling menu is taken as acceptance and ends
    /// the loop. Any other title sends nothing, and the caller simply polls again.
    /// </summary>
    private Task SelectPushbackSequence(bool skipStateCheck = false)
    {
        // Stops us from spamming the request while menu state is still in loading state.
        int menuState = gsxGetMenuState();
        if (menuState != 1)
        {
            EventLogger.Log($"[GSX] Didn't run Push Seq Task as menu state incorrect! (Current state: {menuState})");
            return Task.CompletedTask;
        }

        // Stops us from running until a menu has actually been updated
        if (!gsxGetMenuStateUpdate() && !skipStateCheck)
            return Task.CompletedTask;
            
        int choice = -1;
        
        var (menuTitle, menuOptions) = GetMenuOptions();

        EventLogger.Log("[GSX] In Pushback Sequence Flow..\nMenu Title: " + menuTitle + "\nCurrent GSX Menu Options: " + string.Join("\n", menuOptions));

        if (menuTitle.Contains("activate services at"))
        {
            // We are at the pushback options window
            EventLogger.Log("[GSX] Current Menu: Activate Services At", logToDotLog: false);

            // Find the menu option corresponding to initiating a full pushback
            // We use regex pattern as the spacing strings can be strange.
            var index = menuOptions.ToList().FindIndex(item => Regex.IsMatch(item, "prepare for push\\s*", RegexOptions.IgnoreCase));
            
            if (index >= 0)
                choice = index;
            else {
                EventLogger.Log("[GSX] Pushback sequence - failed to find appropriate menu option!");
                return Task.CompletedTask;
            }
        }
        else if (menuTitle.ToLower().Contains("select handling"))
        {
            pushbackSelectionComplete = true;
            return Task.CompletedTask;
        }

        if (choice >= 0)
        {
            EventLogger.Log($"[GSX] Setting menu choice to: {choice} (Title: {menuOptions[choice]})");
            gsxSetMenuChoice(choice);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Handler for gsxIntegrationSetting changes; Setup then re-reads every setting from
    /// commonData.
    /// </summary>
    public void ToggleGSXOnState(bool state)
    {
        Setup(state);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // This subscription is paired with the removal in OnDisable, so a disabled component stops
        // reacting to setting changes.
        gsxIntegrationSetting.OnValueChanged += ToggleGSXOnState;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        gsxIntegrationSetting.OnValueChanged -= ToggleGSXOnState;
    }
}
