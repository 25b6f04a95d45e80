using System;

/// <summary>
/// Makes short random names for bots from consonant and vowel pairs, so they read like nicknames,
/// e.g. "Kalo" or "Mirena".
/// </summary>
public class NameGenerator
{
    private const string Consonants = "bdfghklmnprstvz";
    private const string Vowels = "aeiou";

    private static Random random = new Random();

    /// <summary>
    /// Two or three syllables, first letter upper case.
    /// </summary>
    public static string generateName()
    {
        int syllables = random.Next(2, 4);
        char[] name = new char[syllables * 2];
        for (int i = 0; i < syllables; i++)
        {
            name[i * 2] = Consonants[random.Next(Consonants.Length)];
            name[i * 2 + 1] = Vowels[random.Next(Vowels.Length)];
        }
        name[0] = char.ToUpperInvariant(name[0]);
        return new string(name);
    }
}
