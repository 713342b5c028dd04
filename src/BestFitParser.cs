using System.Collections.Generic;
using System.Linq;

public class BestFitResult : System.IComparable<BestFitResult>
{
	public int Score;
	public string ParserName = string.Empty;
	public BestFitResult(string name, int score)
	{
		Score = score;
		ParserName = name;
	}

	/*Comparison interface to sort based on Score*/
	public int CompareTo(BestFitResult other)
	{
		// Ascending order, so List.Sort puts the lowest score first.
		return Score.CompareTo(other.Score);
	}
}

public class ParserKeywords
{
	public string ParserName = string.Empty;

	//List of required keywords that the parser must have to count as at least a match (but not complete).
	public List<string> RequiredKeywords = new();

	//List of optional keywords that the parser can have. If any are added, this will add to the current match score.
	public List<string> OptionalKeywords = new();

	//List of options of required keywords, that the parser can have and count as at least a match (but not complete).
	public List<List<string>> RequiredKeywordAlternates = new();

	//List of options of optional keywords. If any are added, this still valid for the parser, and will add to the current match score.
	public List<List<string>> OptionalKeywordAlternates = new();

	public ParserKeywords(string name)
	{
		ParserName = name;
	}

	/// <summary>
	/// Public function to add a keyword to the parser
	/// </summary>
	/// <param name="keyword">The keyword to add</param>
	/// <param name="isRequired">Is required for match</param>
	public void AddKeyword(string keyword, bool isRequired = false)
	{
		if (isRequired == true)
		{
			RequiredKeywords.Add(keyword);
		}
		else
		{
			OptionalKeywords.Add(keyword);
		}
	}

	/// <summary>
	/// Public function to add a list of alternative keywords to the parser.
	/// </summary>
	/// <param name="keywordAlternates"> The alternates keywords to add. </param>
	/// <param name="isRequired"> Is required for match </param>
	public void AddKeywordAlternates(List<string> keywordAlternates, bool isRequired = false)
	{
		if (isRequired == true)
		{
			RequiredKeywordAlternates.Add(keywordAlternates);
		}
		else
		{
			OptionalKeywordAlternates.Add(keywordAlternates);
		}
	}
}

public class BestFitParser
{
	/// <summary>
	/// Dictionary of the parsers (By name), contain its keywords. This are the main parsers
	/// </summary>
	Dictionary<string, ParserKeywords> Keywords = new();

	/// <summary>
	/// Public function to add a list of keywords to the parser.
	/// </summary>
	/// <param name="parserName"> Name of the parser to add the keywords to. </param>
	/// <param name="keywords"> List of the keywords to add. </param>
	/// <param name="isRequired"> Is required for match </param>
	public void AddKeywordAlternatives(string parserName, List<string> keywords, bool isRequired = false)
	{
		ParserKeywords parser = FindOrCreateParser(parserName);
		parser.AddKeywordAlternates(keywords, isRequired);
	}

	/// <summary>
	/// Public function to add a keyword to the parser.
	/// </summary>
	/// <param name="parserName"> Name of the parser to add the keyword to. </param>
	/// <param name="keyword"> The keyword to add. </param>
	/// <param name="isRequired"> Is required for match </param>
	public void AddKeyword(string parserName, string keyword, bool isRequired = false)
	{
		ParserKeywords parser = FindOrCreateParser(parserName);
		parser.AddKeyword(keyword, isRequired);
	}

	/// <summary>
	/// Function to score a set of keywords and keyword alternates against a piece of text
	/// </summary>
	/// <param name="text">The text to check</param>
	private int ScoreForText(List<string> keywordCollection, List<List<string>> keywordAlternates, string text, int startingScore, bool isRequired)
	{
		int score = startingScore;
		// Run the simple SpeechParser on the keyword case
		if (keywordCollection.Count > 0)
		{
			SpeechParser.Initialize(keywordCollection);
			SpeechParser.ComparisonParse(text);
			if (SpeechParser.NotMatchedStrings.Count == 0)
			{
				score += SpeechParser.MatchedStrings.Count * 10;
			}
			else if (isRequired == true)
			{
				return 0;
			}
		}

		// Run the simple SpeechParser on the alternates case
		foreach (List<string> altKeywordCollection in keywordAlternates)
		{
			SpeechParser.Initialize(altKeywordCollection);
			SpeechParser.ComparisonParse(text);
			if (SpeechParser.MatchedStrings.Count > 0)
			{
				score += SpeechParser.MatchedStrings.Count * 10;
			}
			else if (isRequired == true)
			{
				return 0;
			}
		}

		// Return the score.
		return score;
	}

	/// <summary>
	/// Runs through all possible options for best parser.
	/// </summary>
	/// <param name="text">Message text to check</param>
	private void FindAndScoreAllForText(string text)
	{
		// The shared list is rebuilt each call, so a list returned earlier changes on the next
		// call.
		possibles.Clear();
		foreach (var item in Keywords)
		{
			string parserName = item.Key;
			ParserKeywords parserKeywords = item.Value;
			int localScore = 0;

			// Check all required keywords first. No point doing all the rest if they don't match
			localScore = ScoreForText(parserKeywords.RequiredKeywords, parserKeywords.RequiredKeywordAlternates, text, localScore, true);
			// A parser with no required keywords scores 0 and is never a candidate, even if
			// optional keywords match.
			if (localScore > 0)
			{
				localScore = ScoreForText(parserKeywords.OptionalKeywords, parserKeywords.OptionalKeywordAlternates, text, localScore, false);

				// Add to the possibles list
				possibles.Add(new BestFitResult(parserName, localScore));
			}
		}
	}

	/// <summary>
	/// Returns the parser run that was the highest match (combination of all scores).
	/// It is cleared each run
	/// </summary>
	/// <param name="text">Message text to check</param>
	public BestFitResult GetBestFitForText(string text)
	{
		// Result is sorted ascending. The descending re-sort below picks the highest score, and
		// ties keep their ascending order.
		List<BestFitResult> possibles = GetAllPossibleForText(text);

		// Check for any matches
		if (possibles.Count > 0)
		{
			// Order the list of matches by Score
			// We pick the best one for the end result, which should be our better match
			possibles = possibles.OrderByDescending(o => o.Score).ToList();

			// Return the very first (Best match)
			return possibles[0];
		}
		else
		{
			return null;
		}
	}

	// Found possible matches.
	private List<BestFitResult> possibles = new();

	/// <summary>
	/// Returns the list of parsers run that were possible matches for the string
	/// It is cleared each run
	/// </summary>
	/// <param name="text">Message text to check</param>
	public List<BestFitResult> GetAllPossibleForText(string text)
	{
		FindAndScoreAllForText(text);

		// Sort the list based on the Comparison interface i.e by score
		possibles.Sort();

		return possibles;
	}

	/// <summary>
	/// Helper function to find or create a parser if it doesn't already exist
	/// </summary>
	/// <param name="parserName">The parser to find or create</param>
	/// <returns> The parser</returns>
	private ParserKeywords FindOrCreateParser(string parserName)
	{
		if (Keywords.ContainsKey(parserName))
		{
			return Keywords[parserName];
		}

		ParserKeywords newKeywords = new ParserKeywords(parserName);
		Keywords[parserName] = newKeywords;
		return newKeywords;
	}
}
