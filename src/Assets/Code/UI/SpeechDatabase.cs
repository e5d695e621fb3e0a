/*
 * Builds a lookup from category to lines out of the serialized speech banks in Awake, and returns
 * a random line for a category.
 */
using System.Collections.Generic;
using Assets.Code.Utility;
using UnityEngine;

public class SpeechDatabase : MonoBehaviour
{
    [SerializeField] private SpeechBank[] speechBanks;

    private Dictionary<string, string[]> speechData = new Dictionary<string, string[]>();

    private void Awake()
    {
        if (speechBanks != null)
        {
            foreach (var sb in speechBanks)
            {
                // Dictionary.Add throws if two banks share a category.
                speechData.Add(sb.Category, sb.speech);
            }
        }
    }

    public string GetSpeech(string category)
    {
        // The indexer throws for a category that has no bank.
        var stringArray = speechData[category];
        var randomInt = HelperMethods.Random.Next(stringArray.Length);
        return stringArray[randomInt];
    }
}
