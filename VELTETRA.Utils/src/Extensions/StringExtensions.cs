namespace VELTETRA.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Removes the line breaks that a command's output ends with.
    /// </summary>
    public static string CleanupNextLine(this string s)
    {
        return s.TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Returns the index of the space-separated word that holds the character at <paramref name="charIndex"/>.
    /// </summary>
    public static int AtWord(this string message, int charIndex)
    {
        // Counts the spaces before charIndex. For "git commit -m" with charIndex 8, the prefix
        // "git comm" has one space, so this returns word 1. Runs of spaces count once per space.
        return message[..charIndex].Count(c => c == ' ');
    }

    public static string AsCommaSeparatedString(this IEnumerable<string> values)
    {
        return string.Join(", ", values);
    }
}
