/*
 * Holds one player's anagram state: the letters, words found, a possible-word count and a word
 * list.
 */
using System.Collections.Generic;

namespace Sydatia.Core.Solo;

public sealed class AnagramView : SoloView
{
    public string Letters { get; set; } = "";
    public List<string> Found { get; set; } = new();
    public int Possible { get; set; }
    public List<string> All { get; set; }
}
