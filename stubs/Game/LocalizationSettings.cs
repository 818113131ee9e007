// Stand-in for the game's LocalizationSettings (not the game): the CSV files the words are read from.
using System.Collections.Generic;
using UnityEngine;

public class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}
