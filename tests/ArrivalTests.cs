using System.Linq;
using Xunit;

/// <summary>The flight EGKK-EGJJ started in the air south-west of Guernsey at FL190, COM1 on Jersey Control.</summary>
public class JerseyArrival : ProgramFlight
{
    public JerseyArrival() : base("123456", ("latitude", "49.7"), ("longitude", "-1.6"), ("on_ground", "0"), ("altitude_ft", "19000"),
        ("heading_true", "225"), ("airspeed_kt", "250"), ("com1", "125.200"), ("transponder_state", "4")) { }
}

// J15, J26: the arrival into Jersey flown through the program's inputs (typed calls, clicked readbacks, the aircraft moved in the
// simulator): descent, the approach controller's vectors to the ILS, the tower's landing clearance, vacating and taxi in.
[TestCaseOrderer("InOrder", "Tests")]
public class ArrivalTests : IClassFixture<JerseyArrival>
{
    readonly ProgramFlight flight;

    public ArrivalTests(JerseyArrival flight)
    {
        this.flight = flight;
        flight.Pace = 10;
    }

    // J15: checked in with Jersey Control, the descent and the handoff to the approach controller, who gives the approach.
    [Fact]
    public void J15_Descent_to_the_approach()
    {
        // started on Jersey Control's frequency, the pilot checks in
        flight.Sim(("transponder", flight.Player.FlightPlan.squawkCode));
        flight.Choose("Announce On Frequency");
        flight.Hear("identified");
        flight.Choose("Call Ready for Descent");
        flight.Hear("descend");
        flight.ReadBack();
        flight.Sim(("latitude", "49.35"), ("longitude", "-1.85"), ("altitude_ft", "8000"));
        flight.Hear("contact Jersey Approach 118.555");
        flight.ReadBack();
        flight.TuneAsTold();
        flight.Hear("expect the ILS approach runway 26");
        flight.ReadBack();
        flight.Check(flight.Errors.Count == 0);
    }

    // J26: found well off the arrival's path, the aircraft is vectored for the approach: a turn toward it, on a heading that the
    // vectoring clears of terrain, and the path rebuilt from radar vectors to the final approach.
    [Fact]
    public void J26_Vectors_for_the_approach()
    {
        flight.Sim(("latitude", "49.55"), ("longitude", "-2.6"), ("heading_true", "0"));
        flight.Hear("turn right, heading 120, vectors for the approach");
        var vector = flight.Player.AircraftStateFlags.currentVectorInstruction;
        Assert.Equal((120, PositionUtilities.LeftRight.Right), (vector.VectorHeading, vector.VectorLR));
        Assert.True(VectorInstructions.TerrainValidator.ValidateHeading(flight.Data.PlayerData.PlayerWorldCoord, 120, 8000, 10).isSafe);
        Assert.Equal(new[] { "CF26", "FF26", "RW26" }, flight.Player.WaypointPath.Waypoints.TakeLast(3).Select(w => w.nameId));
        Assert.Contains(flight.Player.WaypointPath.Waypoints, w => w.nameId.StartsWith("Vector_RADAR"));
        flight.ReadBack();
        flight.Sim(("heading_true", "120"));
        flight.Hear("descend");
        flight.ReadBack();
        flight.Check(flight.Errors.Count == 0);
    }

