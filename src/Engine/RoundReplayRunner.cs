/*
 * Replays an exported chat round through a private ChatWatcher, TableState and StatsBook built
 * from a copied configuration, and reports per line what the watcher made of it. Run resolves the
 * dealer, player and profile, stops early on unusable input, then feeds each line in order. For
 * each line it resolves a chat kind and sends the line through the watcher. It then reads only the
 * sniffer and log entries that line added to decide the actual kind, severity and diagnostic.
 * After the last line it inspects the final table state and adds summary counts and notes.
 */
namespace BlackjackSolver.Engine;

/// <summary>
/// Feeds a round replay through the normal ChatWatcher/TableState path without
/// overwriting the live configuration/session.
/// </summary>
public static class RoundReplayRunner
{
    /// <summary>
    /// Chat kind codes handed to the watcher; a line resolved to SystemChatKind with a blank sender
    /// still counts as a dealer line.
    /// </summary>
    private const int SystemChatKind = 74;
    private const int PlayerChatKind = 15;

    public static RoundReplayResult Run(
        Configuration sourceConfiguration,
        DealerProfile? selectedProfile,
        RoundReplayDocument document,
        string dealerOverride,
        string playerOverride)
    {
        // Precedence is override, then the document's name, then the profile's sender; the first
        // non-blank value wins, trimmed, e.g. override "  " and document " Dealer A" give "Dealer
        // A".
        var dealer = FirstValue(dealerOverride, document.DealerName, selectedProfile?.SenderName);
        var player = FirstValue(playerOverride, document.PlayerName);
        // An explicitly selected profile wins even if its sender differs from the resolved dealer;
        // otherwise the profile is looked up by sender and may be null.
        var profile = selectedProfile ?? FindProfile(sourceConfiguration.DealerProfiles, dealer);

        var result = new RoundReplayResult
        {
            DealerName = dealer,
            PlayerName = player,
            ProfileName = profile == null
                ? "Built-in wording"
                : ProfileLabel(profile)
        };
        // Document warnings are copied first, so they come before any note added during the
        // replay.
        result.Notes.AddRange(document.Warnings);

        // Both guards return before any watcher exists, so Steps stays empty and FinalPhase keeps
        // its default.
        if (document.Lines.Count == 0)
        {
            result.ErrorCount++;
            result.Notes.Add("No replayable chat lines were found.");
            return result;
        }
        if (string.IsNullOrWhiteSpace(dealer))
        {
            result.ErrorCount++;
            result.Notes.Add("Set an exact dealer sender before running the replay.");
            return result;
        }
        if (string.IsNullOrWhiteSpace(player))
            result.Notes.Add("No player name was supplied; personal turns and results may be treated as other players.");

        // The watcher reads only this copy, whose dealer filter is the resolved dealer, so no live
        // settings or lists are touched.
        var configuration = CloneConfiguration(sourceConfiguration, profile, dealer);
        var state = new TableState();
        state.SelectDealer(dealer);
        var stats = new StatsBook();
        string[] players = string.IsNullOrWhiteSpace(player) ? [] : [player];
        // The watcher is disposed when Run returns, after the final state has been read.
        using var watcher = new ChatWatcher(configuration, state, stats, players);

        // Rules come from the caller's profile, not the clone, and serve only to guess chat kinds
        // for lines without a stored one.
        var profileRules = profile == null ? [] : DealerProfileCatalog.BuildRules(profile);
        var eventRules = profile == null ? [] : DealerProfileCatalog.BuildEventRules(profile);

        foreach (var line in document.Lines)
        {
            var sender = line.Sender;
            // Rewriting a matching sender to the exact dealer string lets the later IdentityEquals
            // check and the watcher see one spelling.
            if (!string.IsNullOrWhiteSpace(sender) && RecognitionText.PlayerIdentityEquals(dealer, sender))
                sender = dealer;

            var kind = ResolveChatKind(line, configuration.DealerAliases, profileRules, eventRules);
            bool isDealer = kind == SystemChatKind;
            // A blank sender on a non-system line is attributed to the dealer; a blank system line
            // keeps its blank sender but still counts as a dealer line through the second clause.
            if (string.IsNullOrWhiteSpace(sender) && !isDealer)
                sender = dealer;
            bool dealerLine = RecognitionText.IdentityEquals(sender, dealer)
                || (string.IsNullOrWhiteSpace(sender) && isDealer);

            // Snapshots taken before the replay let the code below attribute new sniffer and log
            // entries, and the phase change, to this line alone.
            var phaseBefore = state.Phase;
            var sniffBefore = state.Sniffer.Count;
            var logBefore = state.Log.Count;
            bool accepted = watcher.ReplayMessage(sender, line.Text, kind, line.Time);

            SniffEntry? sniff = null;
            // Without a new sniffer entry the actual kind falls back to Unknown and there is no
            // parser detail.
            if (state.Sniffer.Count > sniffBefore)
                sniff = state.Sniffer[^1];

            var actual = sniff?.Kind ?? DealerMessageKind.Unknown;
            // A line counts as ignored when the parser detail says so or when the sender is not
            // the dealer.
            bool ignored = sniff?.Detail.Contains("ignored:", StringComparison.OrdinalIgnoreCase) == true
                || !dealerLine;
            // A mismatch is only possible when the export stored a kind for the line.
            bool expectedMismatch = line.ExpectedKind.HasValue
                && line.ExpectedKind.Value != actual;

            var stateProblem = FindStateProblem(state, logBefore, actual);
            var severity = Classify(accepted, ignored, dealerLine, actual,
                line.ExpectedKind, expectedMismatch, !string.IsNullOrWhiteSpace(stateProblem), LooksLikeRuleExplanation(line.Text));
            var diagnostic = BuildDiagnostic(accepted, ignored, line.ExpectedKind, actual, sniff?.Detail,
                stateProblem, state, logBefore);

            result.Steps.Add(new RoundReplayStep
            {
                Number = line.Number,
                Time = line.Time,
                Sender = sender,
                Text = line.Text,
                ExpectedKind = line.ExpectedKind,
                ActualKind = actual,
                PhaseBefore = phaseBefore,
                PhaseAfter = state.Phase,
                Severity = severity,
                IsDealerLine = dealerLine,
                Duplicate = !accepted,
                Diagnostic = diagnostic,
                StateAfter = DescribeState(state)
            });

            // Expected mismatches are counted only for dealer lines, while severity counters
            // include every line.
            if (!accepted) result.DuplicateCount++;
            if (ignored) result.IgnoredCount++;
            if (expectedMismatch && dealerLine) result.ExpectedMismatchCount++;
            if (severity == RoundReplaySeverity.Error)
                result.ErrorCount++;
            else if (severity == RoundReplaySeverity.Warning)
                result.WarningCount++;
        }

        result.FinalPhase = state.Phase;
        result.RoundOver = state.RoundOver;
        result.PlayerOutcome = state.LastOutcome;
        result.SettledPlayerRounds = stats.MyRounds.Count;
        result.FinalState = DescribeState(state);

        if (state.Phase != TablePhase.Results)
        {
            result.WarningCount++;
            result.Notes.Add($"The replay ends in {state.Phase}; no complete results phase was reached.");
        }
        // FindStateProblem already makes a RoundEnd step with an open hand an Error, so the error
        // count grows here only when no such step exists; the note is added either way.
        if (state.RoundOver && HasOpenHand(state))
        {
            var finalError = result.Steps.Any(step =>
                step.ActualKind == DealerMessageKind.RoundEnd && step.Severity == RoundReplaySeverity.Error);
            if (!finalError) result.ErrorCount++;
            result.Notes.Add("The round was marked over while at least one player hand was still open.");
        }
        if (state.Phase == TablePhase.Results && !string.IsNullOrWhiteSpace(player) && stats.MyRounds.Count == 0)
        {
            result.WarningCount++;
            result.Notes.Add("Results were reached, but no result entry matched the supplied player name.");
        }
        if (result.ExpectedMismatchCount > 0)
            result.Notes.Add($"{result.ExpectedMismatchCount} line(s) differ from the classification stored in the export.");

        return result;
    }

