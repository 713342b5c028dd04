/*
 * Keeps Inspector-edited letter/code pairs in AlphabetData and rebuilds the Alphabet dictionary
 * from them on Awake and on every OnValidate. The dictionary is cleared first, so edits leave no
 * stale entries.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Phonetic Alphabet Asset")]
public class PhoneticAlphabet : ScriptableObject
{
    [field: SerializeField]
    public List<AlphabetPairs> AlphabetData { get; private set; } = new List<AlphabetPairs>();
    public Dictionary<string, string> Alphabet { get; private set; } = new Dictionary<string, string>();

    [System.Serializable]
    public struct AlphabetPairs
    {
        public string letter;
        public string code;
    }

    void Awake()
    {
        BuildDictionary();
    }
    
    void OnValidate()
    {
        BuildDictionary();
    }

    void BuildDictionary()
    {
        Alphabet.Clear();
        foreach (AlphabetPairs pair in AlphabetData)
        {
            // Add throws on a repeated or null letter, which stops the rebuild partway through.
            Alphabet.Add(pair.letter, pair.code);
        }
    }
}
