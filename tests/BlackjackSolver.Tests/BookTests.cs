/*
 * Unit tests that pin down the bookkeeping rules of BankState, StatsBook, Configuration and
 * DealerProfileCatalog by calling them directly and comparing tuples of their results. Each test
 * builds its own objects. The migration test first writes a stored configuration through
 * HostServices into a new temporary folder, then loads it through a Harness to watch the upgrade.
 */
using BlackjackSolver.Engine;
using DalamudStandIn;

namespace BlackjackSolver.Tests;

/// <summary>The bank count beside the dealer's figure, the players' books, and the settings' own rules.</summary>
public class BookTests
{
    [Fact]
    public void Bank_CountsFromZeroOrTheDealersFirstFigure_AndShowsTheGap()
    {
        // Starting from zero, a payout of -3000, a deposit of 10000 and a lost round of -2000
        // leave 5000, and the payout is totalled as 3000 paid out.
        var counted = new BankState();
        counted.Apply(BankEventKind.Payout, -3000, "received");
        counted.Apply(BankEventKind.Deposit, 10000, "handed over");
        counted.Apply(BankEventKind.RoundResult, -2000, "lost");
        Assert.Equal((5000L, 10000L, 3000L, -2000L), (counted.OwnBalance, counted.TotalDeposited, counted.TotalPaidOut, counted.TotalRoundNet));
        // The history opens with a Baseline step that the test never applies itself.
        Assert.Equal([BankEventKind.Baseline, BankEventKind.Payout, BankEventKind.Deposit, BankEventKind.RoundResult],
            counted.History.Select(step => step.Kind));

        var told = new BankState();
        // On a fresh bank the dealer's first figure becomes the balance, so the gap starts at 0.
        told.NoteDealerBalance(50000, "said");
        Assert.Equal((50000L, 0L, false), (told.OwnBalance, told.Difference!.Value, told.Mismatch));
        told.Apply(BankEventKind.RoundResult, -2000, "lost");
        // Own balance is now 48000 while the dealer still says 50000, so the gap is dealer minus
        // own, 2000, and counts as a mismatch.
        told.NoteDealerBalance(50000, "said again");
        Assert.Equal((2000L, true), (told.Difference!.Value, told.Mismatch));
        // Accepting moves the balance to the dealer's 50000 and records the 2000 gap as its own
        // step, while the round net stays at -2000.
        told.AcceptDealerBalance();
        Assert.Equal((50000L, 2000L, -2000L), (told.OwnBalance, told.History[^1].Amount, told.TotalRoundNet));

        // A new baseline resets both the balance and the round net.
        told.SetBaseline(1000, "mine");
        Assert.Equal((1000L, 0L, BankEventKind.Baseline), (told.OwnBalance, told.TotalRoundNet, told.History[^1].Kind));
    }

    [Fact]
    public void Bank_KeepsOnlyTheNewestHistory()
    {
        var bank = new BankState();
        // Five steps beyond the cap are applied, so the oldest five must be dropped and the last
        // step kept is the newest.
        for (var i = 1; i <= BankState.MaxHistory + 5; i++)
            bank.Apply(BankEventKind.Correction, i, "step");
        Assert.Equal(BankState.MaxHistory, bank.History.Count);
        Assert.Equal(BankState.MaxHistory + 5, bank.History[^1].Amount);
    }

    [Fact]
    public void Players_ResultsWithoutAFigureUseTheLastBet_AndBetChangesAddOnlyTheDifference()
    {
        var book = new StatsBook();
        book.RecordBet("Aeris Vale", "", 1000);
        // The lowercase name reaches the same record, and raising the bet from 1000 to 2500 adds
        // only the 1500 difference, so TotalBet is 2500.
        book.UpdateCurrentBet("aeris vale", "", 2500);
        // A bust with no figure loses the current 2500 bet and counts both as a bust and a loss.
        // The blackjack wins 3750 and the push adds 0, so net is 1250 and one win in three rounds
        // is a 1/3 win rate.
        book.RecordResult("Aeris Vale", "", RoundOutcome.Bust, 24, null);
        book.RecordResult("Aeris Vale", "", RoundOutcome.Blackjack, 21, 3750);
        book.RecordResult("Aeris Vale", "", RoundOutcome.Push, 18, null);

        var record = book.Players.Values.Single();
        Assert.Equal((2500L, 3, 1, 1, 1, 1), (record.TotalBet, record.Rounds, record.Busts, record.Losses, record.Blackjacks, record.Pushes));
        Assert.Equal((1250L, 3750L, -2500L), (record.NetGil, record.BiggestWin, record.BiggestLoss));
        Assert.Equal(1 / 3.0, record.WinRate, 6);

        // A later bet that names a world fills in the existing record's World rather than creating
        // a second record, and adds its 10 to 2510.
        book.RecordBet("Aeris Vale", "Twintania", 10);
        Assert.Equal(("Twintania", 2510L), (book.Players.Values.Single().World, book.Players.Values.Single().TotalBet));
        book.Reset();
        Assert.Empty(book.Players);
    }