    /// <summary>
    /// Aliases and the name and unnamed-prompt settings are copied into new lists, while phrase
    /// rules, dealer auto-locking and trade tracking are turned off, and the profile list holds at
    /// most the one cloned profile.
    /// </summary>
    private static Configuration CloneConfiguration(
        Configuration source, DealerProfile? profile, string dealer)
    {
        var profiles = new List<DealerProfile>();
        if (profile != null) profiles.Add(CloneProfile(profile, dealer));

        return new()
        {
            ListenEnabled = true,
            DealerNameFilter = dealer,
            AutoLockDealerOnPrompt = false,
            Aliases = [.. source.Aliases],
            MatchFirstName = source.MatchFirstName,
            DealerAliases = [.. source.DealerAliases],
            DealerProfiles = profiles,
            DealerPhraseRules = [],
            AcceptUnnamedPrompts = source.AcceptUnnamedPrompts,
            TrackTrades = false
        };
    }

    /// <summary>
    /// Phrases and event templates are copied item by item, skipping nulls, and the clone's sender
    /// is set to the replay dealer.
    /// </summary>
    private static DealerProfile CloneProfile(DealerProfile source, string dealer)
    {
        var clone = new DealerProfile { Name = source.Name, SenderName = dealer };
        if (source.Phrases != null)
            foreach (var phrase in source.Phrases)
                if (phrase != null)
                    clone.Phrases.Add(new DealerActionPhrase { Action = phrase.Action, Phrase = phrase.Phrase });
        if (source.Events != null)
            foreach (var template in source.Events)
                if (template != null)
                    clone.Events.Add(new DealerEventTemplate { Event = template.Event, Template = template.Template });
        return clone;
    }

