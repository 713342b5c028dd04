using System.Linq;
using Xunit;

// J12-J14, J25, J16: an IFR flight from the gate at EGKK to Jersey, flown through the program's own inputs: calls typed on the ATC
// screen's keyboard or spoken into the microphone, readbacks clicked in the action menu, the radios and the aircraft moved in the
// simulator. Each test goes on from where the one before left the flight.
[TestCaseOrderer("InOrder", "Tests")]
public class IfrTests : IClassFixture<ProgramFlight>
{
    readonly ProgramFlight flight;

    public IfrTests(ProgramFlight flight)
    {
        this.flight = flight;
        flight.Pace = 10;
    }

    // J12: asked for his callsign first, the pilot gets the clearance; his spoken readback is checked and what it missed is said
    // again; the readback the menu offers is taken.
    [Fact]
    public void J12_The_clearance_readback_is_checked()
    {
        flight.Say("Gatwick delivery, request IFR clearance to Jersey");
        flight.Hear("say callsign");
        flight.Choose("Say Callsign");
        flight.Hear("MID1X departure, runway 26L, climb via SID to 6000 feet, squawk");
        flight.Speak("cleared to jersey, easy eight four zero one");
        flight.Hear("Negative, climb via SID to 6000 feet and squawk " + flight.Player.FlightPlan.squawkCode);
        flight.Choose("Readback IFR Clearance");
        flight.Hear("readback correct. Contact ground 121.8");
        flight.Choose("Acknowledge Instruction");
        flight.Check(flight.Errors.Count == 0);
    }

    // J30 (and J13's push and start): with the options' ground-handling switches on, ground's pushback approval has the add-on's
    // services menu in the simulator walked to the pushback request.
    [Fact]
    public void J30_Push_and_start_with_ground_handling()
    {
        flight.GroundHandlingOn("gsxDepartureSwitch", "gsxArrivalSwitch");
        var options = flight.Part<UI.OptionsWindowManager>();
        Assert.True(((Michsky.MUIP.SwitchManager)Wire.Get(options, "gsxDepartureSwitch")).isOn && ((Michsky.MUIP.SwitchManager)Wire.Get(options, "gsxArrivalSwitch")).isOn);
        flight.TuneFromRadioList("121.800");
        Assert.Equal("Gatwick Ground", flight.Player.TunedControllerAI.CommDetails.commNameTitle);
        flight.Say("Gatwick ground, easy 8401, request pushback and start");
        flight.Hear("approved");
        flight.Check(flight.Until(() => GSX.gsxGetPushbackStatus() == 1 && (bool)Wire.Get(flight.Part<GSX>(), "pushbackSelectionComplete")));
        Assert.Equal("Select handling operator", System.IO.File.ReadLines("gsx-menu").First());
        flight.Choose("Acknowledge Instruction");
        flight.Check(flight.Errors.Count == 0);
    }

    // J13: the taxi clearance to the runway's holding point.
    [Fact]
    public void J13_Taxi_clearance()
    {
        flight.Say("easy 8401, request taxi");
        flight.Hear("taxi to holding point B, runway 26L, via A, B");
        flight.Choose("Readback Taxi Instruction");
        flight.Check(flight.Errors.Count == 0);
    }

    // J25: the taxi map shows the field's taxiways and stands; the taxi arrows, toggled by their key, stand in the simulator along
    // the cleared route and go as the aircraft passes them; at the holding point ground hands over to the tower.
    [Fact]
    public void J25_Taxi_map_and_arrows_along_the_route()
    {
        var map = flight.Part<UI.TaxiMap.TaxiMapPanel>();
        flight.Click("taxiMapButton");
        flight.Frames(5);
        string[] labels = map.gameObject.GetComponentsInChildren<UI.TaxiMap.TaxiMapIcao>().Select(l => l.TextValue).ToArray();
        Assert.Contains("A", labels);
        Assert.Contains("B", labels);
        Assert.Contains("EGKK", labels);
        flight.Click("taxiMapButton");

        var arrows = (System.Collections.IList)Wire.Get(flight.Part<PlayerTaxiArrowController>(), "arrows");
        flight.Key("<Joystick>/button4");
        flight.Check(flight.Until(() => arrows.Count > 5 && arrows.Cast<object>().All(a => (int)Wire.Get(a, "simId") > 0)));
        int placed = arrows.Count;
        var holdingPoint = flight.Player.AircraftStateFlags.finalTaxiPoint.WorldCoord;
        flight.Sim(("latitude", ProgramFlight.Number(holdingPoint.latitude)), ("longitude", ProgramFlight.Number(holdingPoint.longitude)), ("engine_1_on", "1"), ("engine_2_on", "1"));
        flight.Check(flight.Until(() => arrows.Count < placed / 2));
        flight.Hear("contact Gatwick Tower 124.225");
        flight.Choose("Acknowledge Handoff");
        flight.Check(flight.Errors.Count == 0);
    }