    // J15: on the localiser, cleared for the ILS; the established report hands over to the tower, which clears the landing (the
    // first time round the pilot goes around and the approach controller takes the flight back); off the runway, ground takes over.
    [Fact]
    public void J15_Landing_and_vacating()
    {
        var path = flight.Player.WaypointPath;
        // the first time cleared to land the pilot goes around: the tower sends the flight back to the approach controller, who takes
        // it over once past the runway's threshold and brings it round to the ILS again
        for (int round = 1; ; round++)
        {
            // along the vectors (on the heading given) to the final approach fix at the level given, reading back each instruction,
            // until the ILS is cleared
            for (int i = 0; i < 8 && flight.Log.Count(l => l.StartsWith("ATC") && l.Contains("cleared ILS approach runway 26")) < round; i++)
            {
                var fix = path.CurrentWaypoint.worldPos.worldCoord;
                var vector = flight.Player.AircraftStateFlags.currentVectorInstruction;
                flight.Mark();
                flight.Sim(("latitude", ProgramFlight.Number(fix.latitude)), ("longitude", ProgramFlight.Number(fix.longitude)), ("altitude_ft", "3000"),
                    ("heading_true", ProgramFlight.Number(vector.IsInVectorSegment ? vector.VectorHeading : flight.Player.AircraftData.HeadingTrue)));
                if (flight.Until(() => flight.Atc(""), 30)) flight.ReadBack();
            }
            flight.Sim(("latitude", "49.215"), ("longitude", "-2.07"), ("altitude_ft", "2000"), ("heading_true", "257"), ("airspeed_kt", "160"));
            flight.Choose("Report Established");
            // reported as the handoff begins: the handoff is still said before its readback is asked for
            flight.Check(flight.Until(() => flight.Data.ActionStack.HasResponses) && flight.Atc("contact Jersey Tower 119.455"));
            flight.ReadBack();
            flight.TuneAsTold();
            flight.Choose("Announce on Frequency");
            flight.Hear("cleared to land");
            flight.Choose("Acknowledge Landing Clearance");
            if (round == 2) break;
            flight.Choose("Declare Go Around");
            flight.Hear("missed approach");
            flight.ReadBack();
            flight.Hear("contact Jersey Approach 118.555");
            flight.ReadBack();
            flight.TuneAsTold();
            flight.Check(flight.Until(() => flight.Player.AircraftStateFlags.isAssignedGoAroundPath));   // the missed approach's path, flown from here
            flight.Sim(("latitude", "49.207"), ("longitude", "-2.21"), ("altitude_ft", "2500"));
            flight.Hear("welcome back");
            flight.ReadBack();
        }
        // touchdown and roll-out, then off the runway
        var jersey = flight.Data.AirportData.ReturnAirportByIcao("EGJJ");
        flight.Sim(("latitude", ProgramFlight.Number(jersey.latitude)), ("longitude", ProgramFlight.Number(jersey.longitude)), ("on_ground", "1"), ("airspeed_kt", "40"));
        flight.Hear("exit");
        flight.ReadBack();
        var gate = jersey.gates[0].WorldCoord;
        flight.Sim(("latitude", ProgramFlight.Number(gate.latitude)), ("longitude", ProgramFlight.Number(gate.longitude)), ("airspeed_kt", "10"));
        flight.Hear("121.905");
        flight.ReadBack();
        flight.Check(flight.Errors.Count == 0);
    }

    // J30 (and J15's taxi in): with the options' arrival ground-handling switch on, ground's taxi to the gate has the add-on's
    // parking menu in the simulator walked to that gate (its number among the add-on's parking names), with no follow-me car.
    [Fact]
    public void J30_Taxi_in_to_the_gate_with_ground_handling()
    {
        flight.GroundHandlingOn("gsxArrivalSwitch");
        flight.TuneAsTold();
        flight.Say("Jersey ground, easy 8401, request taxi to stand A1");
        flight.Hear("A1, taxi");
        flight.ReadBack();
        var gsx = flight.Part<GSX>();
        flight.Check(flight.Until(() => gsx.gateSelectionComplete && System.IO.File.ReadLines("gsx-menu").First() == "Select handling operator"));
        GSX.gsxSetMenuOpen(1);   // the add-on's menu opened again in the simulator
        Assert.Equal(new[] { "Change parking?", "Gate 1 (Stand 1)" }, System.IO.File.ReadLines("gsx-menu").Take(2));
        flight.Check(flight.Errors.Count == 0);
    }
}
