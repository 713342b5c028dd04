using System.Collections.Generic;
using RalroFen;
using Xunit;

// J22: the LLM controller on the flight at the gate: a call the keywords miss is matched to the closest command by the model (the
// LLM relay of the services stand-in), and a question is answered by the model with the tools it is offered.
[Collection(AtTheGate.Name)]
public class LlmTests
{
    readonly ProgramFlight flight;
    public LlmTests(ProgramFlight flight)
    {
        this.flight = flight;
        flight.Pace = 10;
    }

    [Fact]
    public void J22_The_model_matches_calls_and_answers_questions()
    {
        flight.Sim(("com1", "121.800"));
        flight.Say("check my radio");
        flight.Check(flight.Until(() => flight.Atc("readability 5") || flight.Atc("loud and clear") || flight.Atc("5 by 5")));
        flight.Say("What is the weather at my destination?");
        flight.Hear("weather info");
    }
}

// The model's match decides what is requested: confident matches are taken, doubtful ones confirmed, questions answered.
public class LlmRules
{
    static void Say(RadioRig rig, string text) =>
        rig.Data.SpeechTranscription.PostTranscription(text, StringUtilities.ReturnWordsInStringAsList(text), false);

    static string Match(string command, double confidence, double question) =>
        LocalServices.Chat(new { inputCommand = "", closestMatch = command, confidence, isAQuestionConfidence = question });

    [Theory]
    [InlineData("Radio Check", 0.9, 0.1, "Radio Check")]
    [InlineData("Radio Check", 0.6, 0.1, "Confirm Radio Check")]
    [InlineData("Radio Check", 0.9, 0.9, "Pilot Request")]
    [InlineData("Acknowledgement/thank you/cheers/appreciation/signoff", 0.9, 0.1, "")]
    [InlineData(null, 0, 0, "Did Not Copy")]
    public void ModelMatchDecidesWhatIsRequested(string command, double confidence, double question, string requested)
    {
        var rig = new RadioRig();
        using var service = new LocalServices((name, body) => name == "commandMatch" && command != null ? Match(command, confidence, question) : null);
        rig.Value("IsRalroFenEnabled", true);
        var submitted = rig.Asset<StringValue>("requestSubmitted");
        Say(rig, "how do you read");
        Assert.True(TestScene.RunUntil(() => submitted.Value != "Processing Response", 100000));
        Assert.Equal(requested, submitted.Value);
    }
}
