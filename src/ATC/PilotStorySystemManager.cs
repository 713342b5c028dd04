/*
 * Tracks when each pilot story script last played and decides whether it may play again after its
 * cooldown in days. Dates are kept in a dictionary keyed by script key. They are saved to
 * PlayerPrefs as JSON through a wrapper of parallel key and date-string lists, because JsonUtility
 * cannot serialize a dictionary. Start loads the saved dates, and each successful play check
 * records the current UTC time and saves at once.
 */
namespace ATC
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;

    public class PilotStorySystemManager : Singleton<PilotStorySystemManager>
    {
        // Serializable class to hold data
        [Serializable]
        public class ScriptData
        {
            public string scriptKey = string.Empty;

            /// <summary>
            /// The duration in DAYS before the script can play again. 0 = always.
            /// </summary>
            public float cooldownDays = 0f;

            public ScriptData()
            {

            }

            public ScriptData(string scriptKey, float bufferTimeDelay)
            {
                this.scriptKey = scriptKey;
                this.cooldownDays = bufferTimeDelay;
            }

            /// <summary>
            /// Requires a non-empty key and a positive cooldown, so a zero cooldown counts as
            /// invalid here; ReturnScriptPlayValid does not call this check.
            /// </summary>
            public bool ReturnIsValid()
            {
                if (string.IsNullOrEmpty(scriptKey))
                {
                    return false;
                }

                if (cooldownDays <= 0f)
                {
                    return false;
                }

                return true;
            }
        }

        // Dictionary to store script key and the last play date
        private Dictionary<string, DateTime> lastPlayedDates = new Dictionary<string, DateTime>();

        // A wrapper class to serialize the Dictionary into JSON, since JsonUtility doesn't directly support dictionaries.
        [Serializable]
        private class DictionaryWrapper
        {
            public List<string> keys;
            public List<string> values;

            public DictionaryWrapper(Dictionary<string, DateTime> dictionary)
            {
                // The Keys and Values of one dictionary enumerate in matching order, so index i in
                // both lists describes the same entry.
                keys = new List<string>(dictionary.Keys);
                values = new List<string>();
                foreach (var date in dictionary.Values)
                {
                    // The round-trip "o" format keeps the DateTime kind, so the UTC times written
                    // by UpdateLastPlayedDate read back as UTC.
                    values.Add(date.ToString("o"));
                }
            }

            public Dictionary<string, DateTime> ToDictionary()
            {
                Dictionary<string, DateTime> dictionary = new Dictionary<string, DateTime>();
                for (int i = 0; i < keys.Count; i++)
                {
                    // Entries whose date string fails to parse are dropped rather than stopping
                    // the load.
                    if (DateTime.TryParse(values[i], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dateTime))
                    {
                        dictionary[keys[i]] = dateTime;
                    }
                }
                return dictionary;
            }
        }

        /// <summary>
        /// A true result also records the play, so calling this only to ask about a script restarts
        /// its cooldown.
        /// </summary>
        public bool ReturnScriptPlayValid(ScriptData scriptData)
        {
            var key = scriptData.scriptKey;
            var cooldownDurationDays = scriptData.cooldownDays;

            // A script never seen before plays at once, and that play starts its cooldown.
            if (!lastPlayedDates.ContainsKey(key))
            {
                UpdateLastPlayedDate(scriptData);
                return true;
            }

            var lastPlayed = lastPlayedDates[key];

            // Compare in UTC so the result is timezone-independent
            if ((DateTime.UtcNow - lastPlayed.ToUniversalTime()).TotalDays >= cooldownDurationDays)
            {
                UpdateLastPlayedDate(scriptData);
                return true;
            }

            return false;
        }

        private void UpdateLastPlayedDate(ScriptData scriptData)
        {
            // Saves to PlayerPrefs on every recorded play rather than waiting for exit.
            lastPlayedDates[scriptData.scriptKey] = DateTime.UtcNow;
            SaveLastPlayedDates();
        }

        private void LoadLastPlayedDates()
        {
            if (PlayerPrefs.HasKey("pilotStoryScriptData"))
            {
                string json = PlayerPrefs.GetString("pilotStoryScriptData");
                // Replaces the whole in-memory dictionary; in the editor, each loaded key and date
                // is then logged.
                lastPlayedDates = JsonUtility.FromJson<DictionaryWrapper>(json).ToDictionary();

                if (Application.isEditor)
                {
                    foreach (var dateData in lastPlayedDates)
                    {
                        Debug.Log(string.Format("Key: {0}, Value: {1}", dateData.Key, dateData.Value));
                    }
                }
            }
        }

        private void SaveLastPlayedDates()
        {
            string json = JsonUtility.ToJson(new DictionaryWrapper(lastPlayedDates));
            PlayerPrefs.SetString("pilotStoryScriptData", json);
            PlayerPrefs.Save(); // Ensure the data is saved to disk
        }

        /// <summary>
        /// To allow debugging when necessary
        /// </summary>
        public void DeleteSaveData()
        {
            // Clears both the saved key and the in-memory dates, so every script becomes playable
            // at once.
            PlayerPrefs.DeleteKey("pilotStoryScriptData");
            lastPlayedDates.Clear();
        }

        private void Start()
        {
            // Loading happens in Start, so a play check made before Start sees an empty
            // dictionary.
            LoadLastPlayedDates();
        }
    }
}
