/*
 * Turns pasted text or sniffed chat into an ordered list of replay lines, each with a time,
 * sender, text and optionally an expected message kind. Parse first reads header rows for the
 * player and dealer names. It then tries three formats in order: tab-separated machine rows, the
 * chat section of a human export, and finally loose raw lines. It stops at the first one that
 * yields any lines. The dealer name found this way becomes the default sender whenever a row names
 * none. EncodeMachineLine writes the machine row that TryReadMachineLine reads back, and
 * FromSniffer builds the same kind of document directly from sniffed entries without text parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BlackjackSolver.Engine;

/// <summary>
/// ChatKind stays -1 for rows read from human exports or raw text, which carry no channel; Number
/// counts accepted lines, while SourceLine is the 1-based input row.
/// </summary>
public sealed class RoundReplayLine
{
    public int Number { get; init; }
    public int SourceLine { get; init; }
    public DateTime Time { get; init; }
    public int ChatKind { get; init; } = -1;
    public string Sender { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Null for raw lines, which carry no classification.
    /// </summary>
    public DealerMessageKind? ExpectedKind { get; init; }
}

public sealed class RoundReplayDocument
{
    public List<RoundReplayLine> Lines { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Set only for machine rows or sniffer input, where the kind and channel come from recorded
    /// data.
    /// </summary>
    public bool UsesMachineData { get; set; }
    public string DealerName { get; set; } = string.Empty;
    public string PlayerName { get; set; } = string.Empty;
}

public static class RoundReplayInputParser
{
    /// <summary>
    /// The tab is part of the prefix, matching the "BJREPLAY1" field that EncodeMachineLine joins
    /// with a tab.
    /// </summary>
    public const string MachinePrefix = "BJREPLAY1\t";

    public static RoundReplayDocument Parse(string input, string fallbackDealer = "")
    {
        var document = new RoundReplayDocument
        {
            DealerName = CleanHeaderValue(fallbackDealer)
        };
        if (string.IsNullOrWhiteSpace(input))
        {
            return document;
        }

        // CRLF is replaced before lone CR, so "a\r\nb" splits into two rows rather than three with
        // an empty one between.
        var rows = input.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        // Headers are read from every row before any format is chosen, so a header can appear
        // anywhere in the input.
        ReadHeader(rows, document);

        for (var index = 0; index < rows.Length; index++)
        {
            // Rows without the prefix are ignored in this pass; prefixed rows that fail to parse
            // only add a warning.
            if (rows[index].StartsWith(MachinePrefix, StringComparison.Ordinal) &&
                TryReadMachineLine(rows[index], document.Lines.Count + 1, index + 1, out var replay))
            {
                document.Lines.Add(replay);
            }
            else if (rows[index].StartsWith(MachinePrefix, StringComparison.Ordinal))
            {
                document.Warnings.Add($"Machine replay row {index + 1} is malformed and was skipped.");
            }
        }

        // One good machine row is enough to skip the other formats, even if the input also holds
        // human rows.
        if (document.Lines.Count > 0)
        {
            document.UsesMachineData = true;
            return document;
        }

        if (TryReadHumanExport(rows, document))
        {
            return document;
        }

        // Reached only when the export reader found no rows, so raw reading runs over every row,
        // including headers and export framing.
        ReadRawLines(rows, document);
        return document;
    }

    public static RoundReplayDocument FromSniffer(
        IReadOnlyList<SniffEntry> entries,
        string dealerName,
        string playerName)
    {
        var document = new RoundReplayDocument
        {
            DealerName = CleanHeaderValue(dealerName),
            PlayerName = CleanHeaderValue(playerName),
            UsesMachineData = true
        };

        // Every entry is kept, so Number and SourceLine are both the position in the list plus
        // one.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            document.Lines.Add(new RoundReplayLine
            {
                Number = index + 1,
                SourceLine = index + 1,
                Time = entry.Time,
                ChatKind = entry.ChatKind,
                ExpectedKind = entry.Kind,
                Sender = entry.Sender,
                Text = entry.Text
            });
        }

        return document;
    }

    public static string EncodeMachineLine(SniffEntry entry)
    {
        // Sender and text are Base64-encoded so that tabs or line breaks inside them cannot split
        // the row; ticks are written with the invariant culture, and the kind is written as its
        // enum name, which is parsed back case-insensitively.
        return string.Join(
            '\t',
            "BJREPLAY1",
            entry.Time.Ticks.ToString(CultureInfo.InvariantCulture),
            entry.ChatKind.ToString(CultureInfo.InvariantCulture),
            entry.Kind.ToString(),
            Encode(entry.Sender),
            Encode(entry.Text));
    }

    private static void ReadHeader(
        IReadOnlyList<string> lines,
        RoundReplayDocument document)
    {
        foreach (var row in lines)
        {
            // Each label is padded to 15 characters, and the value starts right after it; later
            // matching rows overwrite earlier ones.
            if (row.StartsWith("character      ", StringComparison.OrdinalIgnoreCase))
            {
                var value = CleanHeaderValue(row["character      ".Length..]);
                if (!value.Equals("not logged in", StringComparison.OrdinalIgnoreCase))
                {
                    document.PlayerName = value;
                }
            }
            else if (row.StartsWith("dealer filter  ", StringComparison.OrdinalIgnoreCase))
            {
                var value = CleanHeaderValue(row["dealer filter  ".Length..]);
                // A dealer value starting with "(" leaves the current dealer name unchanged.
                if (!value.StartsWith("(", StringComparison.Ordinal))
                {
                    document.DealerName = value;
                }
            }
            else if (row.StartsWith("dealer seen as ", StringComparison.OrdinalIgnoreCase))
            {
                var value = CleanHeaderValue(row["dealer seen as ".Length..]);
                if (!value.StartsWith("(", StringComparison.Ordinal))
                {
                    document.DealerName = value;
                }
            }
        }
    }

    private static bool TryReadMachineLine(
        string line,
        int number,
        int sourceLine,
        out RoundReplayLine replay)
    {
        // The out parameter must be assigned on every path, so an empty line is set before any
        // check can fail.
        replay = new RoundReplayLine();
        var fields = line.Split('\t');
        // The tick range is checked before new DateTime, which would otherwise throw for values
        // outside DateTime's range; an empty sender is allowed, but blank text is not.
        if (fields.Length != 6 ||
            !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) ||
            ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks ||
            !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var chatKind) ||
            !Enum.TryParse<DealerMessageKind>(fields[3], true, out var kind) ||
            !TryDecode(fields[4], out var sender) ||
            !TryDecode(fields[5], out var text) ||
            string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        replay = new RoundReplayLine
        {
            Number = number,
            SourceLine = sourceLine,
            Time = new DateTime(ticks),
            ChatKind = chatKind,
            ExpectedKind = kind,
            Sender = sender,
            Text = text
        };
        return true;
    }

    private static bool TryReadHumanExport(
        IReadOnlyList<string> lines,
        RoundReplayDocument document)
    {
        var inChat = false;
        var foundReadableRow = false;
        // Exports keep only the time of day, so rows are dated from today onward.
        var day = DateTime.Today;
        var previousTime = DateTime.MinValue;

        for (var index = 0; index < lines.Count; index++)
        {
            var row = lines[index];
            if (row.StartsWith("-- chat,", StringComparison.OrdinalIgnoreCase))
            {
                inChat = true;
                continue;
            }

            if (!inChat)
            {
                continue;
            }

            // Inside the chat section, the next row starting with "-- " ends it, and any rows
            // after it are ignored.
            if (row.StartsWith("-- ", StringComparison.Ordinal))
            {
                break;
            }

            if (!TryReadHumanExportLine(
                    row,
                    document.DealerName,
                    day,
                    document.Lines.Count + 1,
                    index + 1,
                    out var replay))
            {
                continue;
            }

            // Human exports only retain the time of day. Roll the date if a row
            // backs up past the previous row.
            if (previousTime != DateTime.MinValue && replay.Time < previousTime)
            {
                // For example, 23:59:58 followed by 00:00:03 moves the day forward one, and the
                // second row is placed at 00:00:03 on the next day; later rows are then built on
                // that day too.
                day = day.AddDays(1);
                replay = CopyAt(replay, day.Add(replay.Time.TimeOfDay));
            }

            document.Lines.Add(replay);
            previousTime = replay.Time;
            foundReadableRow = true;
        }

        // The warning is added only when a chat section exists but gives no rows; the false result
        // then lets Parse fall back to raw lines.
        if (inChat && !foundReadableRow)
        {
            document.Warnings.Add("The export contains no readable chat rows.");
        }

        return foundReadableRow;
    }

    private static bool TryReadHumanExportLine(
        string line,
        string fallbackDealer,
        DateTime day,
        int number,
        int sourceLine,
        out RoundReplayLine replay)
    {
        replay = new RoundReplayLine();
        // hh:mm:ss in columns 0–7, two spaces in 8–9, then the kind name as the word starting at
        // column 10: padded to 20 columns, or longer when the name is, and the content after it.
        var kindEnd = line.Length < 31 ? -1 : line.IndexOf(' ', 10);
        if (kindEnd < 0 ||
            line[8] != ' ' ||
            line[9] != ' ' ||
            !TimeSpan.TryParseExact(
                line[..8],
                @"hh\:mm\:ss",
                CultureInfo.InvariantCulture,
                out var time) ||
            !Enum.TryParse<DealerMessageKind>(line[10..kindEnd], true, out var kind))
        {
            return false;
        }

        // TrimStart removes the padding that follows a short kind name.
        var content = line[kindEnd..].TrimStart();
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        SplitSender(content, fallbackDealer, out var sender, out var text);
        replay = new RoundReplayLine
        {
            Number = number,
            SourceLine = sourceLine,
            Time = day.Add(time),
            ExpectedKind = kind,
            Sender = sender,
            Text = text
        };
        return true;
    }

    private static void ReadRawLines(
        IReadOnlyList<string> lines,
        RoundReplayDocument document)
    {
        // Raw lines carry no time, so they get today plus 0, 1, 2... seconds, which keeps them in
        // order with distinct times.
        var manufacturedSecond = 0;
        for (var index = 0; index < lines.Count; index++)
        {
            var text = lines[index].Trim();
            // Blank rows, "#" rows and "->" rows are not treated as chat.
            if (text.Length == 0 ||
                text.StartsWith("#", StringComparison.Ordinal) ||
                text.StartsWith("->", StringComparison.Ordinal))
            {
                continue;
            }

            text = StripBracketTime(text);
            var sender = document.DealerName;
            var tab = text.IndexOf('\t');
            // A tab splits sender from text only when something comes before and after it;
            // otherwise the colon rule in SplitSender applies.
            if (tab > 0 && tab < text.Length - 1)
            {
                sender = text[..tab].Trim();
                text = text[(tab + 1)..].Trim();
            }
            else
            {
                SplitSender(text, document.DealerName, out sender, out text);
            }

            if (text.Length == 0)
            {
                continue;
            }

            document.Lines.Add(new RoundReplayLine
            {
                Number = document.Lines.Count + 1,
                SourceLine = index + 1,
                Time = DateTime.Today.AddSeconds(manufacturedSecond++),
                Sender = sender,
                Text = text
            });
        }
    }

    private static void SplitSender(
        string content,
        string fallbackDealer,
        out string sender,
        out string text)
    {
        // By default, the whole content is the text and the fallback dealer is the sender.
        sender = fallbackDealer;
        text = content;

        var separator = content.IndexOf(": ", StringComparison.Ordinal);
        // The colon must come after at least 2 characters and no later than index 80; "A: hi" has
        // it at index 1 and is left whole.
        if (separator < 2 || separator > 80)
        {
            return;
        }

        var candidate = content[..separator].Trim();
        // When a dealer is known, only a prefix equal to that dealer splits the line; otherwise
        // the prefix must pass LooksLikeSender.
        var knownDealer = !string.IsNullOrWhiteSpace(fallbackDealer) &&
                          RecognitionText.IdentityEquals(candidate, fallbackDealer);
        if (!knownDealer &&
            !string.IsNullOrWhiteSpace(fallbackDealer))
        {
            // Once the dealer is known, do not invent a fake sender from game
            // prose that happens to contain a colon.
            return;
        }

        if (!knownDealer && !LooksLikeSender(candidate))
        {
            return;
        }

        sender = candidate;
        text = content[(separator + 2)..].Trim();
    }

    private static bool LooksLikeSender(string candidate)
    {
        if (candidate.Length is < 2 or > 80)
        {
            return false;
        }

        foreach (var character in candidate)
        {
            // Any digit rejects the prefix, so text such as "Round 3: ..." is not taken as a
            // sender.
            if (char.IsDigit(character))
            {
                return false;
            }
        }

        // Prefixes whose normalised words contain these game phrases are treated as game text, not
        // as a sender.
        var words = RecognitionText.NormaliseWords(candidate);
        return !words.Contains("your hand", StringComparison.Ordinal) &&
               !words.Contains("dealer hand", StringComparison.Ordinal) &&
               !words.Contains("bank balance", StringComparison.Ordinal);
    }

    private static string StripBracketTime(string content)
    {
        // Strips a leading "[hh:mm:ss]" stamp: "[12:30:05] hi" becomes "hi", and a length of 11 or
        // more guarantees text after the bracket.
        if (content.Length >= 11 &&
            content[0] == '[' &&
            content[9] == ']' &&
            TimeSpan.TryParseExact(
                content[1..9],
                @"hh\:mm\:ss",
                CultureInfo.InvariantCulture,
                out _))
        {
            return content[10..].TrimStart();
        }

        return content;
    }

    private static RoundReplayLine CopyAt(RoundReplayLine source, DateTime time)
    {
        // The properties are init-only, so changing the time requires building a new copy.
        return new RoundReplayLine
        {
            Number = source.Number,
            SourceLine = source.SourceLine,
            Time = time,
            ChatKind = source.ChatKind,
            Sender = source.Sender,
            Text = source.Text,
            ExpectedKind = source.ExpectedKind
        };
    }

    private static string CleanHeaderValue(string value)
    {
        // Trims the value and then strips a byte order mark that remains at its start, which can
        // be left on a pasted first row.
        return value.Trim().TrimStart('\uFEFF');
    }

    private static string Encode(string value)
    {
        // A null value is encoded as an empty string, and Base64 output has no tabs or line
        // breaks.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
    }

    private static bool TryDecode(string value, out string decoded)
    {
        try
        {
            // Invalid Base64 raises FormatException, which turns into a false result so that the
            // row is skipped with a warning.
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            return true;
        }
        catch (FormatException)
        {
            decoded = string.Empty;
            return false;
        }
    }
}
