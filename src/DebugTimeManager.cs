/*
 * In the editor, and only while no sim connection is reported, this advances a simulated zulu
 * clock each frame from a base counter plus accumulated frame time. Each frame it writes the
 * derived local time, hours, minutes, time of day, day of week, week-based traffic seconds and
 * offset from the real UTC week into playerData. Start snapshots the starting time and day, and
 * OnApplicationQuit writes that snapshot back under the same guards.
 */
using System;
using UnityEngine;

public class DebugTimeManager : MonoBehaviour
{
    [SerializeField] private PlayerData playerData;
    [SerializeField] private DebugData debugData;

    /// <summary>
    /// Snapshot values taken in Start and written back on quit.
    /// </summary>
    int startZuluTime;
    int startZuluDay;
    int startZuluHour;
    int startZuluMin;
    /// <summary>
    /// Base second of day; the current time is this value plus the whole seconds held in timer.
    /// </summary>
    int zuluCounter;
    float timer;

    void Update()
    {
        if (!Application.isEditor)
        {
            return;
        }

        if (Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            return;
        }

        timer += Time.deltaTime;

        // Rebases once the stored time runs more than 3500 seconds past the counter, whether from
        // elapsed play or an outside write. For example, a counter of 36000 with the time set to
        // 43200 restarts the timer from 43200.
        if (playerData.simZuluSecondsOfDay > zuluCounter + 3500)
        {
            timer = 0f;
            zuluCounter = playerData.simZuluSecondsOfDay;
        }

        playerData.simZuluSecondsOfDay = zuluCounter + (int)timer;
        // The double modulo keeps negative offsets in 0 to 86399: zulu 3600 with an offset of -5
        // gives -14400, which wraps to 72000.
        playerData.simLocalSecondsOfDay = ((playerData.simZuluSecondsOfDay + (playerData.LocalTimeZoneOffset * 3600)) % 86400 + 86400) % 86400;

        playerData.SetZuluHours(playerData.simZuluSecondsOfDay / 3600);
        playerData.SetZuluMins((playerData.simZuluSecondsOfDay % 3600) / 60);
        playerData.timeOfDay = StringUtilities.MapDaySecondsToTimeOfDay(playerData.simLocalSecondsOfDay);

        if (playerData.simZuluSecondsOfDay >= 86400)
        {
            // New Day
            playerData.simZuluSecondsOfDay = 0;
            playerData.SetZuluHours(0);
            playerData.SetZuluMins(0);
            timer = 0f;
            zuluCounter = 0;
            playerData.simDayOfWeekNum = (playerData.simDayOfWeekNum + 1) % 7;
        }

        // Traffic seconds count from the start of the week: day 2 at 3600 gives 176400.
        playerData.SetTrafficSeconds((playerData.simDayOfWeekNum * 86400) + playerData.simZuluSecondsOfDay);

        int weekSeconds = 604800;
        int simWeekSeconds = (playerData.simDayOfWeekNum * 86400) + playerData.simZuluSecondsOfDay;
        System.DateTime utc = System.DateTime.UtcNow;
        int actualWeekSeconds = ((int)utc.DayOfWeek * 86400) + (int)utc.TimeOfDay.TotalSeconds;
        // Wraps the sim-minus-real gap into about plus or minus half a week: a gap of -3600
        // becomes 601200 here, and the next line turns it back into -3600.
        int offset = (((simWeekSeconds - actualWeekSeconds) % weekSeconds) + weekSeconds) % weekSeconds;
        if (offset > weekSeconds / 2) offset -= weekSeconds;
        playerData.simZuluOffsetSeconds = offset;
    }

    void Start()
    {
        startZuluTime = playerData.simZuluSecondsOfDay;
        zuluCounter = startZuluTime;
        startZuluDay = playerData.simDayOfWeekNum;
        startZuluHour = playerData.ZuluHours;
        startZuluMin = playerData.ZuluMinutes;
    }

    void OnApplicationQuit()
    {
        if (ApplicationQuitGuard.QuitBlocked)
        {
            return;
        }

        if (!Application.isEditor)
        {
            return;
        }

        if (Singleton<ServerCommunicator>.main.IsSimConnected)
        {
            return;
        }

        // Restore playerData to its state when play mode began so the SO asset isn't left modified.
        playerData.simZuluSecondsOfDay = startZuluTime;
        playerData.simDayOfWeekNum = startZuluDay;
        playerData.SetZuluHours(startZuluHour);
        playerData.SetZuluMins(startZuluMin);
        playerData.SetTrafficSeconds((playerData.simDayOfWeekNum * 86400) + playerData.simZuluSecondsOfDay);
    }
}
