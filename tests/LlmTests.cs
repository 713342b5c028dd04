using System.Collections.Generic;
using RalroFen;
using Xunit;

// J22: the LLM controller picks the closest command for a call the keywords miss, and answers other calls itself, with retrieved
// examples and the tools it offers the model.
public class LlmTests
{
    static void Say(RadioRig rig, string text) =>
        rig.Data.SpeechTranscription.PostTranscription(text, StringUtilities.ReturnWordsInStringAsList(text), false);

    static string Match(string command, double confidence, double question) =>
        LocalServices.Chat(new { inputCommand = "", closestMatch = command, confidence, isAQuestionConfidence = question });

    [Fact]
    public void CallsAreMatchedOrAnsweredByTheModel()
    {
        var rig = new RadioRig();
        using var services = new LocalServices();
        Wire.Set(rig.Data.LLMRagDataAsset, "ragScenarios", new List<LLMRagDataAsset.LLMRagScenario>
            { new LLMRagDataAsset.LLMRagScenario { pilotPrompt = "What is the weather at my destination", atcPrompt = "Check the ATIS." } });
        RalroFen.RalroFen.main.Initialize();
        rig.Value("IsRalroFenEnabled", true);
        bool Answered(string text) => TestScene.RunUntil(() => rig.Atc(text), 100000);

        Say(rig, "check my radio");  // no keyword of the radio check: the model matches it
        Assert.True(TestScene.RunUntil(() => rig.RadioChecked, 100000), string.Join("\n", rig.Log));
        TestScene.Frames(300);
        Say(rig, "What is the weather at my destination?");  // a retrieved example
        Assert.True(Answered("Check the ATIS."), string.Join("\n", rig.Log));
        TestScene.Frames(300);
        Say(rig, "What is the weather and QNH?");  // the weather tool, with no flight plan downloaded
        Assert.True(Answered("Weather data is currently unavailble"), string.Join("\n", rig.Log));
    }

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
