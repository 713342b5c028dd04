/*
 * Stores operator-to-airline code mappings loaded from a JSON file, and answers which airline ICAO
 * goes with a given operator ICAO and airline IATA pair. LoadOperatorDB replaces the whole list
 * from the file. GetAirlineIcaoFromOperator scans that list in order with exact, case-sensitive
 * string comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "TorriLio/Airline Operators Asset")]
public class AirlineOperators : ScriptableObject
{
    // Holds operator{iata}=airline{icao} as sometimes, callsign based off of iata code
    // which holds the problem that they aren't the same code.
    [System.Serializable]
    public struct OperatorAirline
    {
        public string operatorIcao;
        public string airlineIata;
        public string airlineIcao;
    }

    [field: SerializeField] public List<OperatorAirline> OperatorData { get; private set; } = new List<OperatorAirline>();

    private void LoadOperatorDB()
    {
        // Cleared first so that a reload does not append to earlier rows. Rows are copied as-is,
        // with no case normalization or duplicate check.
        OperatorData.Clear();
        List<OperatorAirlineJson> jsonData = JsonConvert.DeserializeObject<List<OperatorAirlineJson>>(File.ReadAllText(Constants.rawOperatorsPath));
        foreach (OperatorAirlineJson opAirline in jsonData)
        {
            OperatorAirline addOp;
            addOp = default;
            addOp.operatorIcao = opAirline.operator_icao;
            addOp.airlineIata = opAirline.airline_iata;
            addOp.airlineIcao = opAirline.airline_icao;
            OperatorData.Add(addOp);
        }
    }

    private void ClearOperatorCodes()
    {
        OperatorData.Clear();
    }

    public string GetAirlineIcaoFromOperator(string operatorIcao, string airlineIata)
    {
       // Find returns the first matching row. When none matches, it returns a default struct, so
       // the result is null rather than an exception.
       return OperatorData.Find(x => x.operatorIcao == operatorIcao && x.airlineIata == airlineIata).airlineIcao;
    }

}

[Serializable]
public class OperatorAirlineJson
{
    public string operator_icao { get; set; }
    public string airline_iata { get; set; }
    public string airline_icao { get; set; }
}
