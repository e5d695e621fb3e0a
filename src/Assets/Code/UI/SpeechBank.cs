/*
 * Serializable pair of a category name and its speech lines.
 */
using System;
using UnityEngine;

[Serializable]
public class SpeechBank
{
    [SerializeField] private string category;
    public string[] speech;

    public string Category
    {
        get { return category; }
    }
}
