using System.Collections.Generic;
using AICommunicationSystem;
using SemanticParsing;
using Xunit;

// J12: a readback is checked against the keywords the controller's script expects.
public class SemanticTests
{
    static ParseEvaluator Expect(string keyword, KeywordParseRule rule, string gradeValue = "")
    {
        var evaluator = new ParseEvaluator();
        evaluator.NewKeyword(keyword, rule, gradeValue);
        return evaluator;
    }

    static List<ParseEvaluator> Failed(List<ParseEvaluator> evaluators, string reply) =>
        new SemanticEvaluator().ReturnFailedEvaluators(evaluators, reply, new List<string>(reply.Split(' ')));

    [Fact]
    public void ReadbackPassesOnlyWithTheClearedValues()
    {
        var runway = Expect("two six left", KeywordParseRule.RunwayExact);
        var frequency = Expect("121.800", KeywordParseRule.RadioExact);
        var route = Expect("H, Y", KeywordParseRule.TaxiExact);
        var all = new List<ParseEvaluator> { Expect("AAL123", KeywordParseRule.CallsignExactNumeric), runway, frequency, route };

        Assert.Empty(Failed(all, "taxi via hotelyankee holding short runway two six left, one two one decimal eight, american one two three"));
        Assert.Equal(new[] { runway, frequency, route },
            Failed(all, "taxi via hotel holding short runway two four left, one two four decimal two two five, american one two three"));
    }

    [Fact]
    public void AltitudeRequestNeedsANumberBesidesTheCallsign()
    {
        // As RequestAltitudeChange builds it: digit-count formats that must not be met by the callsign number.
        var altitude = new ParseEvaluator();
        foreach (string format in new[] { "X", "XX", "XXX", "XXXX", "XXXXX" })
            altitude.NewKeyword(format, KeywordParseRule.NumericFormat, "123");
        var evaluators = new List<ParseEvaluator> { altitude };

        Assert.Single(Failed(evaluators, "American 123"));
        Assert.Single(Failed(evaluators, "american one two three"));
        Assert.Empty(Failed(evaluators, "American 123 request 9000"));
    }

    [Fact]
    public void SpokenDigitsAndGluedTaxiwaysNormalise()
    {
        var matcher = new SemanticMatcher();
        Assert.True(matcher.Match("turn left heading two five zero", "250", TokenType.Heading).IsMatch);
        Assert.True(matcher.Match("heading one zero five", "105", TokenType.Heading).IsMatch);
        Assert.True(matcher.Match("climb one four thousand", "14000", TokenType.Altitude).IsMatch);
        Assert.True(matcher.MatchTaxiRoute("via hotelyankee", new List<string> { "H", "Y" }).IsMatch);
        // A typed readback writes the letters; "A" is taxiway Alfa, not the article.
        Assert.Empty(Failed(new List<ParseEvaluator> { Expect("Alfa, Bravo", KeywordParseRule.TaxiExact) }, "via A, B"));
    }

    [Fact]
    public void ToAndForBeforeANumberStayWords()
    {
        // Heard as digits only between two numbers; before an altitude or a time they are words.
        Assert.Equal("descend to 3000", WordConverter.ConvertErroneousNumberWords("descend to 3000"));
        Assert.Equal("hold for 5 minutes", WordConverter.ConvertErroneousNumberWords("hold for 5 minutes"));
    }

    [Fact]
    public void TypedTextKeepsItsWordsAndJoinsDecimals()
    {
        // A typed call is written as the controller's text is: runways and letters short, "point" a decimal only between digits.
        Wire.Reset();
        var commonData = Wire.Asset<CommonData>();
        Wire.Make<PlayerAircraft>().AircraftData.SetCallsign("EZY8401", commonData);
        TestScene.Frames(1);   // the player aircraft registers itself
        Assert.Equal("Taxi to holding point B, 26L, via A, B",
            StringUtilities.ParseLLMResponse("Taxi to holding point Bravo, runway 26 Left, via Alpha, Bravo", false, Phraseology.ICAO, commonData).text);
        Assert.Equal("Contact ground 121.8", StringUtilities.ParseLLMResponse("Contact ground 121 point 8", false, Phraseology.ICAO, commonData).text);
    }

    [Fact]
    public void AlphabeticCallsignNeedsItsLettersTogether()
    {
        // A reply without the callsign must not pass on letters scattered through its words.
        var callsign = new List<ParseEvaluator> { Expect("G-ABCD", KeywordParseRule.CallsignExactAlphabetic) };
        Assert.Single(Failed(callsign, "cleared for takeoff runway two six, good day"));
        Assert.Empty(Failed(callsign, "cleared for takeoff runway two six, golf alpha bravo charlie delta"));
    }

    [Fact]
    public void FrequencyReadbackNeedsItsDecimals()
    {
        // The whole part of a dotted frequency is not a frequency of its own: "118.7" is no readback of 118.000.
        Assert.Single(Failed(new List<ParseEvaluator> { Expect("118.000", KeywordParseRule.RadioExact) }, "contact tower 118.7"));
    }

    [Fact]
    public void HeardWordsHoldingNumberWordsStayWords()
    {
        // J10: a heard call is normalised before matching; "done" and "weight" are not "d1" and "w8".
        var table = UnityEngine.ScriptableObject.CreateInstance<SpeechConversionTable>();
        Assert.Equal("pushback done ready for departure with weight 62 tonnes",
            StringUtilities.ParseSpeechTranscription("pushback done, ready for departure with weight six two tonnes", table).Trim());
    }
}
