using System.Collections.Generic;
using Xunit;

// J14: a pilot's change request is matched to the closest offered option.
public class FuzzyMatcherTests
{
    [Fact]
    public void ClosestOptionSharesMostWords()
    {
        var options = new List<string> { "ILS runway two seven", "RNAV runway two five" };
        Assert.Equal("RNAV runway two five", FuzzyMatcher.FindClosestMatch("request rnav, runway two five", options));
        Assert.Null(FuzzyMatcher.FindClosestMatch("hello", options));
    }

    [Fact]
    public void DirectToFixIsMatchedBySound()
    {
        Assert.Equal("KARLY", new PhoneticMatcher(new List<string> { "KARLY", "CARNO" }).FindBestMatch("carlee"));
    }
}
