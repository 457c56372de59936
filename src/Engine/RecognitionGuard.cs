/*
 * Filters repeated chat messages and limits accepted bets and results for each player within a
 * round. IsDuplicateMessage keys each message by RecognitionText.MessageFingerprint and reports a
 * repeat seen within four seconds of the stored time. Bets and per-hand results are keyed by
 * normalised name and world. Summary results are keyed by name alone, and they exclude detailed
 * results for that name on any world, and the reverse. StartRound clears only the per-round sets,
 * while Reset also forgets message history, so callers start each round with StartRound.
 */
using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

public sealed class RecognitionGuard
{
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(4);
    private readonly Dictionary<string, DateTime> recentMessages = new(StringComparer.Ordinal);
    private readonly HashSet<string> roundBets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<int>> roundResults = new(StringComparer.Ordinal);
    private readonly HashSet<string> summaryResults = new(StringComparer.Ordinal);

    public bool IsDuplicateMessage(string sender, string text, int kind, DateTime now)
    {
        var key = RecognitionText.MessageFingerprint(sender, text, kind);
        // A duplicate does not refresh the stored time, so the window runs from the last accepted
        // copy: repeats at 0, 3 and 6 seconds give accepted, duplicate, accepted.
        if (recentMessages.TryGetValue(key, out var previous) && now - previous <= DuplicateWindow)
        {
            return true;
        }

        recentMessages[key] = now;
        // Expired fingerprints are removed only once the map grows past 256 entries, so stale
        // entries can sit in it until then.
        if (recentMessages.Count > 256)
        {
            Prune(now);
        }

        return false;
    }

    public bool TryAcceptBet(string name, string world)
    {
        var key = PlayerKey(name, world);
        // A blank name gives an empty key and is refused; HashSet.Add returns false for a second
        // bet from the same name and world.
        return key.Length > 0 && roundBets.Add(key);
    }

    public bool TryAcceptResult(string name, string world, int? handIndex, bool isSummary)
    {
        var key = PlayerKey(name, world);
        var nameKey = NameKey(name);
        if (key.Length == 0)
        {
            return false;
        }

        if (isSummary)
        {
            // A summary is refused if this name already has a summary or a detailed result under
            // any world.
            if (summaryResults.Contains(nameKey) || HasDetailedResult(nameKey))
            {
                return false;
            }

            summaryResults.Add(nameKey);
            return true;
        }

        if (summaryResults.Contains(nameKey))
        {
            return false;
        }

        if (!roundResults.TryGetValue(key, out var hands))
        {
            hands = [];
            roundResults[key] = hands;
        }

        // A null hand index is stored as hand 0, so a null result and a hand 0 result for the same
        // player count as the same hand.
        return hands.Add(handIndex ?? 0);
    }

    public void StartRound()
    {
        roundBets.Clear();
        roundResults.Clear();
        summaryResults.Clear();
    }

    public void Reset()
    {
        recentMessages.Clear();
        StartRound();
    }

    private static string PlayerKey(string name, string world)
    {
        var displayName = RecognitionText.NormaliseIdentity(name);
        var displayWorld = RecognitionText.NormaliseIdentity(world);
        // The world may normalise to empty, giving a key such as "name@", which still counts as
        // valid.
        return displayName.Length == 0 ? string.Empty : displayName + "@" + displayWorld;
    }

    private static string NameKey(string name)
    {
        return RecognitionText.NormaliseIdentity(name);
    }

    private bool HasDetailedResult(string playerName)
    {
        // Including "@" in the prefix stops a name from matching a longer name that begins with
        // it.
        var prefix = playerName + "@";
        foreach (var key in roundResults.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private void Prune(DateTime now)
    {
        var expired = new List<string>();
        foreach (var pair in recentMessages)
        {
            if (now - pair.Value > DuplicateWindow)
            {
                expired.Add(pair.Key);
            }
        }

        foreach (var key in expired)
        {
            recentMessages.Remove(key);
        }
    }
}