    /// <summary>
    /// A negative index from FindBySender means no profile matched.
    /// </summary>
    private static DealerProfile? FindProfile(IReadOnlyList<DealerProfile> profiles, string dealer)
    {
        var index = DealerProfileCatalog.FindBySender(profiles, dealer);
        return index < 0 ? null : profiles[index];
    }

    /// <summary>
    /// Order matters: a stored positive kind wins, then an expected DiceRoll forces the system
    /// kind. Text that already parses as a dice roll as ordinary chat stays the player kind.
    /// Otherwise only text containing a dice-related word is parsed again as system chat, and it
    /// becomes the system kind only if that parse yields DiceRoll.
    /// </summary>
    private static int ResolveChatKind(
        RoundReplayLine line,
        IReadOnlyList<string> dealerAliases,
        IReadOnlyList<DealerPhraseRule> profileRules,
        IReadOnlyList<DealerEventRule> eventRules)
    {
        if (line.ChatKind > 0) return line.ChatKind;
        if (line.ExpectedKind == DealerMessageKind.DiceRoll) return SystemChatKind;

        var detected = DealerChatParser.Parse(line.Text, dealerAliases, profileRules, eventRules, false);
        if (detected.Kind == DealerMessageKind.DiceRoll) return PlayerChatKind;

        var words = RecognitionText.NormaliseWords(line.Text);
        bool mayBeSystemSender = RecognitionText.ContainsPhrase(words, "random")
            || RecognitionText.ContainsPhrase(words, "dice")
            || RecognitionText.ContainsPhrase(words, "roll")
            || RecognitionText.ContainsPhrase(words, "rolled")
            || RecognitionText.ContainsPhrase(words, "würfel");
        if (!mayBeSystemSender) return PlayerChatKind;

        var system = DealerChatParser.Parse(line.Text, dealerAliases, profileRules, eventRules, true);
        return system.Kind == DealerMessageKind.DiceRoll
            ? SystemChatKind
            : PlayerChatKind;
    }

    /// <summary>
    /// First match wins: state problem gives Error, duplicate gives Warning, ignored or non-dealer
    /// gives Info, then mismatch rules, then the Unknown check. Example: expected Hit, actual
    /// Unknown gives Error, or Warning when the text looks like a rules explanation.
    /// </summary>
    private static RoundReplaySeverity Classify(
        bool accepted,
        bool ignored,
        bool dealerLine,
        DealerMessageKind actual,
        DealerMessageKind? expected,
        bool expectedMismatch,
        bool stateProblem,
        bool ruleExplanation)
    {
        if (stateProblem) return RoundReplaySeverity.Error;
        if (!accepted) return RoundReplaySeverity.Warning;
        if (ignored || !dealerLine) return RoundReplaySeverity.Info;

        // A mismatch whose expected kind is Unknown, or any other mismatch with a known actual
        // kind, falls through; a known actual kind ends as Success.
        if (expectedMismatch)
        {
            // An explicit export classification is a stronger statement of intent
            // than the current parser. Representative explanatory wording is
            // retained as context, while contradictory command/read-back mistakes
            // remain errors.
            if (expected != DealerMessageKind.Unknown)
                return actual == DealerMessageKind.Unknown
                    ? ruleExplanation ? RoundReplaySeverity.Warning : RoundReplaySeverity.Error
                    : RoundReplaySeverity.Warning;
        }
        // A null expected kind also differs from Unknown, so a line without a stored kind that
        // parses as Unknown is a Warning, and only an explicit Unknown expectation gives Info.
        if (actual == DealerMessageKind.Unknown)
            return expected != DealerMessageKind.Unknown ? RoundReplaySeverity.Warning : RoundReplaySeverity.Info;

        return RoundReplaySeverity.Success;
    }

    private static bool LooksLikeRuleExplanation(string text)
    {
        var words = RecognitionText.NormaliseWords(text);
        return RecognitionText.ContainsPhrase(words, "rule")
            || RecognitionText.ContainsPhrase(words, "rules")
            || RecognitionText.ContainsPhrase(words, "auto win unless")
            || RecognitionText.ContainsPhrase(words, "bank system")
            || RecognitionText.ContainsPhrase(words, "bets range");
    }

