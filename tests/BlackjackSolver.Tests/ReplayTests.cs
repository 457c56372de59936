/*
 * Checks that the replay parser reads three kinds of pasted text: tab-separated machine rows
 * written by EncodeMachineLine, the readable chat section of a ChatLogExport, and raw chat lines
 * with optional time stamps. The parsed document is then handed to RoundReplayRunner.Run. Its
 * result reports the steps, settled rounds, mismatches against each line's expected kind, and
 * notes when it refuses to run.
 */
using BlackjackSolver.Engine;

namespace BlackjackSolver.Tests;

/// <summary>The replay's input formats, and its refusal to run without a dealer.</summary>
public class ReplayTests
{
    [Fact]
    public void MachineRows_CarryTimeKindSenderAndText_AndWinOverOtherRows()
    {
        // The text holds both a colon and a tab, so the encoding has to carry it through unchanged
        // for the comparison below.
        var entry = new SniffEntry
        {
            Time = new DateTime(2026, 12, 1, 20, 15, 0), ChatKind = 14, Sender = "Lyra Moonfall",
            Text = "Aeris Vale: 50k\twith a tab", Kind = DealerMessageKind.BetEntry,
        };
        // Three rows joined by CRLF: a plain chat line, an encoded row, and a row with the machine
        // prefix but too few fields. Once a machine row is present the plain line yields no replay
        // line, and the broken row only adds a warning numbered by its 1-based input position,
        // here 3.
        var input = string.Join("\r\n", "Lyra Moonfall: New round!", RoundReplayInputParser.EncodeMachineLine(entry), "BJREPLAY1\tbroken");

        var document = RoundReplayInputParser.Parse(input);

        var line = document.Lines.Single();
        Assert.True(document.UsesMachineData);
        // SourceLine is 2 because the encoded row is the second input line.
        Assert.Equal((entry.Time, 14, "Lyra Moonfall", entry.Text, DealerMessageKind.BetEntry, 2),
            (line.Time, line.ChatKind, line.Sender, line.Text, line.ExpectedKind!.Value, line.SourceLine));
        Assert.Equal("Machine replay row 3 is malformed and was skipped.", document.Warnings.Single());
    }

    [Fact]
    public void HumanExport_ChatSectionReplaysEveryRow_LongKindNamesAndTheHeaderIncluded()
    {
        string export;
        using (var h = new Harness())
        {
            h.Config.DealerNameFilter = Harness.Dealer;
            h.Deal("New round! Place your bets.");
            h.Deal("Aeris Vale: 10k");
            h.Deal("Aeris Vale, your turn! You have 16, dealer shows 10. Would you like to hit, stand or surrender?");
            h.Deal("Aeris Vale surrenders.");
            h.Deal("Aeris Vale: 16 - Loss");
            // Only the export string outlives the harness scope; the parse below works from text
            // alone.
            export = ChatLogExport.Build(h.State, h.Config, h.Stats);
        }

        // Pasted without its machine rows.
        var document = RoundReplayInputParser.Parse(export.Split("-- replay data")[0]);

        Assert.False(document.UsesMachineData);
        // The dealer and player names are read back from the export's header, since nothing else
        // passes them in.
        Assert.Equal(("Lyra Moonfall", "Aeris Vale"), (document.DealerName, document.PlayerName));
        // All five dealt lines come back, including the surrender announcement with its long kind
        // name at index 3.
        Assert.Equal(5, document.Lines.Count);
        var surrender = document.Lines[3];
        Assert.Equal((DealerMessageKind.SurrenderAnnouncement, "Lyra Moonfall", "Aeris Vale surrenders."),
            (surrender.ExpectedKind!.Value, surrender.Sender, surrender.Text));

        // Empty dealer and player arguments still run here because the document supplies the
        // names. The surrender on 16 settles as one losing player round with no expected-kind
        // mismatch.
        var result = RoundReplayRunner.Run(new Configuration(), null, document, "", "");
        Assert.Contains(result.Steps, step => step.ActualKind == DealerMessageKind.SurrenderAnnouncement);
        Assert.Equal((1, RoundOutcome.Loss, 0), (result.SettledPlayerRounds, result.PlayerOutcome, result.ExpectedMismatchCount));
    }

    [Fact]
    public void HumanExport_RollsTheDatePastMidnight()
    {
        // The second stamp is earlier in the day than the first, so it is placed on the next day:
        // 23:59:58 to 00:00:03 is 5 seconds.
        var input = string.Join("\n",
            "-- chat, oldest first --",
            "23:59:58  RoundStart           Lyra Moonfall: New round!",
            "00:00:03  BetEntry             Lyra Moonfall: Aeris Vale: 50k",
            "-- replay data v1 --");

        var lines = RoundReplayInputParser.Parse(input).Lines;

        Assert.Equal(TimeSpan.FromSeconds(5), lines[1].Time - lines[0].Time);
    }

    [Fact]
    public void RawLines_SplitTheSenderByTabOrColon_SkipCommentsAndStripTimes()
    {
        // The # line and the -> line are skipped and the bracketed time is stripped. The tab line
        // splits at the tab, and the last line keeps its colon in the text and takes the sender
        // passed to Parse.
        var input = string.Join("\n",
            "# pasted from chat",
            "[20:15:00] Lyra Moonfall: New round!",
            "-> read as RoundStart",
            "Lyra Moonfall\tAeris Vale: 50k",
            "Your hand: 10 + 6");

        var document = RoundReplayInputParser.Parse(input, "Lyra Moonfall");

        Assert.Equal(["Lyra Moonfall|New round!", "Lyra Moonfall|Aeris Vale: 50k", "Lyra Moonfall|Your hand: 10 + 6"],
            document.Lines.Select(line => line.Sender + "|" + line.Text));
        // Untimed lines still get increasing times, so replay order and time order agree.
        Assert.True(document.Lines[2].Time > document.Lines[1].Time);
        // With no default sender, the colon splits the sender from the text.
        Assert.Equal(["Kira Dawn|hello"], RoundReplayInputParser.Parse("Kira Dawn: hello").Lines.Select(line => line.Sender + "|" + line.Text));
    }

    [Fact]
    public void Runner_RefusesWithoutADealerOrLines_AndLeavesTheSourceConfigurationAlone()
    {
        // The same configuration goes into all three runs and is checked at the end: the dealer
        // argument is not written into it.
        var configuration = new Configuration();
        // With no dealer argument and no dealer in the document, the run stops with one error, one
        // note and no steps.
        var noDealer = RoundReplayRunner.Run(configuration, null, RoundReplayInputParser.Parse("New round!"), "", "");
        Assert.Equal((1, false, "Set an exact dealer sender before running the replay."),
            (noDealer.ErrorCount, noDealer.Passed, noDealer.Notes.Single()));
        Assert.Empty(noDealer.Steps);

        var noLines = RoundReplayRunner.Run(configuration, null, RoundReplayInputParser.Parse(""), "Lyra Moonfall", "");
        Assert.Equal("No replayable chat lines were found.", noLines.Notes.Single());

        // The other sender's line counts as ignored and raises one warning, while the dealer's
        // round start leaves the table in Betting.
        var partial = RoundReplayRunner.Run(configuration, null, RoundReplayInputParser.Parse("Lyra Moonfall: New round!\nKira Dawn: hi"), "Lyra Moonfall", "");
        Assert.Equal((1, 1, TablePhase.Betting), (partial.IgnoredCount, partial.WarningCount, partial.FinalPhase));
        Assert.Equal(string.Empty, configuration.DealerNameFilter);
    }
}
