/*
 * Answers ACARS METAR and ATIS lookups that arrive over HTTP. Each handler takes the airport code
 * from the end of the request path and finds that airport in the shared airport data. It returns
 * the report text as UTF-8 bytes. A status code is set on the response only for the failure cases:
 * no code, unknown airport, or no report.
 */
using System.Linq;
using System.Net;
using System.Text;

namespace CPDLCSystem
{
    public static class ACARSSystem
    {
        internal static byte[] HandleMETARRequest(HttpListenerRequest req, HttpListenerResponse resp, CommonData commonData)
        {
            // The path is lower-cased first so the lower-case prefix is removed whatever case the
            // client sent, then upper-cased to match icaoId exactly; "/ACARS/METAR/egll" becomes
            // "EGLL".
            string airportLookup = req.Url.AbsolutePath.ToLower().Replace("/acars/metar/", "").ToUpper();
            if (string.IsNullOrEmpty(airportLookup))
            {
                resp.StatusCode = 400;
                EventLogger.Log("[CPDLC] ACARS: METAR lookup received but no airport supplied", true);
                return Encoding.UTF8.GetBytes("no_airport_supplied");
            }

            byte[] data;
            // The match is an exact, case-sensitive string comparison, and only the first matching
            // airport is used if the list holds duplicates.
            Airport anAirport = commonData.AirportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == airportLookup);
            if (anAirport == null)
            {
                resp.StatusCode = 404;
                EventLogger.Log("[CPDLC] ACARS: METAR lookup received for airport " + airportLookup + ", however airport either does not exist or is not in this flight plan", true);
                return Encoding.UTF8.GetBytes("no_airport_found");
            }

            // A known airport with a null or empty METAR gets 204 and a marker body rather than
            // 404, so the two cases stay distinct for the caller.
            if (string.IsNullOrEmpty(anAirport.metar))
            {
                data = Encoding.UTF8.GetBytes("no_metar_available");
                resp.StatusCode = 204;
                EventLogger.Log("[ACARS] METAR lookup received for airport " + airportLookup + ", however no metar for this airport found", true);
            }
            else
            {
                data = Encoding.UTF8.GetBytes(anAirport.metar);
            }
            return data;
        }

        internal static byte[] HandleATISRequest(HttpListenerRequest req, HttpListenerResponse resp, CommonData commonData)
        {
            // Same path parsing as the METAR handler, with the ATIS prefix.
            string airportLookup = req.Url.AbsolutePath.ToLower().Replace("/acars/atis/", "").ToUpper();
            if (string.IsNullOrEmpty(airportLookup))
            {
                resp.StatusCode = 400;
                EventLogger.Log("[CPDLC] ACARS: ATIS lookup received but no airport supplied", true);
                return Encoding.UTF8.GetBytes("no_airport_supplied");
            }

            byte[] data;
            Airport anAirport = commonData.AirportData.Airports.FirstOrDefault(anAirport => anAirport.icaoId == airportLookup);
            if (anAirport == null)
            {
                resp.StatusCode = 404;
                EventLogger.Log("[CPDLC] ACARS: ATIS lookup received for airport " + airportLookup + ", however airport either does not exist or is not in this flight plan", true);
                return Encoding.UTF8.GetBytes("no_airport_found");
            }

            // The ATIS check reads atis.text, so the nested atis object is dereferenced here.
            if (string.IsNullOrEmpty(anAirport.atis.text))
            {
                data = Encoding.UTF8.GetBytes("no_atis_available");
                resp.StatusCode = 204;
                EventLogger.Log("ACARS: ATIS lookup received for airport " + airportLookup + ", however no atis for this airport found", true);
            }
            else
            {
                data = Encoding.UTF8.GetBytes(anAirport.atis.text);
            }
            return data;
        }
    }
}
