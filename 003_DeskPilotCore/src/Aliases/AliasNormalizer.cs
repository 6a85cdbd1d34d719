/*
 * Turns user-typed aliases into a canonical form so that spelling variants compare equal.
 * Normalize trims the text, strips leading and trailing punctuation and symbols, collapses
 * whitespace runs, drops accents and lowercases. AreEquivalent compares two aliases ordinally
 * after normalizing both.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DeskPilot.Core.Aliases;

public static partial class AliasNormalizer
{
    public static string Normalize(string alias)
    {
        // Null, empty and all-whitespace input all map to the empty string, so any two such
        // aliases are equivalent.
        if (string.IsNullOrWhiteSpace(alias))
        {
            return string.Empty;
        }

        var normalized = alias.Trim();
        // Trimming again is needed because removing outer punctuation can expose spaces, e.g. "!
        // Office" becomes " Office".
        normalized = OuterPunctuationRegex().Replace(normalized, string.Empty).Trim();
        normalized = CollapseWhitespaceRegex().Replace(normalized, " ");
        normalized = RemoveDiacritics(normalized);

        return normalized.ToLowerInvariant();
    }

    public static bool AreEquivalent(string left, string right) =>
        string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal);

    private static string RemoveDiacritics(string text)
    {
        // FormD splits "é" into "e" plus a combining accent, which is a NonSpacingMark and gets
        // dropped; FormC then recomposes what remains.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Matches only runs at the very start or end, so inner punctuation such as the hyphen in
    /// "front-desk" is kept.
    /// </summary>
    [GeneratedRegex(@"^[\p{P}\p{S}]+|[\p{P}\p{S}]+$", RegexOptions.CultureInvariant)]
    private static partial Regex OuterPunctuationRegex();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex CollapseWhitespaceRegex();
}
