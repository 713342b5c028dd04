using System;
using System.Collections.Generic;
using System.Data;
using UnityEngine;

/// <summary>
/// Reads airspace (frequency center) regions out of the world database and groups the
/// point rows of each region into an <see cref="AirspaceRegion"/>.
/// </summary>
public static class AirspaceRegionExtractor
{
    private const string tableName = "centers";
    private const string nameColumn = "airspace_name";
    private const string callSignColumn = "callsign";
    private const string latitudeColumn = "latitude";
    private const string longitudeColumn = "longitude";
    private const string frequencyColumn = "frequency";
    private const string cpdlcLogonCodeColunm = "cpdlc_logon_code";

    /// <summary>
    /// Extracts every region, ordered by name, closing each one as soon as its point rows
    /// (grouped by region name) run out.
    /// </summary>
    public static List<AirspaceRegion> GetAllRegions()
    {
        string query =
            @"SELECT airspace_name, latitude, longitude, frequency, callsign, cpdlc_logon_code
                        FROM centers
                        ORDER BY airspace_name, rowid";

        // All of the regions are built inside the query callback. The connection closes when the
        // list is returned.
        using (DatabaseConnection conn = new DatabaseConnection())
        {
            string groupName = "";
            string groupCallSign = "";
            float groupFrequency = 0;
            string groupCpdlcLogonCode = "";
            List<WorldCoordinate> groupCoords = new List<WorldCoordinate>();
            List<AirspaceRegion> regions = new List<AirspaceRegion>();

            conn.ExecuteQuery(query, (IDataRecord record) =>
            {
                // A NULL name reads as null. It differs from the "" start value, so it opens a new
                // group, but that group is dropped when it closes because its name is empty.
                string newGroupName = record[0] as string;

                // Keep accumulating coordinates until the region name changes
                if (groupName != newGroupName)
                {
                    // Nothing is emitted for the very first row, because groupName still holds the
                    // starting "".
                    if (!string.IsNullOrEmpty(groupName))
                    {
                        // The same groupCoords list is passed and then cleared, so this relies on
                        // AirspaceRegion copying the coordinates it is given.
                        regions.Add(new AirspaceRegion(groupName, groupCallSign, groupFrequency, groupCoords, groupCpdlcLogonCode));
                    }
                    groupCoords.Clear();
                    groupName = newGroupName;
                }

                groupCoords.Add(new WorldCoordinate()
                {
                    latitude = Convert.ToDouble(record[1]),
                    longitude = Convert.ToDouble(record[2])
                });

                // Callsign, frequency and logon code are overwritten on each row, so a region
                // keeps the values of its last row.
                groupCallSign = record[4] as string;
                groupFrequency = Convert.ToSingle(record[3]);
                groupCpdlcLogonCode = record[5] as string;
            });

            // Don't forget to add the last region, as nothing will have changed after reading
            if (!string.IsNullOrEmpty(groupName) && groupCoords.Count > 0)
            {
                regions.Add(new AirspaceRegion(groupName, groupCallSign, groupFrequency, groupCoords, groupCpdlcLogonCode));
            }

            return regions;
        }
    }
}