    /// <summary>
    /// Parts appear in a fixed order, joined by spaces, ending with the newest log text if this
    /// line added one; an empty string means nothing to report.
    /// </summary>
    private static string BuildDiagnostic(
        bool accepted,
        bool ignored,
        DealerMessageKind? expected,
        DealerMessageKind actual,
        string? parserDetail,
        string stateProblem,
        TableState state,
        int logBefore)
    {
        var parts = new List<string>();
        if (!accepted) parts.Add("Duplicate guard discarded this line.");
        if (ignored) parts.Add("Ignored because it is not a trusted dealer line.");
        if (expected.HasValue && expected.Value != actual)
            parts.Add($"Export expected {expected.Value}, current parser returned {actual}.");
        // This also fires when no kind was stored, since null differs from Unknown.
        if (actual == DealerMessageKind.Unknown && expected != DealerMessageKind.Unknown)
            parts.Add("No known message structure matched.");
        if (!string.IsNullOrWhiteSpace(parserDetail)) parts.Add(parserDetail);
        if (!string.IsNullOrWhiteSpace(stateProblem)) parts.Add("State problem: " + stateProblem);

        if (state.Log.Count > logBefore)
            parts.Add("State: " + state.Log[^1].Text);

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Checks run in order and the first match is returned; an empty string means no problem.
    /// </summary>
    private static string FindStateProblem(TableState state, int logBefore, DealerMessageKind actual)
    {
        // Only a log entry added by this line is examined, so an older ignored dice roll is not
        // reported again.
        if (state.Log.Count > logBefore &&
            state.Log[^1].Text.StartsWith("ignored unexpected dice roll", StringComparison.OrdinalIgnoreCase))
        {
            return "a dice roll arrived while no card was expected.";
        }
        if (actual == DealerMessageKind.RoundEnd && HasOpenHand(state))
            return "the round ended while a player hand was still open.";
        if (state.Phase == TablePhase.DealerTurn && state.IsMyTurn)
            return "the replay still marks this as the player's turn during the dealer turn.";
        return string.Empty;
    }

    private static bool HasOpenHand(TableState state)
    {
        foreach (var hand in state.Hands)
            if (hand.Outcome == HandOutcome.Open) return true;
        return false;
    }

    /// <summary>
    /// Builds a one-line summary joined by " | ", e.g. "Round 2 | DealerTurn | bet 1,000 |
    /// H1=?/Open | offers=HS"; bet grouping follows the current culture.
    /// </summary>
    private static string DescribeState(TableState state)
    {
        var parts = new List<string>
        {
            $"Round {state.Round}",
            state.Phase.ToString()
        };
        if (state.Bet.HasValue) parts.Add($"bet {state.Bet.Value:N0}");
        if (state.Hands.Count > 0)
        {
            var hands = new List<string>();
            foreach (var hand in state.Hands)
            {
                // A hand whose Best is 0 shows "?" instead of its totals.
                var total = hand.Best > 0 ? hand.Totals : "?";
                // Doubled hands get "/DoublePending" while the extra card is awaited, otherwise
                // "/Doubled"; other hands get no suffix.
                var pending = hand.DoubledDown ? hand.AwaitingDoubleCard ? "/DoublePending" : "/Doubled" : string.Empty;
                hands.Add($"H{hand.Index}={total}/{hand.Outcome}{pending}");
            }
            parts.Add(string.Join(" ", hands));
        }
        // Known dealer cards are preferred over announced points, and the dealer part is left out
        // when neither is known.
        var dealer = state.DealerCards.Count > 0
            ? HandMath.Describe(state.DealerCards)
            : state.DealerAnnouncedPoints?.ToString() ?? "?";
        if (dealer != "?") parts.Add("dealer=" + dealer);
        if (state.IsMyTurn) parts.Add("my turn");
        if (state.DiceGoTo != DealTarget.Nobody)
            parts.Add("dice->" + state.DiceGoTo.ToString());
        // Letters H, S, D, P and U mark hit, stand, double, split and surrender; the part is
        // omitted when nothing is offered.
        var offers = (state.OffersHit ? "H" : string.Empty)
            + (state.OffersStand ? "S" : string.Empty)
            + (state.OffersDouble ? "D" : string.Empty)
            + (state.OffersSplit ? "P" : string.Empty)
            + (state.OffersSurrender ? "U" : string.Empty);
        if (offers.Length > 0) parts.Add("offers=" + offers);
        if (state.RoundOver) parts.Add("round over");
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstValue(params string?[] values)
    {
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Falls back from the profile name to its sender name, then to a fixed label.
    /// </summary>
    private static string ProfileLabel(DealerProfile profile)
        => string.IsNullOrWhiteSpace(profile.Name)
            ? (string.IsNullOrWhiteSpace(profile.SenderName) ? "Unnamed dealer" : profile.SenderName)
            : profile.Name;
}
