/*
 * Converts raw aircraft records into runtime objects and answers callsign questions about them.
 * DataFeederAircraftJson.ExtractDataFeedActiveAircraft copies the flat fields and reads the
 * untyped identity JObject key by key into a DataFeederIdentity. It reuses the position object
 * and, when a plan exists, hands off to DataFeederPlanningJson.ExtractPlanningFromJson, which
 * calls DataFeederAssignedPlanJson.ExtractToAssignedPlan to turn each route JObject into a
 * DataFeederRouteElement. The getters on DataFeederAircraft then pick parts of the callsign
 * depending on whether atcairline is filled.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Raw form of an aircraft record: identity stays an untyped JObject and plan stays in its raw
/// form, and both are converted only when ExtractDataFeedActiveAircraft runs.
/// </summary>
public class DataFeederAircraftJson
{
    public string id;
    public string departureicao; //replacing old "fromICAO"
    public string arrivalicao; //replacing old "toICAO"
    public string livery;
    public string wtc;
    public Boolean isstatic;
    public Boolean isonground;
    public JObject identity;
    public DataFeederPosition position;
    public DataFeederPlanningJson plan;

    /// <summary>
    /// Builds a new DataFeederAircraft from this record. identity must be non-null because every
    /// key lookup indexes it directly; plan may be null.
    /// </summary>
    public DataFeederAircraft ExtractDataFeedActiveAircraft()
    {
        var daa = new DataFeederAircraft();
        daa.id = this.id;
        daa.departureicao = this.departureicao;
        daa.arrivalicao = this.arrivalicao;
        daa.isStatic = this.isstatic;
        daa.livery = this.livery;
        daa.isOnGround = this.isonground;

        DataFeederIdentity aircraftIdentity = new DataFeederIdentity();
        // A missing key becomes string.Empty rather than null, which the getters on
        // DataFeederAircraft rely on when comparing atcairline against an empty string. The JSON
        // key operator fills idoperator and type fills idType.
        aircraftIdentity.callsign = this.identity["callsign"]?.ToString() ?? string.Empty;
        aircraftIdentity.flightnumber = this.identity["flightnumber"]?.ToString() ?? string.Empty;
        aircraftIdentity.idoperator = this.identity["operator"]?.ToString() ?? string.Empty;
        aircraftIdentity.realop = this.identity["realop"]?.ToString() ?? string.Empty;
        aircraftIdentity.idType = this.identity["type"]?.ToString() ?? string.Empty;
        aircraftIdentity.registration = this.identity["registration"]?.ToString() ?? string.Empty;
        aircraftIdentity.atcairline = this.identity["atcairline"]?.ToString() ?? string.Empty;
        daa.identity = aircraftIdentity;

        // DataFeederPosition is a class, so both objects share this same instance and later
        // changes to it show through both.
        daa.position = this.position;

        // Without a plan, the result keeps the DataFeederPlanning from its field initializer,
        // whose assignedplan is null.
        if (this.plan != null)
        {
            daa.plan = this.plan.ExtractPlanningFromJson();
        }

        return daa;
    }
}

public class DataFeederAircraft
{
    public string id;
    public string departureicao; //replacing old "fromICAO"
    public string arrivalicao; //replacing old "toICAO"
    public string livery;
    public Boolean isStatic;
    public Boolean isOnGround;
    /// <summary>
    /// These initializers mean a newly constructed aircraft never has a null identity, position or
    /// plan, although the identity strings start out null.
    /// </summary>
    public DataFeederIdentity identity = new DataFeederIdentity();
    public DataFeederPosition position = new DataFeederPosition();
    public DataFeederPlanning plan = new DataFeederPlanning();

    /// <summary>
    /// Returns the aircraft ICAO.
    ///
    /// If the user is on vatsim -> uses realop, or the first three letters of the callsign when there is no realop
    /// Otherwise returns the callsign
    ///
    /// </summary>
    /// <returns></returns>
    public string GetAircraftICAO()
    {
        // Example: with atcairline set, realop empty and callsign "BAW123", this returns "BAW".
        // With atcairline empty, the whole callsign is returned. The Substring call needs a
        // callsign of at least three characters.
        if (identity.atcairline != "") return identity.realop != "" ? identity.realop : identity.callsign.Substring(0, 3);
        else return identity.callsign;
    }

    /// <summary>
    /// Returns the aircraft flightnumber.
    ///
    /// Only useful / feasible for VATSIM users.
    ///
    /// </summary>
    /// <returns></returns>
    public string GetAircraftFlightNumber()
    {
        // An empty atcairline means there is no three-letter prefix to strip, so an empty string
        // is returned.
        if (identity.atcairline == "") return "";

        var callsign = identity.callsign;
        // Drops the first three characters, so callsign "BAW123" gives "123".
        return callsign.Substring(3, callsign.Length - 3);
    }

    /// <summary>
    /// Returns the ATC Callsign.
    /// 
    /// If you're using vatsim its the atcairline, otherwise the airlines.json ICAO
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetAircraftATCCallsign()
    {
        if (identity.atcairline == "") return identity.callsign;
        else return identity.atcairline;
    }
}

public class DataFeederIdentity
{
    public string callsign;
    public string flightnumber;
    public string idoperator;
    public string realop;
    public string idType;
    public string registration;
    public string atcairline; //This field is the callsign in atc format gathered from vatsim
}

public class DataFeederPosition
{
    public Vector3 worldPosition;
    public float latitude;
    public float longitude;
    public bool latlonchanged;
    public int altitude;
    public int verticalspeed;
    public int track;
    public int groundspeed;
}

public class DataFeederPlanning
{
    public int altitude;
    public bool altitudeestimate;
    public DataFeederAssignedPlan assignedplan;
}

public class DataFeederPlanningJson
{
    public int altitude;
    public bool altitudeestimate;
    public DataFeederAssignedPlanJson assignedplan;

    public DataFeederPlanning ExtractPlanningFromJson()
    {
        var dpl = new DataFeederPlanning();
        dpl.altitude = this.altitude;
        dpl.altitudeestimate = this.altitudeestimate;

        // assignedplan stays null when the raw plan has none.
        if (this.assignedplan != null)
        {
            dpl.assignedplan = this.assignedplan.ExtractToAssignedPlan();
        }
        
        return dpl;
    }
}

public class DataFeederAssignedPlan
{
    public string fromICAO;
    public string toICAO;
    public bool departureSet;
    public bool arrivalSet;
    public bool approachSet;
    public int maxAltitude;
    public float distance;
    public string flightnumber;
    public int waypoints;
    public System.Collections.Generic.List<DataFeederRouteElement> route;
}

public class DataFeederAssignedPlanJson
{
    public string fromICAO;
    public string toICAO;
    public bool departureSet;
    public bool arrivalSet;
    public bool approachSet;
    public int maxAltitude;
    public float distance;
    public string flightnumber;
    public int waypoints;
    public System.Collections.Generic.List<JObject> route;

    public DataFeederAssignedPlan ExtractToAssignedPlan()
    {
        var ap = new DataFeederAssignedPlan();

        ap.fromICAO = this.fromICAO;
        ap.toICAO = this.toICAO;
        ap.departureSet = this.departureSet;
        ap.arrivalSet = this.arrivalSet;
        ap.approachSet = this.approachSet;
        ap.maxAltitude = this.maxAltitude;
        ap.distance = this.distance;
        ap.flightnumber = this.flightnumber;
        ap.waypoints = this.waypoints;
        
        // route is always a non-null list, and it is empty when the raw route is missing, so
        // callers can iterate without a null check.
        ap.route = new System.Collections.Generic.List<DataFeederRouteElement>();
        if(this.route != null)
        {
            foreach (JObject element in this.route)
            {
                // Absent keys fall back to empty strings and zeros, and the JSON type key fills
                // routeElementType.
                var re = new DataFeederRouteElement
                {
                    ident = element["ident"]?.ToString() ?? string.Empty,
                    routeElementType = element["type"]?.ToString() ?? string.Empty,
                    lat = element["lat"]?.Value<float>() ?? 0.0f,
                    lon = element["lon"]?.Value<float>() ?? 0.0f,
                    alt = element["alt"]?.Value<int>() ?? 0,
                   altset = element["altset"]?.Value<int>() ?? 0,
                    name = element["name"]?.ToString() ?? string.Empty
                };
                ap.route.Add(re);
            }
        }
        
        

        return ap;
    }
}

public class DataFeederRouteElement
{
    public string ident;
    public string routeElementType;
    public float lat;
    public float lon;
    public int alt;
    public int altset;
    public string name;
}