    [Fact]
    public void Configuration_ClampsOnlyTheRulesItHandsOut()
    {
        // BuildRules clamps 0 hands up to 2, 12 hands down to 10, a 12-card Charlie to 9 and a
        // draw limit of 30 to 21, but the stored MaxHands stays 0.
        var configuration = new Configuration { MaxHands = 0, CharlieCards = 12, DealerDrawsUntil = 30 };
        var rules = configuration.BuildRules();
        Assert.Equal((2, 9, 21), (rules.MaxHands, rules.CharlieCards, rules.DealerDrawsUntil));
        Assert.Equal(0, configuration.MaxHands);
        Assert.Equal(10, new Configuration { MaxHands = 12 }.BuildRules().MaxHands);
        Assert.Equal(rules.Key, rules.Clone().Key);
        Assert.Equal(("/party", "Double"), (new Configuration { SelectedChatType = Helper.ChatType.Party }.ChannelPrefix, configuration.MessageFor(PlayerAction.Double)));
    }

    [Fact]
    public void Configuration_OldVersionsSkipTheQuickSetup_RepairMissingListsAndMigrateLegacyPhrases()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bjtests", Guid.NewGuid().ToString("N"));
        // A version 3 file with a null alias list and legacy phrase rules: one rule with a dealer,
        // one without, and one with no action.
        var stored = new Configuration
        {
            Version = 3,
            Aliases = null!,
            DealerPhraseRules =
            [
                new() { Action = PlayerAction.Hit, DealerName = "Lyra Moonfall", Phrase = "risk it" },
                new() { Action = PlayerAction.Stand, DealerName = "", Phrase = "stay put" },
                new() { Action = PlayerAction.None, DealerName = "Lyra Moonfall", Phrase = "ignored" },
            ],
        };
        new HostServices(folder, "BlackjackSolver").SavePluginConfig(stored);

        // Loading upgrades the file to version 4, treats the older user as already set up, and
        // replaces the null list. It moves each legacy rule into a profile named for its dealer,
        // or into "Imported global wording" when no dealer is given, drops the rule without an
        // action, and writes the upgraded file back.
        using (var h = new Harness(dataFolder: folder))
        {
            Assert.Equal((4, true), (h.Config.Version, h.Config.QuickSetupCompleted));
            Assert.NotNull(h.Config.Aliases);
            Assert.Empty(h.Config.DealerPhraseRules);
            Assert.Equal(["Lyra Moonfall:risk it", "Imported global wording:stay put"],
                h.Config.DealerProfiles.Select(profile => profile.Name + ":" + profile.Phrases.Single().Phrase));
            Assert.Contains("\"Version\": 4", File.ReadAllText(h.Host.ConfigFile));
        }

        // Without a stored file, quick setup is still pending and nothing is written to disk.
        using var fresh = new Harness();
        Assert.False(fresh.Config.QuickSetupCompleted);
        Assert.False(File.Exists(fresh.Host.ConfigFile));
    }

    [Fact]
    public void Profiles_RefuseDuplicateOrShortPhrases_AndTemplatesWithoutTheirPlaceholders()
    {
        var profiles = new List<DealerProfile>();
        var profile = DealerProfileCatalog.GetOrCreate(profiles, "Lyra Moonfall");
        // Profile lookup ignores case.
        Assert.Same(profile, DealerProfileCatalog.GetOrCreate(profiles, "lyra moonfall"));
        Assert.True(DealerProfileCatalog.TryAddPhrase(profile, PlayerAction.Hit, "Risk it!", out _));
        // "risk it" clashes with "Risk it!" despite the case and punctuation, even under another
        // action. A lone "!" is refused as well.
        Assert.False(DealerProfileCatalog.TryAddPhrase(profile, PlayerAction.Stand, "risk it", out var duplicate));
        Assert.Equal("That phrase is already assigned to Hit.", duplicate);
        Assert.False(DealerProfileCatalog.TryAddPhrase(profile, PlayerAction.Stand, "!", out _));

        // A player-hit template must contain {player}, and a win template with {amount} twice is
        // refused.
        Assert.False(DealerProfileCatalog.TryAddEventTemplate(profile, DealerEventType.PlayerHit, "someone hits", out var noPlayer));
        Assert.Contains("{player}", noPlayer);
        Assert.False(DealerProfileCatalog.TryAddEventTemplate(profile, DealerEventType.ResultWin, "{player} wins {amount} {amount}", out _));
        Assert.True(DealerProfileCatalog.TryAddEventTemplate(profile, DealerEventType.ResultWin, "{player} wins {amount}", out _));
        // Suggesting a template swaps the player's name and the amount "50k" for their
        // placeholders.
        Assert.Equal("{player} wins {amount}",
            DealerProfileCatalog.SuggestEventTemplate("Aeris Vale wins 50k", DealerEventType.ResultWin, "Aeris Vale"));
    }
}