    // J14: take-off, the departure controller identifies and climbs the aircraft, hands it to London Control, which clears it
    // direct to a fix, checks a requested level against the direction of flight and hands it on to Jersey Control.
    [Fact]
    public void J14_Departure_and_en_route()
    {
        flight.TuneAsTold();
        flight.Say("Gatwick tower, easy 8401, ready for departure");
        flight.Hear("runway 26L, cleared for takeoff");
        flight.Choose("Acknowledge Takeoff Clearance");
        // the climb-out west of the field, squawking as cleared
        flight.Sim(("latitude", "51.14"), ("longitude", "-0.30"), ("on_ground", "0"), ("altitude_ft", "2500"), ("heading_true", "258"),
            ("airspeed_kt", "180"), ("transponder", flight.Player.FlightPlan.squawkCode), ("transponder_state", "4"));
        flight.Hear("contact Gatwick Director");
        // with auto-tune switched on at the ATC screen, the handoff's readback tunes the radio
        flight.Click("autoTuneToggle");
        flight.Choose("Acknowledge Handoff");
        flight.Check(flight.Until(() => flight.Data.PlayerData.comm1Value == "126.825"));
        flight.Click("autoTuneToggle");
        flight.Say("Gatwick director, easy 8401, with you passing 2500");
        flight.Hear("identified, climb FL100");
        flight.Choose("Acknowledge Instruction");
        flight.Sim(("altitude_ft", "5000"));
        flight.Hear("contact London Control");
        flight.Choose("Acknowledge Handoff");
        flight.TuneAsTold();
        flight.Say("London control, easy 8401, passing 5000");
        flight.Hear("continue climb to FL100");
        flight.Choose("Acknowledge Instruction");
        flight.Say("easy 8401, request direct SAM");
        flight.Hear("confirm direct to SAM");
        flight.Choose("Affirm");
        flight.Hear("cleared direct to SAM");
        flight.Choose("Acknowledge Instruction");
        flight.Sim(("altitude_ft", "7000"));
        flight.Say("easy 8401, request new altitude flight level 230");
        flight.Hear("pick an even altitude");
        flight.Choose("FL240");
        flight.Hear("new cruise altitude FL240");
        Assert.Equal("24000", flight.Player.FlightPlan.planCruiseLevelFeet);
        // the path rebuilt at 7000 ft for the new cruise level is not rebuilt again frame after frame
        int rebuilds = 0;
        UnityEngine.Application.LogCallback count = (text, _, _) => rebuilds += text.Contains("Rebuilding Player Spline") ? 1 : 0;
        UnityEngine.Application.logMessageReceived += count;
        flight.Frames(50);
        UnityEngine.Application.logMessageReceived -= count;
        Assert.InRange(rebuilds, 0, 2);
        // south into Jersey's sector London hands over to Jersey Control (a centre as London), which answers a typed check-in at once
        flight.Sim(("latitude", "49.9"), ("longitude", "-1.7"));
        flight.Hear("contact Jersey Control");
        flight.Choose("Acknowledge Handoff");
        flight.TuneAsTold();
        flight.Say("Jersey control, easy 8401, with you passing 7000 climbing flight level 240");
        flight.Hear("identified");
        flight.Choose("Acknowledge Instruction");
        flight.Check(flight.Errors.Count == 0);
    }

    // J16: general radio en route: a radio check, a pilot report of turbulence, and a mayday.
    [Fact]
    public void J16_Radio_check_report_and_mayday()
    {
        flight.Say("Jersey control, easy 8401, radio check");
        flight.Check(flight.Until(() => flight.Atc("5 by 5") || flight.Atc("loud and clear") || flight.Atc("readability 5")));
        flight.Say("easy 8401, report light turbulence");
        flight.Hear("thanks for the PIREP");
        flight.Say("mayday mayday mayday, easy 8401, engine failure");
        flight.Hear("EASY 8401, emergency calls");
        flight.Check(flight.Errors.Count == 0);
    }
}

/// <summary>J13 at a field without a delivery frequency: an IFR flight from the gate at Jersey (plan 700005, to Gatwick).</summary>
public class JerseyDepartureTests : IClassFixture<JerseyDepartureTests.FromJersey>
{
    public class FromJersey : ProgramFlight
    {
        public FromJersey() : base("700005", ("latitude", "49.209654"), ("longitude", "-2.193858"), ("heading_true", "353"), ("com1", "121.905")) { Pace = 10; }
    }

    readonly ProgramFlight flight;

    public JerseyDepartureTests(FromJersey flight) => this.flight = flight;

    // J13: ground covers delivery (its proxy tasks): its menu offers the clearance, which it gives with the pushback kept on its frequency.
    [Fact]
    public void J13_Ground_gives_the_clearance_where_there_is_no_delivery()
    {
        flight.Check(flight.Until(() => flight.Actions.Contains("Request IFR Clearance")));
        flight.Say("Jersey ground, easy 8402, request IFR clearance to Gatwick");
        flight.Hear("ORTAC1E departure");
        flight.Check(flight.Errors.Count == 0);
    }
}

// J16: the pilot reports are built for an aircraft whose plan's airports are not loaded, so that no airport is closest.
public class PirepTests
{
    [Fact]
    public void Pireps_are_built_with_no_closest_airport()
    {
        Wire.Reset();
        var data = Wire.Asset<CommonData>();
        var player = Wire.Make<PlayerAircraft>();
        (player.FlightPlan.planDepartureIcao, player.FlightPlan.planDestinationIcao) = ("EGKK", "EGJJ");
        Assert.Null(player.ReturnClosestAirport());
        Assert.Contains("experiencing turbulence", new AICommunicationSystem.TurbulencePirepAction(player, data).transmission.ReturnRandomPhrase().text);
        Assert.NotEmpty(new AICommunicationSystem.IcingPirepAction(player, data).transmission.ReturnRandomPhrase().text);
    }
}
