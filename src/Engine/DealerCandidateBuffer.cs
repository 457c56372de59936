/*
 * Holds recently classified dealer chat lines so that a later caller can claim the ones sent under
 * a matching identity. Add ignores lines of unknown kind, lines with no sender identities and
 * lines with blank text. Before adding, it drops lines older than two minutes, and it keeps only
 * the newest 192. TakeFor prunes the same way, returns the lines whose identity list shares any
 * entry with the given list, and then empties the whole buffer, including lines that did not
 * match. Times come from the caller's now, so the class never reads a clock.
 */
using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

public sealed class DealerCandidateBuffer
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(2);
    private const int MaxLines = 192;
    private readonly List<BufferedDealerLine> lines = [];

    public int Count => lines.Count;

    public void Add(
        string sender,
        IReadOnlyList<string> senderIdentities,
        string text,
        int chatKind,
        DealerMessageKind kind,
        DateTime now)
    {
        if (kind == DealerMessageKind.Unknown ||
            senderIdentities.Count == 0 ||
            string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Prune(now);
        lines.Add(new BufferedDealerLine(sender, senderIdentities, text, chatKind, kind, now));
        if (lines.Count > MaxLines)
        {
            // Lines are appended in arrival order, so removing from the front discards the oldest
            // first; for example, 195 lines lose their first 3.
            lines.RemoveRange(0, lines.Count - MaxLines);
        }
    }

    public List<BufferedDealerLine> TakeFor(IReadOnlyList<string> senderIdentities, DateTime now)
    {
        Prune(now);
        var matching = new List<BufferedDealerLine>();
        foreach (var bufferedLine in lines)
        {
            if (SharesIdentity(bufferedLine.SenderIdentities, senderIdentities))
            {
                matching.Add(bufferedLine);
            }
        }

        // Non-matching lines are discarded too, so a second TakeFor straight after returns an
        // empty list.
        lines.Clear();
        return matching;
    }

    public void Reset()
    {
        lines.Clear();
    }

    private static bool SharesIdentity(
        IReadOnlyList<string> left,
        IReadOnlyList<string> right)
    {
        foreach (var value in left)
        {
            foreach (var other in right)
            {
                if (RecognitionText.IdentityEquals(value, other))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void Prune(DateTime now)
    {
        // Walking backwards keeps RemoveAt from shifting entries that have not been checked yet.
        for (var index = lines.Count - 1; index >= 0; index--)
        {
            // The test is strictly greater than, so a line exactly two minutes old survives.
            if (now - lines[index].ObservedAt > MaxAge)
            {
                lines.RemoveAt(index);
            }
        }
    }
}
