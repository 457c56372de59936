/*
 * Normalises chat text so that sender and phrase matching ignores case, punctuation and spacing.
 * After compatibility normalisation, letters, digits and non-spacing marks are kept in lowercase,
 * and every other run of characters becomes one space. Identity comparison, phrase containment and
 * message fingerprints all build on NormaliseWords. BufferedDealerLine holds one observed chat
 * line with fixed values.
 */
using System.Globalization;
using System.Text;

namespace BlackjackSolver.Engine;

public static class RecognitionText
{
    /// <summary>
    /// Example: "  Hit-Me!! " gives "hit me". Non-spacing marks are appended without a space, so a
    /// combining accent stays with its letter.
    /// </summary>
    public static string NormaliseWords(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var source = value.Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(source.Length);
        var pendingSpace = false;
        foreach (var c in source)
        {
            var category = char.GetUnicodeCategory(c);
            if (char.IsLetterOrDigit(c) || category == UnicodeCategory.NonSpacingMark)
            {
                if (pendingSpace && builder.Length > 0) builder.Append(' ');
                builder.Append(char.ToLowerInvariant(c));
                pendingSpace = false;
            }
            else
            {
                pendingSpace = true;
            }
        }

        return builder.ToString().Trim();
    }

    public static string NormaliseIdentity(string? value) => NormaliseWords(value);

    public static bool IdentityEquals(string? left, string? right)
    {
        var normalisedLeft = NormaliseIdentity(left);
        var normalisedRight = NormaliseIdentity(right);
        // Two empty values are not equal, so blank names never match each other.
        return normalisedLeft.Length > 0 && string.Equals(normalisedLeft, normalisedRight, StringComparison.Ordinal);
    }

    /// <summary>
    /// Also accepts two-token names with the same first token, where one second token extends the
    /// other by an uppercase-led run of letters. For example, "Alpha Beta" matches "Alpha
    /// BetaGamma".
    /// </summary>
    public static bool PlayerIdentityEquals(string? expected, string? observed)
    {
        if (IdentityEquals(expected, observed)) return true;
        return HasJoinedWorldSuffix(expected, observed) || HasJoinedWorldSuffix(observed, expected);
    }

    private static bool HasJoinedWorldSuffix(string? expected, string? observed)
    {
        expected = TrimIdentityDecoration(expected);
        observed = TrimIdentityDecoration(observed);
        var expectedTokens = expected.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var observedTokens = observed.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (expectedTokens.Length != 2 || observedTokens.Length != 2 ||
            !string.Equals(expectedTokens[0], observedTokens[0], StringComparison.OrdinalIgnoreCase))
            return false;

        var shortWorld = expectedTokens[1].Trim();
        var longWorld = observedTokens[1].Trim();
        // The extension must be at least three characters, and the shorter token at least two.
        if (shortWorld.Length < 2 || longWorld.Length <= shortWorld.Length + 2 ||
            !longWorld.StartsWith(shortWorld, StringComparison.OrdinalIgnoreCase)) return false;
        var extra = longWorld[shortWorld.Length..];
        if (!char.IsUpper(extra[0])) return false;
        foreach (var character in extra)
            if (!char.IsLetter(character)) return false;
        return true;
    }

    private static string TrimIdentityDecoration(string? value)
    {
        var start = 0;
        value ??= string.Empty;
        var end = value.Length;
        while (start < end && !char.IsLetterOrDigit(value[start])) start++;
        while (end > start && !char.IsLetterOrDigit(value[end - 1])) end--;
        return value[start..end].Trim();
    }

    public static bool ContainsPhrase(string? text, string? phrase)
    {
        var haystack = NormaliseWords(text);
        var needle = NormaliseWords(phrase);
        if (haystack.Length == 0 || needle.Length == 0) return false;
        // Space padding makes matches whole-word: "hit" is found in "please hit now" but not in
        // "white".
        return (" " + haystack + " ").Contains(" " + needle + " ", StringComparison.Ordinal);
    }

    public static string MessageFingerprint(string? sender, string? text, int kind)
        => $"{kind}|{NormaliseIdentity(sender)}|{NormaliseWords(text)}";
}

public sealed class BufferedDealerLine
{
    public BufferedDealerLine(string sender, IReadOnlyList<string> senderIdentities, string text,
        int chatKind, DealerMessageKind kind, DateTime observedAt)
    {
        Sender = sender;
        // Copies the identities into a new list, so later changes to the caller's list do not
        // reach this line.
        SenderIdentities = new List<string>(senderIdentities);
        Text = text;
        ChatKind = chatKind;
        Kind = kind;
        ObservedAt = observedAt;
    }

    public string Sender { get; }

    public IReadOnlyList<string> SenderIdentities { get; }
    public string Text { get; }
    public int ChatKind { get; }
    public DealerMessageKind Kind { get; }
    public DateTime ObservedAt { get; }
}
