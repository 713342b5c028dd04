/*
 * Holds two logging helpers: one runs StringUtilities.WordsToNumbers on the inspector string, the
 * other checks how List.Remove treats duplicate entries.
 */
using System.Collections.Generic;
using UnityEngine;

public class DebugNumberConverter : MonoBehaviour
{
    [SerializeField] private string testField;

    private void ConvertWordsToNumbers()
    {
        Debug.Log(StringUtilities.WordsToNumbers(testField));
    }

    private void GetNumberGroups()
    {
        var testStrings = new List<string>()
        {
            "dog",
            "cat",
            "cat",
            "horse"
        };

        if (testStrings.Contains("cat"))
        {
            testStrings.Remove("cat");
        }
        
        // Logs 3, because Remove takes out only the first of the two "cat" entries.
        Debug.Log(testStrings.Count);
    }
}
