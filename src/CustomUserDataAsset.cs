/*
 * Holds pronunciation and top-altitude lookup tables loaded from two comma-separated text files,
 * and answers lookups for spoken output. Awake and OnValidate both call LoadAllUserData. It clears
 * every table, parses each pronunciation row (decrypting fields long enough to be encrypted) into
 * the procedure, noun and waypoint tables, builds one regex over all noun keys, then parses the
 * plain top-altitude rows. The Convert methods lower-case and trim the id, pick one entry when
 * several share it (by airport ICAO for procedures, by nearest distance for waypoints) and fall
 * back to the normalized id when nothing fits. Rows that throw while parsing are logged and
 * skipped, so one bad line does not stop the load.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using static Unity.Mathematics.math;
using static CommonData;


/// <summary>
/// user-specified asset holding data that cannot be reconstructed dynamically in Game/Menu
/// - pronunciation: dictionaries or procedures and nouns
/// - top alt: Dictionary of top alt by airport then procedure
/// </summary>
[CreateAssetMenu(menuName = "TorriLio/Data/Custom User Data Asset")]
public class CustomUserDataAsset : ScriptableObject
{
    /*
     * Pronunciation Methods
     */
    public int TryGetTopAltitude(string airportIcao, string procedureId)
    {
        // Returns 0 both for an unknown airport and for an airport with no matching procedure.
        if (!topAltitudeTable.ContainsKey(airportIcao)) return 0;

        TopAltitude top = topAltitudeTable[airportIcao];

        // Found proc matching
        foreach (string proc in top.procedureAltitude.Keys)
        {
            // This is an ordinal, case-sensitive substring test, so a stored key matches any
            // procedureId that contains it. When several keys occur inside procedureId, the first
            // one the dictionary enumerates wins.
            if (procedureId.Contains(proc))
                return top.procedureAltitude[proc];
        }

        return 0;
    }
    public string ConvertProcedurePronunciation(string procedureID, CommonData commonData, string icao = "")
    {
        // Procedure keys were stored lower-cased and trimmed by ParsePronunciationLine, so the id
        // is normalized the same way before lookup.
        procedureID = procedureID.ToLower().Trim();

        if (!procedurePronunciationTable.ContainsKey(procedureID)) return procedureID;
        List<ProcedureData> procedures = procedurePronunciationTable[procedureID];

        // Starts at the default value, which equals InvalidProcedureData. It stays that way when
        // an ICAO is given but no entry matches it, which leads to the fallback below.
        ProcedureData proc = new ProcedureData();

        // A single entry is used whatever icao says. With several entries and an empty icao, the
        // loop overwrites proc on each pass, so the last entry in file order is used.
        if (procedures.Count == 1) proc = procedures[0];
        else
        {
            // Disambiguate
            foreach (ProcedureData p in procedures)
            {
                // Condition 1 - ICAO found and p.ICAO matches
                if (icao != "")
                {
                    // With an ICAO, the first entry whose airport matches case-insensitively is
                    // taken.
                    if (String.Equals(icao, p.ICAO, StringComparison.OrdinalIgnoreCase))
                    {
                        proc = p;
                        break;
                    }
                }
                else
                {
                    // Condition 2 - Matches no ICAO 
                    proc = p;
                }
            }
        }


        // Reached when no candidate was chosen. The normalized (lower-cased, trimmed) id is
        // returned, not the caller's original string.
        if (proc.Equals(ProcedureData.InvalidProcedureData))
        {
            return procedureID;
        }
        return proc.ProcedureSpoken;
    }
    public string ConvertFullStringNouns(string input)
    {
        // An empty pattern means no nouns are loaded. An empty pattern would match the empty
        // string at every position, so the input is returned untouched.
        if (string.IsNullOrEmpty(_nounRegexPattern))
        {
            return input;
        }
        
        // IgnoreCase lets a pattern built from lower-case keys hit any casing in the text, and the
        // match is lower-cased again to index the table. Example: "Ils" in the text matches the
        // key "ils".
        return Regex.Replace(input, _nounRegexPattern, match =>
        {
            try
            {
                string replacement = nounPronunciationTable[match.Value.ToLower()];
        
                // Preserve original case pattern
                return WordConverter.MatchCase(match.Value, replacement);
            }
            catch (Exception e)
            {
                // On failure the matched text is kept as it was, so one bad lookup leaves that
                // word unconverted instead of aborting the whole replacement.
                EventLogger.Log(string.Format($"[Pronunciation] ConvertFullStringNouns: Error when trying to match: {match.Value} against noun DB (Noun count: {nounPronunciationTable.Count})! Error: {e}"));
                return match.Value;
            }

        }, RegexOptions.IgnoreCase);
    }
    public string ConvertWaypointPronunciation(string waypointId, WorldCoordinate sampleCoord, bool addVORSpoken)
    {
        // Waypoint keys were stored lower-cased and trimmed, so the id is normalized the same way
        // before lookup.
        waypointId = waypointId.ToLower().Trim();

        if (!waypointPronunciationTable.ContainsKey(waypointId)) return waypointId;
        List<WaypointData> waypoints = waypointPronunciationTable[waypointId];

        // Starts at the default value, which equals InvalidWaypointData; only the loop below
        // replaces it.
        WaypointData waypoint = new WaypointData();

        if (waypoints.Count == 1) waypoint = waypoints[0];
        else
        {
            // Disambiguate
            double minDist = double.MaxValue; // Miles
            
            // Picks the candidate nearest sampleCoord in miles. Example: candidates at 40 and 12
            // miles give the 12-mile one. The skip test is strict, so an equal distance replaces
            // the current choice and on ties the later entry wins.
            foreach (WaypointData p in waypoints)
            {
                // Condition 1 - sample coord (likely aircraft) is within distance
                double tdist = TransformUtilities.WorldCoordDistanceMiles(p.worldCoord, sampleCoord);
                if (tdist > minDist) continue;    // farther than the current closest, continue without update
                
                minDist = tdist;
                waypoint = p; // Update closest waypoint to compare
            }
        }
        
        // Reached only if the loop replaced nothing.
        if (waypoint.Equals(WaypointData.InvalidWaypointData))
        {
            return waypointId;
        }
        
        // Pronounce VORs/NDBs with some % chance - since these are well known nav stations we want pronunciations some of the time but not all the time.
        string spokenString = string.Empty;
        if (addVORSpoken)
        {
            // Range with int arguments excludes the upper bound, so this yields 0, 1 or 2. Values
            // 1 and 2 add the suffix, which gives a VOR or NDB a two-in-three chance of being
            // spoken with it.
            int stringType = UnityEngine.Random.Range(0, 3);
            

            if (stringType != 0)
            {
                if (waypoint.WaypointType == WaypointData.WAYPOINT_TYPE.VOR)
                {
                    spokenString = " V O R";
                }
            }
            
            if (stringType != 0)
            {
                if (waypoint.WaypointType == WaypointData.WAYPOINT_TYPE.NDB)
                {
                    spokenString = " N D B";
                }
            }
        }
        
        // Plain waypoints, and every type when addVORSpoken is false, get no suffix. The suffix
        // begins with a space so it follows the spoken name.
        return waypoint.waypointSpoken + spokenString;
    }

    /*
     * Loading Methods
     */
    void LoadAllUserData()
    {        
        // Every table and the pattern are reset first, so repeated calls from OnValidate neither
        // append duplicate list entries nor hit duplicate-key errors.
        procedurePronunciationTable.Clear();
        nounPronunciationTable.Clear();
        waypointPronunciationTable.Clear();
        _nounRegexPattern = "";

        // Load Pronunciation First
        string filePath = Constants.pronunciationTablePath;
        
        // The read sits outside the per-row try blocks, so a missing or unreadable file throws out
        // of this method and the top-altitude load after it does not run.
        string[] allLines = ReadAllLinesShared(filePath);
        EventLogger.Log(string.Format($"[CustomData] CSVReader reading file: {filePath}. There are {allLines.Length} lines in the file"));
        
        foreach (string _str in allLines)
        {
            try
            {
                // Any exception from a row is caught below, so the rest of the file still loads.
                // Examples are too few columns, bad Base64, bad padding or a bad number.
                ParsePronunciationLine(_str);
            }
            catch (Exception ex)
            {
                EventLogger.Log($"[CustomData] Skipping malformed pronunciation row: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Built only after every noun row is in, because the alternation must list all keys.
        // Regex.Escape keeps characters such as dots or plus signs in keys literal.
        _nounRegexPattern = string.Join("|", nounPronunciationTable.Keys
            .OrderByDescending(k => k.Length)
            .Select(k => @"(?<!\w)(" + Regex.Escape(k) + @")(?!\w)"));
        
        // Load Top Alts after
        topAltitudeTable.Clear();

        filePath = Constants.topAltsTablePath;
        allLines = ReadAllLinesShared(filePath);
        EventLogger.Log(string.Format($"[CustomData] CSVReader reading file: {filePath}. There are {allLines.Length} lines in the file "));

        foreach (string _str in allLines)
        {
            try
            {
                // Top-altitude rows are plain text and never pass through Decrypt; the columns are
                // airport ICAO, procedure and integer altitude. Extra columns are ignored. Fewer
                // than three columns, or a non-integer altitude, throw and are caught below.
                string[] line = _str.Split(',');

                // ICAO and procedure keep the file's casing, and TryGetTopAltitude matches them
                // case-sensitively.
                string icao = line[0].Trim();
                string proc = line[1].Trim();
                int topAlt = int.Parse(line[2].Trim());

                // primary icao key exists, add sub key
                if (topAltitudeTable.ContainsKey(icao))
                {
                    // TopAltitude is a struct, but procedureAltitude holds a reference to a
                    // dictionary, so adding through the indexer's copy still changes the stored
                    // table. A repeated procedure for the same airport makes Add throw, so the
                    // first row wins.
                    topAltitudeTable[icao].procedureAltitude.Add(proc, topAlt);
                }
                else
                {
                    // secondary key path - create top altitude struct

                    TopAltitude top = new TopAltitude();
                    top.procedureAltitude = new Dictionary<string, int>();
                    top.procedureAltitude.Add(proc, topAlt);

                    topAltitudeTable.Add(icao, top);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Log($"[CustomData] Skipping malformed top-alt row: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Only logs table sizes after both loads.
        ValidateEntries();
    }


    /// <summary>
    /// Reads all lines of a text file while allowing other processes to keep it open for writing.
    /// </summary>
    /// <param name="path">Absolute file path</param>
    /// <returns>An array containing all of the lines of the file.</returns>
    private static string[] ReadAllLinesShared(string path)
    {
        // ReadLine splits on \n, \r or \r\n and drops the terminators, so a trailing newline adds
        // no extra empty line.
        var lines = new List<string>();
        using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Decodes as UTF-8; StreamReader still honours a byte-order mark if one is present.
            using (var reader = new StreamReader(fileStream, Encoding.GetEncoding("utf-8")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
        }
        return lines.ToArray();
    }
    private void ParsePronunciationLine(string line)
    {
        // Fields are split on commas before decrypting, so no field can contain a comma. Base64
        // text has no commas, so encrypted fields split cleanly.
        string[] split = line.Split(',');

        // The row type in column 0 is decrypted and lower-cased but not trimmed before the switch,
        // so a type with surrounding spaces falls to default and the row is ignored.
        switch (Decrypt(split[0]).ToLower())
        {
            case "sid/star":
            {
                // 4 values | PrintType, Proc ICAO, Proc ID, Spoken String ([Ignored], Airport ICAO, Procedure Name, Pronunciation)
                
                string type = Decrypt(split[1]).Trim().ToLower();
                // Column 1 holds the airport ICAO and becomes ProcedureData.ICAO through the third
                // constructor argument.
                string proc = Decrypt(split[2]).Trim().ToLower();
                string spoken = Decrypt(split[3]).Trim().ToLower();
                
                ProcedureData newProcedureSpoken = new ProcedureData(proc, spoken, type);

                // Several rows may share a procedure id (one per airport), so each id maps to a
                // list kept in file order.
                if (procedurePronunciationTable.ContainsKey(proc))
                {
                    procedurePronunciationTable[proc].Add(newProcedureSpoken);
                }
                else  // key not found
                {
                    procedurePronunciationTable.Add(proc, new List<ProcedureData>() { newProcedureSpoken });
                }
                
                break;
            }
        
            case "noun":
            {
                // 3 values | PrintType, Word, Pronunciation
                string noun = Decrypt(split[1]).Trim().ToLower();
                // Both noun and pronunciation are stored lower-cased. The casing of the spoken
                // text is set only at replacement time, from the matched text.
                string pronunc = Decrypt(split[2]).Trim().ToLower();

                // Ignore nouns already covered by the hardcoded dictionary in WordConverter.
                if (WordConverter.HardcodedSpeechWords.ContainsKey(noun))
                {
                    EventLogger.Log($"[CustomData] Noun '{noun}' ignored - pronunciation is hardcoded in ConvertAbbreviationsToPhonetic");
                    break;
                }

                if (nounPronunciationTable.ContainsKey(noun))
                {
                    break; // First occurrence wins - skip subsequent duplicates
                }

                nounPronunciationTable.Add(noun.Trim(), pronunc.Trim());
                break;
            }
        
            case "waypoint":
            case "ndb":
            case "vor":
            {
                // 5 values | PrintType, Word, Pronunciation, Latitude , Longitude
                string wayTypeString = Decrypt(split[0]).Trim().ToLower();
                string way = Decrypt(split[1]).Trim().ToLower();
                string pronunc = Decrypt(split[2]).Trim().ToLower();
                string lat = Decrypt(split[3]).Trim().ToLower();
                string lon = Decrypt(split[4]).Trim().ToLower();

                WaypointData.WAYPOINT_TYPE wayType;
                // The case-insensitive parse maps the trimmed row types waypoint, ndb and vor onto
                // WAYPOINT, NDB and VOR.
                if (!Enum.TryParse(wayTypeString, ignoreCase: true, out wayType))
                {
                    EventLogger.Log($"[Pronunciation] Unknown waypoint type '{wayTypeString}' for '{way}' - skipping row");
                    break;
                }

                // Latitude and longitude are parsed with the invariant culture, so they need a
                // decimal point whatever the machine locale. A FormatException here is caught by
                // LoadAllUserData.
                WaypointData wayPronunciation =
                    new WaypointData(wayType, way, pronunc,
                                     double.Parse(lat, CultureInfo.InvariantCulture), 
                                     double.Parse(lon, CultureInfo.InvariantCulture));

                // Each waypoint id maps to every row with that id, in file order;
                // ConvertWaypointPronunciation later chooses among them by distance.
                if (waypointPronunciationTable.ContainsKey(way))
                {
                    waypointPronunciationTable[way].Add(wayPronunciation);
                }
                else  // key not found
                {
                    waypointPronunciationTable.Add(way, new List<WaypointData>() { wayPronunciation });
                }
                break;
            }
        
            // Any other row type is ignored without logging. That includes blank lines, since an
            // empty field is returned unchanged by Decrypt.
            default:
                return;
        }
    }
    
    // == BEGIN ENCRYPTION == //
    private readonly byte[] encryptionKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_AES_KEY____");
    
    /// <summary>
    /// Fields under 30 characters are treated as plain text. A longer field must be Base64 or
    /// FromBase64String throws and the row is skipped. Example: 64 Base64 characters decode to 48
    /// bytes, which is a 16-byte IV plus 32 bytes (two blocks) of ciphertext.
    /// </summary>
    private string Decrypt(string base64Encoded)
    {
        // Input is too small to be encrypted - this is not encrypted. return as-is
        if (base64Encoded.Length < 30) return base64Encoded;

        byte[] fullDecrypted = Convert.FromBase64String(base64Encoded);
        
        // Extract the first 16 bytes as the IV
        byte[] iv = new byte[16];
        Array.Copy(fullDecrypted, 0, iv, 0, 16);
        
        // Extract the remaining bytes as the actual encrypted data
        byte[] encryptedData = new byte[fullDecrypted.Length - 16];
        Array.Copy(fullDecrypted, 16, encryptedData, 0, encryptedData.Length);

        using (Aes aes = Aes.Create())
        {
            aes.Key = encryptionKey;
            aes.IV = iv; // Use the extracted IV
            aes.Mode = CipherMode.CBC;
            // The cipher itself applies no padding rule; padding is stripped afterwards by
            // RemovePkcs7Padding.
            aes.Padding = PaddingMode.None;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            // The ciphertext length must be a multiple of the 16-byte block size, or
            // TransformFinalBlock throws and the caller skips the row.
            byte[] decryptedWithPadding = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
            return Encoding.UTF8.GetString(RemovePkcs7Padding(decryptedWithPadding));
        }
    }
    
    private static byte[] RemovePkcs7Padding(byte[] padded)
    {
        if (padded == null || padded.Length == 0)
            throw new CryptographicException("Invalid padded data.");

        // The last byte says how many bytes to drop. Example: 32 bytes ending in 0x05 keep the
        // first 27.
        int padLength = padded[padded.Length - 1];
        // Zero, or a count longer than the buffer, is rejected.
        if (padLength <= 0 || padLength > padded.Length)
            throw new CryptographicException("Invalid padding length.");

        byte[] unpadded = new byte[padded.Length - padLength];
        Buffer.BlockCopy(padded, 0, unpadded, 0, unpadded.Length);
        return unpadded;
    }
    
    // == END ENCRYPTION == //

    void ValidateEntries()
    {
        // Waypoint and procedure counts are distinct ids, not rows, because several rows can share
        // one list; the top-alt count is the number of airports.
        EventLogger.Log(string.Format($"[CustomData] Procedure Pronunciation Table Contains: {procedurePronunciationTable.Count} entries"));
        EventLogger.Log(string.Format($"[CustomData] Noun Pronunciation Table Contains: {nounPronunciationTable.Count} entries"));
        EventLogger.Log(string.Format($"[CustomData] Top Alt Table Contains: {topAltitudeTable.Count} primary entries"));
        EventLogger.Log(string.Format($"[CustomData] Waypoint Table Contains: {waypointPronunciationTable.Count} entries"));
        
    }
    

    #region User Editable Procedure/Airline/Noun pronunciations and Top Alt

    //=======================================
    // Entries that are user editable
    //=======================================
    [SerializeField]
    Dictionary<string, List<ProcedureData>> procedurePronunciationTable
        = new Dictionary<string, List<ProcedureData>>();
    /// <summary>
    /// Maps a lower-cased noun to its lower-cased spoken form; its keys also build
    /// _nounRegexPattern.
    /// </summary>
    [SerializeField]
    Dictionary<string, string> nounPronunciationTable = new Dictionary<string, string>();
    [SerializeField]
    Dictionary<string, string> airlinePronunciationTable = new Dictionary<string, string>();
    /// <summary>
    /// Maps an airport ICAO to its per-procedure top altitudes, with keys as written in the file.
    /// </summary>
    [SerializeField]
    Dictionary<string, TopAltitude> topAltitudeTable = new Dictionary<string, TopAltitude>();
    /// <summary>
    /// Maps a lower-cased waypoint id to every row with that id, in file order.
    /// </summary>
    [SerializeField]
    Dictionary<string, List<WaypointData>> waypointPronunciationTable = new Dictionary<string, List<WaypointData>>();

    // Alternation pattern over all noun keys (longest first so longer phrases win
    // at overlapping matches), wrapped with non-word lookarounds so "ilS" doesn't match
    // inside "milSwitch" and "OEM" doesn't match inside larger tokens.
    private string _nounRegexPattern = "";


    #endregion


    /// <summary>
    /// Fills the tables when the asset is loaded at runtime.
    /// </summary>
    void Awake()
    {
        LoadAllUserData();
    }

    /// <summary>
    /// OnValidate runs in the editor when the asset is loaded or edited in the Inspector, so the
    /// files are re-read then as well.
    /// </summary>
    void OnValidate()
    {
        LoadAllUserData();
    }

    #region Structs

    [Serializable]
    private struct WaypointData
    {
        /// <summary>
        /// Never assigned, so it holds the default value. A WaypointData left at its default
        /// compares equal to it, which is how "no candidate chosen" is detected.
        /// </summary>
        public static WaypointData InvalidWaypointData; 
        
        public enum WAYPOINT_TYPE { VOR, NDB, WAYPOINT}
        public WAYPOINT_TYPE WaypointType;
        public string WaypointID;
        /// <summary>
        /// FormerlySerializedAs lets data saved under the name vorSpoken load into this field.
        /// </summary>
        [FormerlySerializedAs("vorSpoken")] public string waypointSpoken;
        public WorldCoordinate worldCoord;

        public WaypointData(WAYPOINT_TYPE waypointType, string waypointID, string waypointSpoken, double lat, double lon)
        {
            WaypointType = waypointType;
            WaypointID = waypointID;
            this.waypointSpoken = waypointSpoken;
            worldCoord = new WorldCoordinate(lat, lon);
        }
    }

    [Serializable]
    private struct ProcedureData
    {
        /// <summary>
        /// Never assigned; like InvalidWaypointData, it is the default value that marks "no
        /// procedure chosen".
        /// </summary>
        public static ProcedureData InvalidProcedureData;
        
        public string ProcedureID;
        public string ProcedureSpoken;
        /// <summary>
        /// Holds the airport ICAO from column 1 of a sid/star row and is compared
        /// case-insensitively during disambiguation.
        /// </summary>
        public string ICAO;

        public ProcedureData(string procedureID, string procedureSpoken, string icao)
        {
            this.ProcedureID = procedureID;
            this.ProcedureSpoken = procedureSpoken;
            this.ICAO = icao;
        }
    };

    /// <summary>
    /// Wraps a reference to a dictionary from procedure text (in file casing) to integer top
    /// altitude.
    /// </summary>
    [Serializable]
    private struct TopAltitude
    {
        public Dictionary<string, int> procedureAltitude;
    }
    
    #endregion
}
