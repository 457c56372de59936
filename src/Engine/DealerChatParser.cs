/*
 * Turns one line of dealer or trade chat into a ParsedMessage by running the cleaned text through
 * an ordered cascade of regular-expression checks. The first branch that claims the line sets its
 * Kind and returns. Parse, DetectOfferedActions and ParseTradeOnly first pass the message through
 * Clean, which rewrites private-use glyphs and drops <se.N> tags. Before classifying, the full
 * Parse reads cards, totals, a dealer-alias hint and a hand index. Dealer and player word
 * positions, collected as sorted markers, decide which side each card run or total belongs to.
 * Optional user-written event templates are compiled into anchored patterns and cached under a
 * lock, and user phrase rules extend the built-in offered-action patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BlackjackSolver.Engine;

/// <summary>
/// The only mutable shared state is the event-template cache. Every pattern is a static readonly
/// field built once, except the dealer-alias patterns, which BuildMarkers builds on each call.
/// </summary>
public static class DealerChatParser
{
    /// <summary>
    /// Used only for the per-call dealer-alias patterns built in BuildMarkers.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    // Any non-space character that is neither a letter/digit nor structural punctuation.
    private const string Suit = @"[^\s\w,.;:()\[\]\-–—/|?!*+='""<>]";
    // Highest rank first so "10" is never split into "1" + "0".
    private const string Rank = @"(?:10|[2-9]|[AJQKajqk])";
    /// <summary>
    /// Optional second value after '/', 'or' or 'oder', captured as soft. It is appended to the
    /// total patterns so that "7/17" yields total 7 and soft 17, which AssignTotal then tests.
    /// </summary>
    private const string SoftTail = @"(?:\s*(?:/|or|oder)\s*(?<soft>\d{1,2}))?";
    /// <summary>
    /// A possibly empty run of whitespace, punctuation, symbols, control characters or underscores.
    /// Template patterns put it between their words and placeholders so any decoration there is
    /// skipped.
    /// </summary>
    private const string EventGap = @"[\s\p{P}\p{S}\p{C}_]*";

    public static ParsedMessage Parse(string message)
    {
        // Shorthand with no dealer aliases, phrase rules or templates, and with loose dice reading
        // off, so a bare roll needs a dice word and a 1-13 range.
        return Parse(message, null, null, null, false);
    }

    public static ParsedMessage Parse(string message, IReadOnlyList<string>? dealerAliases)
    {
        // Adds dealer aliases only; dice still need the strict context.
        return Parse(message, dealerAliases, null, null, false);
    }

    /// <summary>
    /// Detects the actions the house currently offers from its prompt wording alone,
    /// independent of all other dealer-message parsing state.
    /// </summary>
    public static List<PlayerAction> DetectOfferedActions(string message, IReadOnlyList<DealerPhraseRule>? customPhrases = null)
    {
        // Blank input offers nothing. Unlike the prompt check inside Parse, there is no minimum of
        // two actions here, so a single matched action is returned as is.
        if (string.IsNullOrWhiteSpace(message))
            return new List<PlayerAction>();
        var cleaned = Clean(message);
        return FindOfferedActions(cleaned, customPhrases);
    }

    /// <summary>
    /// Same as the full overload without event templates.
    /// </summary>
    public static ParsedMessage Parse(string message, IReadOnlyList<string>? dealerAliases, IReadOnlyList<DealerPhraseRule>? actionPhrases, bool allowLooseDice)
    {
        return Parse(message, dealerAliases, actionPhrases, null, allowLooseDice);
    }

    /// <summary>
    /// Parses one dealer-reported line.
    /// </summary>
    public static ParsedMessage Parse(string message, IReadOnlyList<string>? dealerAliases, IReadOnlyList<DealerPhraseRule>? actionPhrases, IReadOnlyList<DealerEventRule>? eventTemplates, bool allowLooseDice)
    {
        // Raw keeps the message as received. Kind keeps its initial value when no branch claims
        // the line, as happens for blank input.
        var result = new ParsedMessage { Raw = message };
        if (string.IsNullOrWhiteSpace(message))
            return result;

        // Every check below reads this cleaned text, never the raw message.
        var text = Clean(message);

        // A roll line such as "Random! (1-13) 7" is claimed here, before any total or card pattern
        // could read the 7 as a hand value.
        if (TryReadDice(text, allowLooseDice, out var roll))
        {
            result.Kind = DealerMessageKind.DiceRoll;
            result.DiceValue = roll;
            return result;
        }

        // Trade system lines are tested before every dealer check. For example, "You receive 1,000
        // gil" becomes TradeGilIn with amount 1000.
        if (TryParseTrade(text, result))
            return result;
        // Bank/bet lines and results rankings list players with hand totals and
        // amounts; read them before the turn and card heuristics below can
        // mistake a name for a hand subject or a total for a hand value.
        if (!BankWord.IsMatch(text) && (TryParseResultLine(text, result) || TryParseBetLine(text, result)))
            return result;

        // An all-push line ends the round for everyone and has no subject. For example, "All
        // players' bets are returned" matches the second alternative of the pattern.
        if (AllPlayersPushWord.IsMatch(text))
        {
            result.Kind = DealerMessageKind.AllPlayersPush;
            result.Outcome = RoundOutcome.Push;
            return result;
        }

        if (BetCarryOverWord.IsMatch(text))
        {
            // Non-terminal reminder: the stake carries over to the next hand,
            // so the round is not settled by this line.
            result.Kind = DealerMessageKind.BetCarryOver;
            // ReadSubjectName finds the addressee. "Name, your bet was pushed to the next hand"
            // gives Name through the addressed-name pattern.
            result.SubjectName = ReadSubjectName(text);
            return result;
        }

        // Markers are the positions of dealer words, aliases and player words, sorted by position.
        // The first marker tells whether the line opens with the dealer as its subject.
        var markers = BuildMarkers(text, dealerAliases);
        var dealerSubject = markers.Count > 0 && markers[0].Dealer;

        // Cards and totals are filled before the Kind is known. Every later branch, including
        // those that return early, carries whatever was found here.
        ExtractCards(text, markers, result);
        ExtractTotals(text, markers, result);
        // Only filled when the line has no dealer word and names exactly one foreign owner of a
        // hand or cards.
        var dealerAliasHint = ReadDealerAliasHint(text);
        result.DealerAliasHint = dealerAliasHint.Name;
        result.DealerAliasHintConfident = dealerAliasHint.Confident;
        result.HandIndex = ReadHandIndex(text);

        // A non-null answer needs at least two offered actions. A prompt takes priority over every
        // narrative branch below it.
        var offered = ReadOfferedActions(text, actionPhrases);
        if (offered is not null)
        {
            result.Kind = DealerMessageKind.TurnPrompt;
            result.OffersHit = offered.Value.Hit;
            result.OffersStand = offered.Value.Stand;
            result.OffersDouble = offered.Value.Double;
            result.OffersSplit = offered.Value.Split;
            result.OffersSurrender = offered.Value.Surrender;
            result.SubjectName = ReadSubjectName(text);
            return result;
        }

        // Templates are consulted only after prompts, so a prompt cannot be reclassified by a
        // template. The first matching template ends parsing.
        if (TryApplyEventTemplate(text, eventTemplates, result))
            return result;

        var namedSpotlight = NamedSpotlightDeal.Match(text);
        if (namedSpotlight.Success)
        {
            // The captured name is the text before the punctuation that precedes the spotlight
            // wording, stripped of hand markers and decoration.
            var subject = CleanPlayerName(namedSpotlight.Groups["name"].Value);
            result.Kind = DealerMessageKind.DealingAnnouncement;
            result.SubjectName = string.IsNullOrWhiteSpace(subject) ? null : subject;
            return result;
        }

        // This is the dealer's own opening draw, so only the dealer flag is set and no subject
        // name.
        if (DealerOpeningDeal.IsMatch(text))
        {
            result.Kind = DealerMessageKind.DealingAnnouncement;
            result.MentionsDealerSubject = true;
            return result;
        }

        var namedDouble = NamedDoubleSubject.Match(text);
        // Rule explanations that mention doubling are excluded. Both the loose DoubleWord and the
        // name-anchored pattern must match.
        if (!InstructionalRuleText.IsMatch(text) && DoubleWord.IsMatch(text) && namedDouble.Success)
        {
            result.Kind = DealerMessageKind.DoubleAnnouncement;
            var subject = CleanPlayerName(namedDouble.Groups["name"].Value);
            // A subject containing you, your or du is the reading player, so SubjectName stays
            // null. "You double down" ends here with no name.
            result.SubjectName = SelfWord.IsMatch(subject) ? null : subject;
            return result;
        }

        var namedSurrender = NamedSurrenderSubject.Match(text);
        // Mirrors the double branch: rule text is excluded, and both the surrender wording and the
        // name-anchored form must match.
        if (!InstructionalRuleText.IsMatch(text) && SurrenderWord.IsMatch(text) && namedSurrender.Success)
        {
            result.Kind = DealerMessageKind.SurrenderAnnouncement;
            var subject = CleanPlayerName(namedSurrender.Groups["name"].Value);
            result.SubjectName = SelfWord.IsMatch(subject) ? null : subject;
            return result;
        }

        // Needs "split(s)" or "teilt" within 24 characters before "hand", inside one sentence. The
        // subject comes from the generic lookup rather than from a name-anchored pattern.
        if (SplitWord.IsMatch(text))
        {
            result.Kind = DealerMessageKind.SplitAnnouncement;
            result.SubjectName = ReadSubjectName(text);
            return result;
        }

        // The decision wording "chooses to hit" is tried before narrative wording such as "draws
        // one more card".
        var namedHit = NamedHitSubject.Match(text);
        if (!namedHit.Success)
            namedHit = NamedNarrativeHitSubject.Match(text);
        if (namedHit.Success)
        {
            var subject = CleanPlayerName(namedHit.Groups["name"].Value);
            result.Kind = DealerMessageKind.HitAnnouncement;
            // The line counts as the dealer's if the first marker is a dealer word or the captured
            // name contains one. "The dealer chooses to hit" gives subject "The dealer" with the
            // dealer flag set.
            result.MentionsDealerSubject = dealerSubject || DealerWord.IsMatch(subject);
            result.SubjectName = string.IsNullOrWhiteSpace(subject) ? null : subject;
            return result;
        }

        var namedHand = NamedHandValue.Match(text);
        // Totals outside 1 to 30 are rejected, so a stray number cannot become a hand value. Such
        // a line falls through to the later checks.
        if (namedHand.Success
            && int.TryParse(namedHand.Groups["total"].Value, out var namedTotal)
            && namedTotal is >= 1 and <= 30)
        {
            var subject = CleanPlayerName(namedHand.Groups["name"].Value);
            result.Kind = DealerMessageKind.PlayerHand;
            result.SubjectName = string.IsNullOrWhiteSpace(subject) ? null : subject;
            result.PlayerTotal = namedTotal;
            return result;
        }

        var namedGot = NamedGotTotal.Match(text);
        if (namedGot.Success
            && int.TryParse(namedGot.Groups["total"].Value, out var namedResultTotal)
            && namedResultTotal is >= 1 and <= 30)
        {
            var subject = CleanPlayerName(namedGot.Groups["name"].Value);
            // "Name got 19" goes to the dealer side when the line opens with a dealer marker or
            // the name contains a dealer word. Otherwise it is a player hand with PlayerTotal 19.
            var dealer = dealerSubject || DealerWord.IsMatch(subject);
            result.Kind = dealer ? DealerMessageKind.DealerHand : DealerMessageKind.PlayerHand;
            result.MentionsDealerSubject = dealer;
            result.SubjectName = string.IsNullOrWhiteSpace(subject) ? null : subject;
            if (dealer)
                result.DealerTotal = namedResultTotal;
            else
                result.PlayerTotal = namedResultTotal;
            return result;
        }

        if (StayWord.IsMatch(text) || FinishedWord.IsMatch(text))
        {
            // Besides the first marker, a dealer total already assigned by ExtractTotals makes the
            // stand the dealer's. "Dealer stands on 17" gives DealerStand with DealerTotal 17.
            var dealer = dealerSubject || result.DealerTotal is not null;
            result.Kind = dealer ? DealerMessageKind.DealerStand : DealerMessageKind.PlayerStand;
            result.MentionsDealerSubject = dealer;
            // The name before the stay verb is preferred; the generic subject lookup is the
            // fallback.
            var namedStay = NamedStaySubject.Match(text);
            result.SubjectName = namedStay.Success
                ? CleanPlayerName(namedStay.Groups["name"].Value)
                : ReadSubjectName(text);
            return result;
        }

        // Matches "Name's turn", "Name's Zug" or "turn of". The name is read from the possessive
        // pattern with any deal verb stripped.
        if (TurnAnnouncement.IsMatch(text))
        {
            result.Kind = DealerMessageKind.TurnAnnouncement;
            result.SubjectName = ReadPossessiveName(text);
            result.MentionsDealerSubject = dealerSubject;
            return result;
        }

        // A line ending in "Name's" plus decoration only counts when a "===" divider is present.
        // The name is held back so the dealing check below gets the first chance.
        var decorated = DecoratedPossessive.Match(text);
        string? decoratedNameTurn = null;
        if (decorated.Success && Divider.IsMatch(text))
        {
            var rawName = StripDealVerb(decorated.Groups["name"].Value);
            if (!string.IsNullOrWhiteSpace(rawName))
            {
                decoratedNameTurn = rawName;
            }
        }

        // A first dealing announcement without any cards is not player cards.
        if (DealingAnnouncement.IsMatch(text) && result.PlayerCards.Count == 0)
        {
            // The name is taken first from "dealing cards to Name", then from "Name's cards", then
            // from the decorated possessive.
            result.Kind = DealerMessageKind.DealingAnnouncement;
            result.SubjectName = ReadDealtToName(text) ?? ReadPossessiveName(text) ?? decoratedNameTurn;
            return result;
        }

        // A decorated possessive line with no dealing wording is a turn announcement.
        if (decoratedNameTurn is not null)
        {
            result.Kind = DealerMessageKind.TurnAnnouncement;
            result.SubjectName = decoratedNameTurn;
            result.MentionsDealerSubject = dealerSubject;
            return result;
        }

        // An outcome-first line ("Win: Name") has no 'Results' header, so the
        // result grammar below never sees it.
        var outcomePrefixLine = OutcomePrefixLine.Match(text);
        if (outcomePrefixLine.Success)
        {
            // "** Winner: Name **" maps the word through ReadOutcome to Win, with name Name. An
            // unknown word or an empty name falls through to the bust check.
            var outcomeSymbol = ReadOutcome(outcomePrefixLine.Groups["outcome"].Value);
            var playerName = CleanPlayerName(outcomePrefixLine.Groups["name"].Value);
            if (outcomeSymbol != RoundOutcome.Unknown && !string.IsNullOrWhiteSpace(playerName))
            {
                var group = new ResultGroup { Outcome = outcomeSymbol };
                group.Names.Add(playerName);
                result.ResultGroups.Add(group);
                result.Kind = DealerMessageKind.ResultSummary;
                return result;
            }
        }

        // Bust wordings ("bust", "busted", "went bust") often come without a literal
        // "you"/"dealer" marker, so they are announced here directly.
        if (BustWord.IsMatch(text) && !RoundEndWord.IsMatch(text) && !InstructionalRuleText.IsMatch(text))
        {
            // The subject lookups run from most specific to generic. First a name at line start or
            // after "..", "!!" or "??"; then any text before the bust verb from line start; then
            // the generic subject lookup.
            result.Kind = DealerMessageKind.Bust;
            result.MentionsDealerSubject = dealerSubject;
            result.SubjectName = ReadNamedOutcomeSubject(text, PunctuatedBustSubject)
                ?? ReadNamedOutcomeSubject(text, NamedBustSubject)
                ?? ReadSubjectName(text);
            return result;
        }

        // Results lines are excluded, so "Results: Blackjack: Name" reaches the round-end grouping
        // below instead.
        if (BlackjackWord.IsMatch(text) && !RoundEndWord.IsMatch(text) && !InstructionalRuleText.IsMatch(text))
        {
            result.Kind = DealerMessageKind.Blackjack;
            result.MentionsDealerSubject = dealerSubject;
            result.SubjectName = ReadNamedOutcomeSubject(text, NamedBlackjackSubject) ?? ReadSubjectName(text);
            return result;
        }

        if (RoundEndWord.IsMatch(text))
        {
            result.Kind = DealerMessageKind.RoundEnd;
            // Each "category: names" segment runs until the next ':' or '|'. "Results: Winners:
            // Ann, Bo | Lost: Cy" yields Win with Ann and Bo, and Loss with Cy.
            foreach (Match match in ResultGroupPattern.Matches(text))
            {
                var outcome = ReadOutcome(match.Groups["cat"].Value);
                if (outcome == RoundOutcome.Unknown)
                    continue;
                var group = new ResultGroup { Outcome = outcome };
                foreach (var name in SplitNames(match.Groups["names"].Value))
                    group.Names.Add(name);
                if (group.Names.Count > 0)
                    result.ResultGroups.Add(group);
            }
            // With no usable group, the line stays a plain RoundEnd.
            if (result.ResultGroups.Count > 0)
                result.Kind = DealerMessageKind.ResultSummary;
            return result;
        }

        if (RoundStartWord.IsMatch(text))
        {
            result.Kind = DealerMessageKind.RoundStart;
            return result;
        }

        // Ignore longer instructional rule text before the bare prompt and card checks.
        // Otherwise, the header phrases "Our rules:" and "Charlie-Rule:" match PromptHint
        // or an accidental card pattern, leaving the state in an inconsistent mix.
        if (InstructionalRuleText.IsMatch(text))
            return result;

        var bank = BankWord.Match(text);
        if (bank.Success)
        {
            result.Kind = DealerMessageKind.Bank;
            // "Bank: 1,5k" gives Amount 1500 through ReadAmount. A bet figure on the same line is
            // kept separately as BetAmount.
            result.Amount = ReadAmount(bank.Groups["amt"].Value, bank.Groups["unit"].Value);
            var stake = BetWord.Match(text);
            if (stake.Success)
                result.BetAmount = ReadAmount(stake.Groups["amt"].Value, stake.Groups["unit"].Value);
            return result;
        }

        var bet = BetWord.Match(text);
        if (bet.Success)
        {
            result.Kind = DealerMessageKind.Bet;
            // A lone bet line sets Amount and BetAmount to the same value.
            result.Amount = ReadAmount(bet.Groups["amt"].Value, bet.Groups["unit"].Value);
            result.BetAmount = result.Amount;
            return result;
        }

        // A dealer hand needs dealer cards, or a dealer total together with a dealer word
        // somewhere in the line.
        if (result.DealerCards.Count > 0 || (result.DealerTotal is not null && (dealerSubject || DealerWord.IsMatch(text))))
        {
            result.Kind = DealerMessageKind.DealerHand;
            return result;
        }

        if (result.PlayerCards.Count > 0 || result.PlayerTotal is not null)
        {
            // Any player cards or player total found earlier make this a player hand; the subject
            // comes from the generic lookup.
            result.Kind = DealerMessageKind.PlayerHand;
            result.SubjectName = ReadSubjectName(text);
            return result;
        }

        // Nothing claimed the line, but the result still carries any cards, totals, alias hint and
        // hand index read above.
        return result;
    }

    /// <summary>
    /// Templates are tried in list order, and the first whose pattern matches the whole cleaned
    /// line wins. Entries that are null, typed None, blank or uncompilable are skipped.
    /// </summary>
    private static bool TryApplyEventTemplate(string text, IReadOnlyList<DealerEventRule>? templates, ParsedMessage result)
    {
        if (templates is null || templates.Count == 0)
            return false;

        foreach (var template in templates)
        {
            if (template is null || template.Event == DealerEventType.None
                || string.IsNullOrWhiteSpace(template.Template))
            {
                continue;
            }

            var regex = GetEventPattern(template.Template);
            if (regex is null)
                continue;
            var match = regex.Match(text);
            if (!match.Success)
                continue;

            // Trailing straight or curly apostrophes are trimmed from the captured player, so a
            // possessive written next to the placeholder does not keep its apostrophe.
            var player = match.Groups["player"].Success
                ? CleanPlayerName(match.Groups["player"].Value).TrimEnd('\'', '’')
                : string.Empty;
            // Out-of-range numbers count as absent: totals must be 1 to 30 and the hand index 1 to
            // 10. Absent values leave the fields filled by ExtractCards and ExtractTotals
            // untouched.
            var total = ReadEventNumber(match, "total", 1, 30);
            var dealerTotal = ReadEventNumber(match, "dealerTotal", 1, 30);
            var handIndex = ReadEventNumber(match, "handIndex", 1, 10);
            var amount = ReadEventAmount(match, "amount");
            var bet = ReadEventAmount(match, "bet");
            if (total is not null)
                result.PlayerTotal = total;
            if (dealerTotal is not null)
                result.DealerTotal = dealerTotal;
            if (handIndex is not null)
                result.HandIndex = handIndex;
            if (amount is not null)
                result.Amount = amount;
            if (bet is not null)
                result.BetAmount = bet;
            result.FromEventTemplate = true;

            switch (template.Event)
            {
                case DealerEventType.RoundStart:
                    result.Kind = DealerMessageKind.RoundStart;
                    break;
                case DealerEventType.PlayerDeal:
                    result.Kind = DealerMessageKind.DealingAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerDeal:
                    result.Kind = DealerMessageKind.DealingAnnouncement;
                    result.MentionsDealerSubject = true;
                    // Dealer events move a player-side total and player cards onto the dealer
                    // side, because the markers may have assigned them to the player.
                    ForceDealerSide(result);
                    break;
                case DealerEventType.PlayerTurn:
                    result.Kind = DealerMessageKind.TurnAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerTurn:
                    result.Kind = DealerMessageKind.TurnAnnouncement;
                    result.MentionsDealerSubject = true;
                    ForceDealerSide(result);
                    break;
                case DealerEventType.PlayerHand:
                    result.Kind = DealerMessageKind.PlayerHand;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerHand:
                    result.Kind = DealerMessageKind.DealerHand;
                    result.MentionsDealerSubject = true;
                    ForceDealerSide(result);
                    break;
                case DealerEventType.PlayerHit:
                    result.Kind = DealerMessageKind.HitAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.PlayerSplit:
                    result.Kind = DealerMessageKind.SplitAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.PlayerDouble:
                    result.Kind = DealerMessageKind.DoubleAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.PlayerSurrender:
                    result.Kind = DealerMessageKind.SurrenderAnnouncement;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.PlayerStand:
                    result.Kind = DealerMessageKind.PlayerStand;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerStand:
                    result.Kind = DealerMessageKind.DealerStand;
                    result.MentionsDealerSubject = true;
                    ForceDealerSide(result);
                    break;
                case DealerEventType.PlayerBust:
                    result.Kind = DealerMessageKind.Bust;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerBust:
                    result.Kind = DealerMessageKind.Bust;
                    result.MentionsDealerSubject = true;
                    ForceDealerSide(result);
                    break;
                case DealerEventType.PlayerBlackjack:
                    result.Kind = DealerMessageKind.Blackjack;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.DealerBlackjack:
                    result.Kind = DealerMessageKind.Blackjack;
                    result.MentionsDealerSubject = true;
                    ForceDealerSide(result);
                    break;
                case DealerEventType.ResultWin:
                    // Result events with no player name record no group.
                    ApplyTemplateResult(result, player, RoundOutcome.Win, amount);
                    break;
                case DealerEventType.ResultLoss:
                    ApplyTemplateResult(result, player, RoundOutcome.Loss, amount);
                    break;
                case DealerEventType.ResultPush:
                    ApplyTemplateResult(result, player, RoundOutcome.Push, amount);
                    break;
                case DealerEventType.ResultBlackjack:
                    ApplyTemplateResult(result, player, RoundOutcome.Blackjack, amount);
                    break;
                case DealerEventType.ResultBust:
                    ApplyTemplateResult(result, player, RoundOutcome.Bust, amount);
                    break;
                case DealerEventType.BankBalance:
                    result.Kind = DealerMessageKind.Bank;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.BetPlaced:
                    // A bet event prefers the {amount} capture and falls back to {bet}. With a
                    // player it becomes a per-player bet entry; without one it is a plain bet.
                    result.BetAmount = amount ?? bet;
                    if (string.IsNullOrWhiteSpace(player))
                    {
                        result.Kind = DealerMessageKind.Bet;
                    }
                    else
                    {
                        result.Kind = DealerMessageKind.BetEntry;
                        result.EntryName = player;
                    }
                    break;
                case DealerEventType.AllPlayersPush:
                    result.Kind = DealerMessageKind.AllPlayersPush;
                    result.Outcome = RoundOutcome.Push;
                    break;
                case DealerEventType.BetCarryOver:
                    result.Kind = DealerMessageKind.BetCarryOver;
                    result.SubjectName = NullIfEmpty(player);
                    break;
                case DealerEventType.RoundEnd:
                    result.Kind = DealerMessageKind.RoundEnd;
                    break;
                default:
                    return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Records one named result group and mirrors its outcome and signed amount onto the message. A
    /// blank player name returns before anything is recorded.
    /// </summary>
    private static void ApplyTemplateResult(ParsedMessage result, string player, RoundOutcome outcome, long? amount)
    {
        if (string.IsNullOrWhiteSpace(player))
            return;

        // Loss and bust amounts are stored negative, every other outcome positive.
        long? signedAmount = amount;
        // A captured 50k on a ResultLoss template becomes -50000. The same amount on ResultWin
        // stays 50000. A missing amount stays null.
        if (amount.HasValue
            && outcome is RoundOutcome.Loss or RoundOutcome.Bust)
            signedAmount = -System.Math.Abs(amount.Value);
        else if (amount.HasValue)
            signedAmount = System.Math.Abs(amount.Value);

        var group = new ResultGroup { Outcome = outcome, Amount = signedAmount };
        group.Names.Add(player);
        result.ResultGroups.Add(group);
        result.Outcome = outcome;
        result.Amount = signedAmount;
        result.Kind = DealerMessageKind.ResultSummary;
    }

    /// <summary>
    /// Values move only when the dealer side is empty, so a line that already had a dealer total or
    /// dealer cards keeps both sides as read. The soft-ace flag travels with the total.
    /// </summary>
    private static void ForceDealerSide(ParsedMessage result)
    {
        if (result.DealerTotal is null && result.PlayerTotal is not null)
        {
            result.DealerTotal = result.PlayerTotal;
            result.DealerSoftAce = result.PlayerSoftAce;
            result.PlayerTotal = null;
            result.PlayerSoftAce = false;
        }

        if (result.DealerCards.Count == 0 && result.PlayerCards.Count > 0)
        {
            result.DealerCards.AddRange(result.PlayerCards);
            result.PlayerCards.Clear();
        }
    }

    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Returns null when the group did not take part, is not an integer or falls outside the
    /// inclusive range. A group name the template never declared counts as not taking part.
    /// </summary>
    private static int? ReadEventNumber(Match match, string groupName, int minimum, int maximum)
    {
        return match.Groups[groupName].Success
            && int.TryParse(match.Groups[groupName].Value, out var value)
            && value >= minimum
            && value <= maximum
            ? value
            : null;
    }

    /// <summary>
    /// The unit is read from the companion group named by appending "Unit", such as amountUnit for
    /// amount, matching the names BuildEventPattern emits.
    /// </summary>
    private static long? ReadEventAmount(Match match, string groupName)
    {
        if (!match.Groups[groupName].Success)
            return null;
        var unitGroup = groupName + "Unit";
        var unit = match.Groups[unitGroup].Success ? match.Groups[unitGroup].Value : string.Empty;
        return ReadAmount(match.Groups[groupName].Value, unit);
    }

    /// <summary>
    /// One user-authored template becomes a complete anchored expression: literal
    /// words match as a sequence with any punctuation or decoration between them,
    /// and every supported placeholder name is a named capture group.
    /// Unknown placeholders or repeated placeholder names invalidate the template
    /// instead of weakening the match to a generic fallback.
    /// </summary>
    private static readonly Regex EventPlaceholder = new(@"\{(?<name>[A-Za-z]+)\}", RegexOptions.CultureInvariant);
    // A template is compiled at most once per distinct text. An un-compilable template
    // is cached as null and treated as invalid.
    private static readonly Dictionary<string, Regex?> EventPatternCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Lock object for EventPatternCache, which is a plain Dictionary shared by every caller.
    /// </summary>
    private static readonly object EventPatternGate = new();

    /// <summary>
    /// Returns the cached pattern, including a cached null for an invalid template, so each
    /// distinct template text is built once. At 256 entries the whole cache is emptied before the
    /// new entry is stored.
    /// </summary>
    private static Regex? GetEventPattern(string template)
    {
        lock (EventPatternGate)
        {
            if (EventPatternCache.TryGetValue(template, out var cached))
                return cached;
            var compiled = BuildEventPattern(template);
            if (EventPatternCache.Count >= 256)
                EventPatternCache.Clear();
            EventPatternCache[template] = compiled;
            return compiled;
        }
    }

    /// <summary>
    /// "{player} hits" becomes: the start anchor with leading decoration, the player group, a gap,
    /// the escaped word(s) from "hits", a final gap, and the end anchor. Literal words and
    /// placeholders must appear in the template's order.
    /// </summary>
    private static Regex? BuildEventPattern(string template)
    {
        // Decoration before the first word or placeholder is allowed.
        var pattern = new System.Text.StringBuilder(@"^[\s\p{P}\p{S}\p{C}_]*");
        // Placeholder names are compared case-insensitively, so {Player} and {player} are
        // duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cursor = 0;
        var hasComponent = false;

        foreach (Match holder in EventPlaceholder.Matches(template))
        {
            AppendEventLiteral(pattern, template[cursor..holder.Index], ref hasComponent);
            var name = holder.Groups["name"].Value.ToLowerInvariant();
            // A repeated placeholder would need the same named group twice, so the template is
            // rejected.
            if (!names.Add(name))
                return null;
            if (hasComponent)
                pattern.Append(EventGap);
            // The switch runs on the lower-cased name, so {dealerTotal}, {DealerTotal} and
            // {dealertotal} are all accepted.
            switch (name)
            {
                case "player":
                    // Up to six Unicode words, matched lazily.
                    pattern.Append(@"(?<player>[\p{L}\p{M}][\p{L}\p{M}'’\-]*(?:\s+[\p{L}\p{M}][\p{L}\p{M}'’\-]*){0,5}?)");
                    break;
                case "total":
                    pattern.Append(@"(?<total>\d{1,2})");
                    break;
                case "dealertotal":
                    pattern.Append(@"(?<dealerTotal>\d{1,2})");
                    break;
                case "handindex":
                    pattern.Append(@"(?<handIndex>\d{1,2})");
                    break;
                case "amount":
                    // Digits may contain '.' or ','. The optional unit goes into amountUnit for
                    // ReadAmount.
                    pattern.Append(@"(?<amount>\d[\d.,]*)\s*(?<amountUnit>gil|mio|mil|k|m)?");
                    break;
                case "bet":
                    pattern.Append(@"(?<bet>\d[\d.,]*)\s*(?<betUnit>gil|mio|mil|k|m)?");
                    break;
                default:
                    return null;
            }

            hasComponent = true;
            cursor = holder.Index + holder.Length;
        }

        AppendEventLiteral(pattern, template[cursor..], ref hasComponent);
        // A template with no words and no placeholders is rejected. It would otherwise match any
        // line made only of decoration.
        if (!hasComponent)
            return null;
        pattern.Append(EventGap).Append('$');
        // Construction failures surface as ArgumentException and are cached as null. Each match is
        // bounded by a 50 ms timeout.
        try
        {
            return new Regex(pattern.ToString(),
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(50));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Literal text is split into words by RecognitionText.NormaliseWords and joined with EventGap,
    /// so any punctuation between those words in the chat line is tolerated. hasComponent tells
    /// each later part whether a gap must come first.
    /// </summary>
    private static void AppendEventLiteral(System.Text.StringBuilder builder, string literal, ref bool hasComponent)
    {
        foreach (var word in RecognitionText.NormaliseWords(literal).Split([' '],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (hasComponent)
                builder.Append(EventGap);
            builder.Append(Regex.Escape(word));
            hasComponent = true;
        }
    }

    /// <summary>
    /// Tries trade-message patterns only, leaving full dealer parsing untouched.
    /// </summary>
    public static ParsedMessage? ParseTradeOnly(string message)
    {
        // Returns null rather than an unclassified result when no trade pattern matches, so
        // callers can tell the two cases apart.
        if (string.IsNullOrWhiteSpace(message))
            return null;
        var result = new ParsedMessage { Raw = message };
        return TryParseTrade(Clean(message), result) ? result : null;
    }

    /// <summary>
    /// Checked in order: gil handed over, gil received, trade completed, trade cancelled, then
    /// trade partner. Gil amounts are read without a unit, so "1,000 gil" is 1000.
    /// </summary>
    private static bool TryParseTrade(string text, ParsedMessage result)
    {
        var gilOut = TradeGilOutPattern.Match(text);
        if (gilOut.Success)
        {
            result.Kind = DealerMessageKind.TradeGilOut;
            result.Amount = ReadAmount(gilOut.Groups["amt"].Value, string.Empty);
            return true;
        }
        var inGil = TradeGilInPattern.Match(text);
        if (inGil.Success)
        {
            result.Kind = DealerMessageKind.TradeGilIn;
            result.Amount = ReadAmount(inGil.Groups["amt"].Value, string.Empty);
            return true;
        }
        if (TradeCommitPattern.IsMatch(text))
        {
            result.Kind = DealerMessageKind.TradeCommit;
            return true;
        }
        if (TradeCancelPattern.IsMatch(text))
        {
            result.Kind = DealerMessageKind.TradeCancel;
            return true;
        }
        var partner = TradePartnerPattern.Match(text);
        if (partner.Success)
        {
            // Exactly one of the three name groups takes part, depending on which wording matched.
            // Decoration is trimmed before the world is split off.
            var rawName = TrimDecoration(partner.Groups["name"].Success ? partner.Groups["name"].Value
                : partner.Groups["name2"].Success ? partner.Groups["name2"].Value
                : partner.Groups["name3"].Value);
            var (name, world) = SplitNameAndWorld(rawName);
            // An empty name means the line is not taken as a trade, so Parse goes on to its other
            // checks.
            if (string.IsNullOrWhiteSpace(name))
                return false;
            result.Kind = DealerMessageKind.TradePartner;
            result.EntryName = name;
            result.EntryWorld = world;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Valid rolls are 1 to 13. The explicit "dice (1-13) 7" form is tried first. Otherwise the
    /// last number is used, but only when loose reading is allowed or the line has both a dice word
    /// and a "1-13" or "dice 13" range.
    /// </summary>
    private static bool TryReadDice(string text, bool allowLoose, out int roll)
    {
        roll = 0;
        var match = DiceWord.Match(text);
        if (match.Success && int.TryParse(match.Groups["roll"].Value, out roll) && roll is >= 1 and <= 13)
            return true;

        if (!allowLoose && (!DiceContext.IsMatch(text) || !DiceThirteen.IsMatch(text)))
            return false;

        // With loose reading, "rolled a 12" takes 12 as the final 1-13 value followed only by
        // non-digits. "rolled a 20" fails, because neither 2 nor 0 qualifies on its own.
        var trailing = TrailingDiceValue.Match(text);
        return trailing.Success && int.TryParse(trailing.Groups["roll"].Value, out roll) && roll is >= 1 and <= 13;
    }

    /// <summary>
    /// "Name: 20 - Win (won 50k)" gives a ResultEntry with total 20, outcome Win and amount 50000.
    /// A name that looks like a label, such as "Total", is rejected.
    /// </summary>
    private static bool TryParseResultLine(string text, ParsedMessage result)
    {
        var match = ResultLine.Match(text);
        if (!match.Success)
            return false;
        var outcome = ReadOutcome(match.Groups["outcome"].Value);
        if (outcome == RoundOutcome.Unknown)
            return false;
        var (name, world) = SplitNameAndWorld(match.Groups["name"].Value);
        if (string.IsNullOrWhiteSpace(name) || NotAPlayerName.IsMatch(name))
            return false;
        result.Kind = DealerMessageKind.ResultEntry;
        result.EntryName = name;
        result.EntryWorld = world;
        result.Outcome = outcome;
        result.HandIndex = ReadHandIndex(text);
        if (int.TryParse(match.Groups["total"].Value, out var total))
            result.PlayerTotal = total;
        if (match.Groups["amt"].Success)
        {
            var amount = ReadAmount(match.Groups["amt"].Value, match.Groups["unit"].Value);
            if (amount is not null)
            {
                // The sign comes from the verb in the parentheses when present: "lost", "lose",
                // "loses" or "verliert" make it negative, while "paid" or "zahlt" keep it
                // positive. Without a verb, Loss and Bust are negative, so "Name: 16 - Bust (50k)"
                // gives -50000.
                var signedLoss = match.Groups["dir"].Success
                    ? match.Groups["dir"].Value.StartsWith("lo", StringComparison.OrdinalIgnoreCase)
                      || match.Groups["dir"].Value.StartsWith("verl", StringComparison.OrdinalIgnoreCase)
                    : outcome is RoundOutcome.Loss or RoundOutcome.Bust;
                result.Amount = signedLoss ? -amount.Value : amount.Value;
            }
        }
        return true;
    }

    /// <summary>
    /// Only "name: amount unit" lines qualify. A label name such as "Total" or an unparsable amount
    /// leaves the line to the later checks.
    /// </summary>
    private static bool TryParseBetLine(string text, ParsedMessage result)
    {
        var match = BetLine.Match(text);
        if (!match.Success)
            return false;
        var (name, world) = SplitNameAndWorld(match.Groups["name"].Value);
        if (string.IsNullOrWhiteSpace(name) || NotAPlayerName.IsMatch(name))
            return false;
        var amount = ReadAmount(match.Groups["amt"].Value, match.Groups["unit"].Value);
        if (amount is null)
            return false;
        result.Kind = DealerMessageKind.BetEntry;
        result.EntryName = name;
        result.EntryWorld = world;
        result.Amount = amount;
        result.BetAmount = amount;
        return true;
    }

    /// <summary>
    /// Plain substring tests whose first hit decides, in this order: blackjack, bust, push, loss,
    /// win. "Blackjack win" is Blackjack and "lost (bust)" is Bust.
    /// </summary>
    private static RoundOutcome ReadOutcome(string word)
    {
        if (Contains(word, "black") && Contains(word, "jack"))
            return RoundOutcome.Blackjack;
        if (Contains(word, "bust") || Contains(word, "überkauft"))
            return RoundOutcome.Bust;
        if (Contains(word, "push") || Contains(word, "tie") || Contains(word, "draw") || Contains(word, "unentschieden"))
            return RoundOutcome.Push;
        if (Contains(word, "loss") || Contains(word, "lost") || Contains(word, "lose") || Contains(word, "loser")
            || Contains(word, "verloren") || Contains(word, "verlier") || Contains(word, "verlust"))
            return RoundOutcome.Loss;
        if (Contains(word, "win") || Contains(word, "won") || Contains(word, "gewinn") || Contains(word, "charlie"))
            return RoundOutcome.Win;
        return RoundOutcome.Unknown;
    }

    /// <summary>
    /// Hand markers like "(2nd hand)" or a trailing "[2]" are removed before splitting. "Name
    /// Surname@World" gives ("Name Surname", "World"), while "Name@W2" stays whole because the
    /// right side is not letters only.
    /// </summary>
    public static (string Name, string World) SplitNameAndWorld(string value)
    {
        var name = HandOrdinalPattern.Replace(value, string.Empty);
        name = HandBracketPattern.Replace(name, string.Empty).Trim();
        name = TrimDecoration(name);
        if (name.Length == 0)
            return (string.Empty, string.Empty);

        // The first and last characters are never separators. The first qualifying split wins.
        for (var i = 1; i < name.Length - 1; i++)
        {
            var c = name[i];
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || c is '\'' or '’' or '-' or '.')
                continue;
            var left = name[..i].Trim();
            var right = name[(i + 1)..].Trim();
            // A separator followed by a purely alphabetic world name splits player from
            // world; anything else stays part of the name.
            if (left.Length >= 2 && right.Length >= 2 && IsWordy(right))
                return (left, right);
        }

        return (name, string.Empty);
    }

    /// <summary>
    /// True only for a non-empty string of letters; a space or a digit makes it false, so a world
    /// name is always a single word.
    /// </summary>
    private static bool IsWordy(string value)
    {
        foreach (var c in value)
        {
            if (!char.IsLetter(c))
                return false;
        }
        return value.Length > 0;
    }

    /// <summary>
    /// Splits on commas, semicolons, slashes and the whole words "and" or "und". Each part loses
    /// decoration and any world, and parts shorter than two characters are dropped.
    /// </summary>
    private static IEnumerable<string> SplitNames(string value)
    {
        var parts = Regex.Split(value, @"\s*(?:,|;|\band\b|\bund\b|/)\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (var raw in parts)
        {
            var (name, _) = SplitNameAndWorld(TrimDecoration(raw));
            if (!string.IsNullOrWhiteSpace(name) && name.Length >= 2)
                yield return name;
        }
    }

    // Private Use Area glyphs are foreign to user text: boxed letters become plain
    // letters, the gil glyph (or any glyph right after a number) becomes a gil unit,
    // and everything else becomes a separator. <se.N> tags become spaces.
    private static string Clean(string message)
    {
        // Output keeps one character per input character, except the gil substitution, which
        // inserts a word.
        var builder = new System.Text.StringBuilder(message.Length);
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            // The offset from the start of the range picks the letter, so the first code point
            // gives 'A' and the last gives 'Z'.
            if (c is >= '\uE071' and <= '\uE08A')
            {
                builder.Append((char)('A' + (c - '\uE071'))); // boxed letter glyph -> plain letter
                continue;
            }
            // Tested after the letter range, which lies inside this wider private-use range.
            if (c is >= '\uE000' and <= '\uF8FF')
            {
                // Any other private-use glyph right after a digit, with at most one space between,
                // is also read as the gil unit, so a number followed by a glyph reads as "500
                // gil".
                if (c is '\uE049' || FollowsANumber(message, i))
                    builder.Append(" gil"); // gil glyph -> written-out unit
                else
                {
                    // Other glyphs become a separator; between two letters a ';'
                    // keeps the neighbouring words from being glued into one.
                    var bridgesLetters = i > 0 && i + 1 < message.Length
                        && char.IsLetterOrDigit(message[i - 1]) && char.IsLetterOrDigit(message[i + 1]);
                    builder.Append(bridgesLetters ? ';' : ' ');
                }
                continue;
            }
            builder.Append(c);
        }
        // Tags are replaced after the glyph pass, and the space keeps the words on either side
        // apart.
        return Regex.Replace(builder.ToString(), @"<se\.\d+>", " ", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Skips at most one space to the left, then tests for a digit. At index 0 the answer is false.
    /// </summary>
    private static bool FollowsANumber(string message, int index)
    {
        var left = index - 1;
        if (left >= 0 && message[left] == ' ')
            left--;
        return left >= 0 && char.IsDigit(message[left]);
    }

    /// <summary>
    /// Dealer markers come from DealerWord and from each alias; player markers come from SelfWord.
    /// Spaces in an alias match any whitespace run, and the alias must not touch a letter or digit
    /// on either side.
    /// </summary>
    private static List<Marker> BuildMarkers(string text, IReadOnlyList<string>? dealerAliases)
    {
        var markers = new List<Marker>();
        foreach (Match match in DealerWord.Matches(text))
            markers.Add(new Marker(match.Index, true));
        foreach (Match match in SelfWord.Matches(text))
            markers.Add(new Marker(match.Index, false));

        if (dealerAliases is not null)
        {
            for (var i = 0; i < dealerAliases.Count; i++)
            {
                var alias = dealerAliases[i];
                if (string.IsNullOrWhiteSpace(alias))
                    continue;
                var escaped = Regex.Escape(alias.Trim()).Replace(@"\ ", @"\s+");
                var aliasPattern = new Regex(@"(?<![\p{L}\p{N}])" + escaped + @"(?![\p{L}\p{N}])", Opts);
                foreach (Match match in aliasPattern.Matches(text))
                    markers.Add(new Marker(match.Index, true));
            }
        }

        // Sorted by position. At equal positions, player markers sort before dealer markers, so
        // BelongsToDealer reads the dealer marker last and lets it win.
        markers.Sort((a, b) => a.Index == b.Index
            ? a.Dealer.CompareTo(b.Dealer)
            : a.Index.CompareTo(b.Index));
        return markers;
    }

    /// <summary>
    /// Gives no hint when a dealer word is present. Otherwise it collects distinct owners from
    /// "Name's hand/cards", with deal verbs stripped, names under two characters and self or dealer
    /// words dropped, and duplicates judged by RecognitionText.IdentityEquals.
    /// </summary>
    private static (string Name, bool Confident) ReadDealerAliasHint(string text)
    {
        if (DealerWord.IsMatch(text))
            return (string.Empty, false);

        var names = new List<string>();
        foreach (Match match in PossessiveHand.Matches(text))
        {
            var name = StripDealVerb(match.Groups["name"].Value);
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2 || SelfWord.IsMatch(name) || DealerWord.IsMatch(name))
                continue;
            var known = false;
            foreach (var existing in names)
            {
                if (RecognitionText.IdentityEquals(existing, name))
                {
                    known = true;
                    break;
                }
            }
            if (!known)
                names.Add(name);
        }

        // Exactly one foreign possessive hand owner is a candidate dealer alias;
        // it is confident when the line also addresses the player.
        return names.Count == 1 ? (names[0], SelfWord.IsMatch(text)) : (string.Empty, false);
    }

    /// <summary>
    /// The marker nearest before the index decides the side, and text with no earlier marker is the
    /// player's. In "You: ♠K ♥7, dealer: ♦9" the King and 7 go to the player and the 9 to the
    /// dealer.
    /// </summary>
    private static bool BelongsToDealer(List<Marker> markers, int index)
    {
        var dealer = false;
        foreach (var marker in markers)
        {
            if (marker.Index >= index)
                break;
            dealer = marker.Dealer;
        }
        return dealer;
    }

    /// <summary>
    /// Suited runs are preferred. Only when none exist are suit-optional runs joined by ',', 'and',
    /// 'und', '&amp;', '+' or '/' tried, and those need at least two cards so a lone number is
    /// never a card.
    /// </summary>
    private static void ExtractCards(string text, List<Marker> markers, ParsedMessage result)
    {
        var found = false;
        foreach (Match run in CardRun.Matches(text))
        {
            var cards = ReadCards(run.Value);
            if (cards.Count == 0)
                continue;
            found = true;
            if (BelongsToDealer(markers, run.Index))
                result.DealerCards.AddRange(cards);
            else
                result.PlayerCards.AddRange(cards);
        }

        if (found)
            return;

        foreach (Match run in SeparatedRun.Matches(text))
        {
            var cards = ReadLooseCards(run.Value);
            if (cards.Count < 2)
                continue;
            if (BelongsToDealer(markers, run.Index))
                result.DealerCards.AddRange(cards);
            else
                result.PlayerCards.AddRange(cards);
        }
    }

    private static void ExtractTotals(string text, List<Marker> markers, ParsedMessage result)
    {
        // Most explicit wording first; later patterns only fill a side that is still empty.
        foreach (Match match in TotalWord.Matches(text))
            AssignTotal(markers, result, match);
        if (result.PlayerTotal is not null && result.DealerTotal is not null)
            return;

        foreach (Match match in HandTotalWord.Matches(text))
            AssignTotal(markers, result, match);
        if (result.PlayerTotal is not null && result.DealerTotal is not null)
            return;

        foreach (Match match in FinishedWord.Matches(text))
            AssignTotal(markers, result, match);
        if (result.PlayerTotal is not null && result.DealerTotal is not null)
            return;

        // HaveWord is the loosest wording ("is 12", "shows 7"), so it only fills a side that is
        // still empty.
        foreach (Match match in HaveWord.Matches(text))
            AssignTotal(markers, result, match);
    }

    private static void AssignTotal(List<Marker> markers, ParsedMessage result, Match match)
    {
        // "Total: 7/17" gives total 7 and high 17, which equals 7 + 10, so the hand is a soft 7.
        // "7/15" gives total 7, not soft. Totals outside 1 to 30 are ignored.
        if (!int.TryParse(match.Groups["total"].Value, out var total) || total is < 1 or > 30)
            return;

        // "7/17" is a soft hand only when the second value counts the ace high.
        var soft = match.Groups["soft"].Success
            && int.TryParse(match.Groups["soft"].Value, out var high)
            && high == total + 10;

        // The first total assigned to each side is kept, and later matches for that side are
        // ignored.
        if (BelongsToDealer(markers, match.Index))
        {
            if (result.DealerTotal is not null)
                return;
            result.DealerTotal = total;
            result.DealerSoftAce = soft;
            return;
        }

        if (result.PlayerTotal is not null)
            return;
        result.PlayerTotal = total;
        result.PlayerSoftAce = soft;
    }

    /// <summary>
    /// Reads every suit-then-rank pair in the fragment. A suit glyph other than the four card suits
    /// gives CardSuit.Unknown, and a rank that maps to 0 is dropped.
    /// </summary>
    public static List<Card> ReadCards(string fragment)
    {
        var cards = new List<Card>();
        foreach (Match match in SingleCard.Matches(fragment))
        {
            var rank = RankToInt(match.Groups["rank"].Value);
            if (rank > 0)
                cards.Add(new Card(rank, GlyphToSuit(match.Groups["suit"].Value)));
        }
        return cards;
    }

    /// <summary>
    /// Like ReadCards, but the suit glyph is optional, so bare ranks are read with an unknown suit.
    /// </summary>
    private static List<Card> ReadLooseCards(string fragment)
    {
        var cards = new List<Card>();
        foreach (Match match in LooseCard.Matches(fragment))
        {
            var rank = RankToInt(match.Groups["rank"].Value);
            if (rank > 0)
                cards.Add(new Card(rank, GlyphToSuit(match.Groups["suit"].Value)));
        }
        return cards;
    }

    /// <summary>
    /// Manual input "A, 10" gives an ace (rank 1) and a ten, both with unknown suit.
    /// </summary>
    public static List<Card> ReadManualCards(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return new List<Card>();
        return ReadLooseCards(input);
    }

    /// <summary>
    /// Ace is 1; J, Q and K are 11, 12 and 13; "2" to "10" are themselves. Anything else gives 0,
    /// which callers drop.
    /// </summary>
    private static int RankToInt(string rank)
    {
        if (string.IsNullOrEmpty(rank))
            return 0;
        switch (char.ToUpperInvariant(rank[0]))
        {
            case 'A':
                return 1;
            case 'J':
                return 11;
            case 'Q':
                return 12;
            case 'K':
                return 13;
            default:
                return int.TryParse(rank, out var value) && value is >= 2 and <= 10 ? value : 0;
        }
    }

    private static CardSuit GlyphToSuit(string glyph)
    {
        return glyph switch
        {
            "♠" => CardSuit.Spades,
            "♥" => CardSuit.Hearts,
            "♦" => CardSuit.Diamonds,
            "♣" => CardSuit.Clubs,
            _ => CardSuit.Unknown,
        };
    }

    /// <summary>
    /// Tried in order: "[Hand 2]", then "(2nd hand)" or "(hand 2)", then a "[2]" after a word
    /// character or space, which only accepts 1 to 9.
    /// </summary>
    private static int? ReadHandIndex(string text)
    {
        var bracket = HandIndexPattern.Match(text);
        if (bracket.Success && int.TryParse(bracket.Groups["idx"].Value, out var index))
            return index;

        var ordinal = HandOrdinalPattern.Match(text);
        if (ordinal.Success
            && int.TryParse(ordinal.Groups["idx"].Success ? ordinal.Groups["idx"].Value : ordinal.Groups["idx2"].Value, out var ordinalIndex))
            return ordinalIndex;

        var trailing = HandBracketPattern.Match(text);
        return trailing.Success && int.TryParse(trailing.Groups["idx"].Value, out var trailingIndex)
            ? trailingIndex
            : null;
    }

    /// <summary>
    /// Fewer than two actions is not a prompt, so a line with a '?' and a single action word stays
    /// available for the narrative branches.
    /// </summary>
    private static (bool Hit, bool Stand, bool Double, bool Split, bool Surrender)? ReadOfferedActions(string text, IReadOnlyList<DealerPhraseRule>? customPhrases)
    {
        var actions = FindOfferedActions(text, customPhrases);
        if (actions.Count < 2)
            return null;
        return (actions.Contains(PlayerAction.Hit),
            actions.Contains(PlayerAction.Stand),
            actions.Contains(PlayerAction.Double),
            actions.Contains(PlayerAction.Split),
            actions.Contains(PlayerAction.Surrender));
    }

    /// <summary>
    /// The search scope narrows in steps. First the text between a question opener and '?'; else a
    /// run of two or more bracketed options such as "[Hit] or [Stand]"; else the whole line when it
    /// has a '?' or a hint word. Otherwise nothing is offered.
    /// </summary>
    private static List<PlayerAction> FindOfferedActions(string text, IReadOnlyList<DealerPhraseRule>? customPhrases)
    {
        var actions = new List<PlayerAction>();
        string scope;
        var question = Question.Match(text);
        if (question.Success)
        {
            scope = question.Groups["actions"].Value;
        }
        else
        {
            var bracket = BracketActions.Match(text);
            if (bracket.Success)
                scope = bracket.Groups["actions"].Value;
            else if (text.IndexOf('?') >= 0 || PromptHint.IsMatch(text))
                scope = text;
            else
                return actions;
        }

        if (MatchesAction(scope, PlayerAction.Hit, ActionHit, customPhrases))
            actions.Add(PlayerAction.Hit);
        if (MatchesAction(scope, PlayerAction.Stand, ActionStand, customPhrases))
            actions.Add(PlayerAction.Stand);
        if (MatchesAction(scope, PlayerAction.Double, ActionDouble, customPhrases))
            actions.Add(PlayerAction.Double);
        if (MatchesAction(scope, PlayerAction.Split, ActionSplit, customPhrases))
            actions.Add(PlayerAction.Split);
        if (MatchesAction(scope, PlayerAction.Surrender, ActionSurrender, customPhrases))
            actions.Add(PlayerAction.Surrender);
        return actions;
    }

    /// <summary>
    /// The built-in pattern is tried first; otherwise any custom phrase tied to this action counts
    /// if RecognitionText.ContainsPhrase finds it in the text.
    /// </summary>
    private static bool MatchesAction(string text, PlayerAction action, Regex builtIn, IReadOnlyList<DealerPhraseRule>? customPhrases)
    {
        if (builtIn.IsMatch(text))
            return true;
        if (customPhrases is null)
            return false;
        foreach (var phrase in customPhrases)
        {
            if (phrase.Action == action && RecognitionText.ContainsPhrase(text, phrase.Phrase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test used by ReadOutcome.
    /// </summary>
    private static bool Contains(string haystack, string needle)
    {
        return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// "Now dealing Name's cards" captures "Now dealing Name", and StripDealVerb reduces it to
    /// "Name".
    /// </summary>
    private static string? ReadPossessiveName(string text)
    {
        var match = Possessive.Match(text);
        if (!match.Success)
            return null;
        var name = StripDealVerb(match.Groups["name"].Value);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Four lookups in order: "Name, you…"; a "Name:" or "Name -" prefix that is not a label word;
    /// a possessive; then "Name - you" after an optional bracket label. The first non-empty name
    /// wins.
    /// </summary>
    private static string? ReadSubjectName(string text)
    {
        var addressed = AddressedName.Match(text);
        if (addressed.Success)
        {
            var name = CleanPlayerName(addressed.Groups["name"].Value);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        var prefix = PromptNamePrefix.Match(text);
        if (prefix.Success)
        {
            var name = CleanPlayerName(prefix.Groups["name"].Value);
            if (!string.IsNullOrWhiteSpace(name) && !NotAPlayerName.IsMatch(name))
                return name;
        }

        var possessive = ReadPossessiveName(text);
        if (!string.IsNullOrWhiteSpace(possessive))
            return possessive;

        var dashed = Regex.Match(text,
            @"^(?:\s*\[[^\]]*\]\s*)?(?<name>[^-=~*<>\[\]{}|]{2,40}?)\s+[-–—]\s+(?:you|your)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (dashed.Success)
        {
            var name = CleanPlayerName(dashed.Groups["name"].Value);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the pattern fails or the cleaned name is empty.
    /// </summary>
    private static string? ReadNamedOutcomeSubject(string text, Regex pattern)
    {
        var match = pattern.Match(text);
        if (!match.Success)
            return null;
        var name = CleanPlayerName(match.Groups["name"].Value);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Removes hand markers and a leading bracket label of up to 16 characters, then trims
    /// decoration. "[Table] Name (2nd hand)" gives "Name".
    /// </summary>
    private static string CleanPlayerName(string value)
    {
        var name = HandOrdinalPattern.Replace(value, string.Empty);
        name = HandBracketPattern.Replace(name, string.Empty);
        name = LeadingBracketLabel.Replace(name, string.Empty);
        return TrimDecoration(name);
    }

    /// <summary>
    /// Cleans both before and after removing the verb: leading decoration would stop the
    /// start-anchored verb pattern, and removing the verb can expose new decoration.
    /// </summary>
    private static string StripDealVerb(string value)
    {
        return CleanPlayerName(LeadingDealVerb.Replace(CleanPlayerName(value), string.Empty));
    }

    private static string? ReadDealtToName(string text)
    {
        // Reads "dealing cards to Name" at the end of a line.
        var match = DealtToName.Match(text);
        if (!match.Success)
            return null;
        var name = CleanPlayerName(match.Groups["name"].Value);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Trims both ends up to the first letter, digit or apostrophe, keeping inner characters. "**
    /// Name! **" gives "Name", and a decoration-only string gives an empty string.
    /// </summary>
    private static string TrimDecoration(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && !IsNamePart(value[start]))
            start++;
        while (end > start && !IsNamePart(value[end - 1]))
            end--;
        return value[start..end].Trim();
    }

    private static bool IsNamePart(char c)
    {
        return char.IsLetterOrDigit(c) || c is '\'' or '’';
    }

    /// <summary>
    /// Spaces inside the digits are removed. Without a k, m, mil or mio unit, every '.' and ',' is
    /// a thousands separator, so "1.500" is 1500. "2.5m" is 2500000, while "1,500k" (three digits
    /// after the separator) is 1500000. Text that does not parse gives null.
    /// </summary>
    internal static long? ReadAmount(string digits, string unit)
    {
        var compact = digits.Replace(" ", string.Empty).Trim();
        var suffix = unit.Trim().ToLowerInvariant();
        string number;
        if (suffix is "k" or "m" or "mil" or "mio")
        {
            // With a unit, a single separator followed by one or two digits is a decimal point ("1,5k").
            var separator = Math.Max(compact.LastIndexOf('.'), compact.LastIndexOf(','));
            var separators = compact.Count(ch => ch is ',' or '.');
            var decimals = separator >= 0 ? compact.Length - separator - 1 : 0;
            number = separators == 1 && decimals is 1 or 2
                ? compact[..separator].Replace(",", string.Empty).Replace(".", string.Empty) + "." + compact[(separator + 1)..]
                : compact.Replace(",", string.Empty).Replace(".", string.Empty);
        }
        else
        {
            number = compact.Replace(",", string.Empty).Replace(".", string.Empty);
        }

        if (!decimal.TryParse(number, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            return null;

        value *= suffix switch
        {
            "k" => 1000m,
            "m" or "mil" or "mio" => 1000000m,
            _ => 1m,
        };

        // Rejects values that do not fit in a long or still carry a fraction after scaling.
        if (value < 0 || value > long.MaxValue || value != decimal.Truncate(value))
            return null;
        return decimal.ToInt64(value);
    }

    /// <summary>
    /// One or more suit-then-rank cards written back to back, as in "♠A♥10". The lookahead keeps a
    /// rank glued to a following letter or digit from counting, so "♠Ace" is no ace.
    /// </summary>
    private static readonly Regex CardRun = new(
        @"(?:" + Suit + @"\s*" + Rank + @"(?![\w]))+",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits one card run into suit and rank captures for ReadCards.
    /// </summary>
    private static readonly Regex SingleCard = new(
        @"(?<suit>" + Suit + @")\s*(?<rank>" + Rank + @")(?![\w])",
        RegexOptions.CultureInvariant);

    private static readonly Regex SeparatedRun = new(
            // "6+8", "A, 10" and "K / 5" separate cards without a suit glyph.
            @"" + Suit + @"?\s*" + Rank + @"(?:\s*(?:,|and|und|&|\+|/)\s*" + Suit + @"?\s*" + Rank + @")+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads each optionally suited rank inside a separated run or manual input.
    /// </summary>
    private static readonly Regex LooseCard = new(
        @"(?:(?<suit>" + Suit + @")\s*)?(?<rank>" + Rank + @")(?![\w])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures everything between the question opener and the first '?' as the actions scope.
    /// </summary>
    private static readonly Regex Question = new(
        @"(?:would you like to|do you want to|what do you want to|möchtest du|willst du|was möchtest du)\s*(?<actions>[^?]*)\?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Two or more bracketed options of up to 16 characters each, optionally joined by ',', '/',
    /// 'or' or 'oder'.
    /// </summary>
    private static readonly Regex BracketActions = new(
        @"(?<actions>(?:\[[^\]]{1,16}\]\s*[,/]?\s*(?:or|oder)?\s*){2,})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Hint words that let a line without '?' be searched for offered actions.
    /// </summary>
    private static readonly Regex PromptHint = new(
        @"\b(?:choose|choice|options?|action|pick|call|wähl|auswahl|entscheidung)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches "'s turn", "'s Zug" or "turn of" with straight, curly or backtick apostrophes.
    /// </summary>
    private static readonly Regex TurnAnnouncement = new(
        @"['’`]s\s+(?:turn|zug)\b|\bturn\s+of\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches "Name's cards", "dealing" or "teile" anywhere in the line.
    /// </summary>
    private static readonly Regex DealingAnnouncement = new(
        @"['’`]s\s+(?:cards|karten)\b|\bdealing\b|\bteile\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The name is the shortest text after "for", "to", "an" or "für" that is followed only by up
    /// to 20 non-word characters (a closing bracket excepted) at line end.
    /// </summary>
    private static readonly Regex DealtToName = new(
        @"\b(?:dealing|deal|teile|austeilen)\s+(?:the\s+)?(?:cards?|karten)\s+(?:for|to|an|für)\s+(?<name>.{2,40}?)\s*[^\w\]]{0,20}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "[Hand 2]" or "[Blatt 2]" with a one- or two-digit index.
    /// </summary>
    private static readonly Regex HandIndexPattern = new(
        @"\[\s*(?:hand|blatt)\s*(?<idx>\d{1,2})\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// "(2nd hand)" fills idx, and "(hand 2)" fills idx2.
    /// </summary>
    private static readonly Regex HandOrdinalPattern = new(
        @"\(\s*(?<idx>\d{1,2})\s*(?:st|nd|rd|th)\s*(?:hand|blatt)\s*\)|\(\s*(?:hand|blatt)\s*(?<idx2>\d{1,2})\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind needs a word character or a space before '[', so a "[2]" at the very start of
    /// the text is not a hand index.
    /// </summary>
    private static readonly Regex HandBracketPattern = new(
        @"(?<=[\w\s])\[\s*(?<idx>[1-9])\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// For "=== Name's ===" lines: the name ends just before "'s", and only up to 20 non-word
    /// characters may follow to the end of the line.
    /// </summary>
    private static readonly Regex DecoratedPossessive = new(
        @"(?<name>[^=~*<>{}|]{2,40}?)['’`]s\s*[^\w]{0,20}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three or more '=' characters, required for a decorated possessive to count.
    /// </summary>
    private static readonly Regex Divider = new(@"={3,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Split wording within one sentence, with at most 24 characters before "hand".
    /// </summary>
    private static readonly Regex SplitWord = new(
        @"\bsplits?\b[^.?!]{0,24}\bhand\b|\bteilt\b[^.?!]{0,24}\bhand\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Doubling verbs only. A bare "double" does not match, so a prompt offering "double" is not
    /// read as an announcement.
    /// </summary>
    private static readonly Regex DoubleWord = new(
        @"\b(?:(?:chooses|decides)\s+to\s+double(?:\s+down)?|doubles?\s+down|doubled\s+(?:their|the|his|her)\s+(?:bet|wager)|verdoppelt(?:e)?(?:\s+den)?\s+einsatz)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Surrender verbs, including "gives up the hand" and the German forms.
    /// </summary>
    private static readonly Regex SurrenderWord = new(
        @"\b(?:(?:chooses|decides)\s+to\s+surrender|surrenders?|gives?\s+up(?:\s+the\s+hand)?|ergibt\s+sich|gibt\s+(?:die\s+)?hand\s+auf)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same verbs as DoubleWord, anchored at line start so the lazy name is the text before the
    /// verb.
    /// </summary>
    private static readonly Regex NamedDoubleSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:(?:chooses|decides)\s+to\s+double(?:\s+down)?|doubles?\s+down|doubled\s+(?:their|the|his|her)\s+(?:bet|wager)|verdoppelt(?:e)?(?:\s+den)?\s+einsatz)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same verbs as SurrenderWord, anchored at line start so the lazy name is the text before the
    /// verb.
    /// </summary>
    private static readonly Regex NamedSurrenderSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:(?:chooses|decides)\s+to\s+surrender|surrenders?|gives?\s+up(?:\s+the\s+hand)?|ergibt\s+sich|gibt\s+(?:die\s+)?hand\s+auf)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Stay or stand wording; "stands" needs "on" or "with" after it.
    /// </summary>
    private static readonly Regex StayWord = new(
        @"(?:chooses|decides) to (?:stay|stand)|\bwill\s+be\s+staying\s+with\b|\bstays?\s+with\b|\bstands?\s+(?:on|with)\b|\bbleibt bei\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Same stay wording, anchored at line start so the lazy name is the text before the verb.
    /// </summary>
    private static readonly Regex NamedStaySubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:(?:chooses|decides)\s+to\s+(?:stay|stand)|will\s+be\s+staying\s+with|stays?\s+with|stands?\s+(?:on|with)|bleibt\s+bei)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Only the decision form "chooses/decides to hit", anchored at line start.
    /// </summary>
    private static readonly Regex NamedHitSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:chooses|decides)\s+to\s+hit\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Narrative hit forms such as "Name draws one more card", also anchored at line start.
    /// </summary>
    private static readonly Regex NamedNarrativeHitSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:another\s+card\b|draws?\s+(?:one\s+)?more\s+card\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Value-only announcement: "<name>'s hand has a value of N".
    private static readonly Regex NamedHandValue = new(
        @"^\s*(?<name>.{2,56}?)['’`]s\s+hand\s+has\s+(?:a\s+)?value\s+of\s+(?<total>\d{1,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A name followed by '!', ',', ':' or a dash and the spotlight wording.
    /// </summary>
    private static readonly Regex NamedSpotlightDeal = new(
        @"^\s*(?<name>.{2,56}?)\s*[!,:\-–—]+\s*(?:the\s+spotlight\s+is\s+yours|it['’`]?s\s+your\s+time\s+to\s+shine)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The dealer's own "my turn … draw" or "my turn then … wait" opening.
    /// </summary>
    private static readonly Regex DealerOpeningDeal = new(
        @"\bmy\s+turn\b.{0,36}\bdraw\b|\bmy\s+turn\s+then\b.{0,72}\b(?:waiting|wait)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "Name got 19", "reached 19" or "ended up with 19".
    /// </summary>
    private static readonly Regex NamedGotTotal = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:got|reached|(?:ended|ends?)\s+up\s+with)\s+(?<total>\d{1,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "Name has blackjack", with or without a space in "black jack".
    /// </summary>
    private static readonly Regex NamedBlackjackSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:got|gets?|has|hit)\s+black\s*jack\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Any text from line start to a bust verb.
    /// </summary>
    private static readonly Regex NamedBustSubject = new(
        @"^\s*(?<name>.{2,56}?)\s+(?:bust(?:s|ed)?|went\s+bust)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Up to four words of letters directly before the bust verb, at line start or after two or
    /// more of '.', '!' or '?'. "Ouch... Name busts" gives "Name".
    /// </summary>
    private static readonly Regex PunctuatedBustSubject = new(
        @"(?:^|[.!?]{2,})\s*(?<name>[\p{L}\p{M}'’\-]+(?:\s+[\p{L}\p{M}'’\-]+){0,3})\s+(?:bust(?:s|ed)?|went\s+bust)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex DealerWord = new(
        @"\bdealer\b|\bkrupier\b|\bgeber\b|\bhouse\b|\bmy\b|\bmine\b|\bi have\b|\bich habe\b|\bi\s+(?:finish(?:ed|es)?|end(?:ed|s)?|stand|stay)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "you" or "your", and German "du" or "dein…", mark the reading player.
    /// </summary>
    private static readonly Regex SelfWord =
        new(@"\byour?\b|\bdein(?:e|em|en)?\b|\bdu\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The most explicit total wording, such as "Total: 18" or "Punkte 7/17".
    /// </summary>
    private static readonly Regex TotalWord = new(
        @"(?:total|gesamt|summe|punkte|points)\s*[:=]?\s*(?<total>\d{1,2})" + SoftTail,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The loosest total wording, such as "has 15", "is 12" or "shows 7/17", with an optional
    /// "splittable" before the number.
    /// </summary>
    private static readonly Regex HaveWord = new(
        @"(?:you have|have|has|hat|hast du|du hast|is|ist|shows?|zeigt)\s+(?:splittable\s+|teilbare\s+)?(?<total>\d{1,2})" + SoftTail + @"\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The hand markers "[Hand 2]" and "(hand 2)" carry a hand index, not a total.
    /// </summary>
    private static readonly Regex HandTotalWord = new(
        @"(?<![\[(]\s*)(?:hand|blatt)\s*(?:is|ist|has|hat)?\s*[:=]?\s*(?<total>\d{1,2})" + SoftTail + @"\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Allows up to 12 non-digits between the verb and the total, as in "finished with a 19".
    /// </summary>
    private static readonly Regex FinishedWord = new(
        @"\b(?:finish(?:ed|es)?|ends?|ended|stands?\s+(?:on|with)|stays?\s+with|will\s+be\s+staying\s+with|final)\D{0,12}?(?<total>\d{1,2})\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// English and German bust words; "verloren durch" also counts.
    /// </summary>
    private static readonly Regex BustWord = new(
        @"\bbust(?:s|ed)?\b|\büberkauft\b|\bverloren durch\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "black jack" is written both with and without the space.
    private static readonly Regex BlackjackWord = new(@"black\s*jack", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Phrases that mark rule explanations. Several branches skip such lines so that text like "Our
    /// rules: dealer stands on 17" is not taken as an event.
    /// </summary>
    private static readonly Regex InstructionalRuleText = new(
        @"\b(?:our\s+rules?|rules?\s+are|charlie\s+rule|rule\s+is\s+applied|auto\s+win\s+unless|without\s+busting|bets?\s+range|bank\s+system)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "result(s)", "Ergebnis(se)" or "round (is) over".
    /// </summary>
    private static readonly Regex RoundEndWord = new(
        @"\bresults?\b|\bergebnis(?:se)?\b|\bround (?:is )?over\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Round-start phrases, including bet collection calls, which come before any cards.
    /// </summary>
    private static readonly Regex RoundStartWord = new(
        @"\bgame begins\b|\blet the games begin\b|\bthe wait is over\b|\blet us commence\b|\bnew round\b|\bround start\b|\bcollecting bets\b|\bplace your bets\b|\bplaced following bets\b|\bneue runde\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole line must be decoration, an outcome word, ':', and one to four name words, with
    /// nothing else, as in "** Win: Name **".
    /// </summary>
    private static readonly Regex OutcomePrefixLine = new(
        @"^[\s\p{P}\p{S}\p{C}_]*(?<outcome>win(?:ner)?|won|lose|loss|lost|push|tie|black\s*jack|bust(?:ed)?)\s*:\s*(?<name>[\p{L}\p{M}'’\-]+(?:\s+[\p{L}\p{M}'’\-]+){0,3})[\s\p{P}\p{S}\p{C}_]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Either "all players/everyone … bets … returned" or "all (players') bets … pushed", within
    /// the stated gaps.
    /// </summary>
    private static readonly Regex AllPlayersPushWord = new(
        @"(?:\b(?:all\s+players?|everyone|everybody)\b.{0,72}\b(?:bets?|wagers?)\b.{0,32}\b(?:pushed|returned|refunded)\b|\ball\s+(?:players?['’]?\s+)?(?:bets?|wagers?)\b.{0,32}\b(?:pushed|returned|refunded)\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A bet or wager pushed, carried or rolled to the next or following hand or round.
    /// </summary>
    private static readonly Regex BetCarryOverWord = new(
        @"\b(?:your\s+)?(?:original\s+)?(?:bet|wager)\b.{0,48}\b(?:pushed|carried|rolled)\b.{0,32}\b(?:next|following)\s+(?:hand|round)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Up to 32 non-digit characters may sit between "bank" and the amount.
    /// </summary>
    private static readonly Regex BankWord = new(
        @"bank(?:\s*balance)?[^0-9]{0,32}(?<amt>[\d][\d.,]*)\s*(?<unit>gil|k|m|mil|mio)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Up to 24 non-digit characters may sit between the whole word "bet" and the amount.
    /// </summary>
    private static readonly Regex BetWord = new(
        @"\bbet\b[^0-9]{0,24}(?<amt>[\d][\d.,]*)\s*(?<unit>gil|k|m|mil|mio)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A range such as "(1-13)", then up to six non-digits, then the roll.
    /// </summary>
    private static readonly Regex DiceWord = new(
        @"(?:random|würfeln|dice)!?\s*\(?\s*\d+\s*[-–—]\s*\d+\s*\)?\D{0,6}(?<roll>\d{1,2})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Dice context words, required together with DiceThirteen when loose reading is off.
    /// </summary>
    private static readonly Regex DiceContext = new(
        @"\b(?:random|dice|rolls?|rolled|würfel|würfeln|würfelt)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The 1-13 range or "dice 13", required for a trailing roll when loose reading is off.
    /// </summary>
    private static readonly Regex DiceThirteen = new(
        @"(?:\b1\s*[-–—]\s*13\b|\bdice\s*13\b)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The last standalone value from 1 to 13 with only non-digits after it.
    /// </summary>
    private static readonly Regex TrailingDiceValue = new(
        @"(?<!\d)(?<roll>1[0-3]|[1-9])(?!\d)[^\d]*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "Name: 17 - Push", "Name: 20 - Win (won 50k)", "Name: 16 - Bust".
    private static readonly Regex ResultLine = new(
        @"^\s*(?<name>[^:\[\]]{2,56}?)\s*:\s*(?<total>\d{1,2})\s*[-–—]\s*(?<outcome>[^()\d]{2,24}?)\s*(?:\(\s*(?:(?<dir>won|win|wins|lost|lose|loses|paid|pays|gewinnt|verliert|zahlt)\s+)?(?<amt>[\d][\d.,]*)\s*(?<unit>gil|k|m|mil|mio)?\s*\))?\s*[.!]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "Name: 50k" - the unit is required so bare "name: number" lines never qualify.
    private static readonly Regex BetLine = new(
        @"^\s*(?<name>[^:()\[\]]{2,48}?)\s*:\s*(?<amt>[\d][\d.,]*)\s*(?<unit>gil|k|m|mil|mio)\s*[.!]?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Words showing that a "name:" prefix is a label such as "Total", "Your hand" or "Bank" rather
    /// than a player.
    /// </summary>
    private static readonly Regex NotAPlayerName =
        new(@"\bbank\b|\bbalance\b|\bkontostand\b|\bguthaben\b|\bpot\b|\brange\b|\byour\b|\byou\b|\bdein|\btotal\b|\bgesamt\b|\boptions?\b|\bactions?\b|\bchoice\b|\bhand\b|\bstays?\b|\bstands?\b|\bbust(?:s|ed)?\b|\bdealer\b|\bfinished\b|\bgot\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A category word, ':', and a name list that runs to the next ':' or '|'.
    /// </summary>
    private static readonly Regex ResultGroupPattern = new(
        @"(?<cat>winners?|won|win|pushe?d?|tie|lost|losers?|busted|bust|black\s*jack)\s*:\s*(?<names>[^|:]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Game trade system messages, not dealer wording.
    private static readonly Regex TradeGilOutPattern = new(
        @"\b(?:you hand over|you give|du überreichst|du gibst)\s+(?<amt>[\d][\d.,]*)\s*gil",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Gil received in a trade; the amount takes no k or m unit.
    /// </summary>
    private static readonly Regex TradeGilInPattern = new(
        @"\b(?:you receive|you obtain|du erhältst|du bekommst)\s+(?<amt>[\d][\d.,]*)\s*gil",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Trade completed, in English or German.
    /// </summary>
    private static readonly Regex TradeCommitPattern = new(
        @"\btrade\s+complet(?:e|ed)\b|\bder handel wurde abgeschlossen\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Trade cancelled, with either spelling of "cancelled".
    /// </summary>
    private static readonly Regex TradeCancelPattern = new(
        @"\btrade\s+can(?:c|ll)el(?:l)?ed\b|\bder handel wurde abgebrochen\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Three wordings, each filling its own name group: an incoming request, a request sent, or the
    /// German offer form.
    /// </summary>
    private static readonly Regex TradePartnerPattern = new(
        @"^\s*(?:(?<name>.{2,48}?)\s+(?:wishes to trade with you|möchte mit dir handeln)|trade request sent to\s+(?<name2>.{2,48}?)|du hast\s+(?<name3>.{2,48}?)\s+einen handel angeboten)\s*\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "Name's hand" or "Name's cards", allowing up to three non-word characters between the
    /// possessive and the noun.
    /// </summary>
    private static readonly Regex PossessiveHand = new(
        @"(?<name>[^,.;:!?=~*<>\[\]{}|]{2,40}?)['’`]s\s*\W{0,3}\s*(?:hand|cards?|blatt|karten)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Hit offers, including "another card" and the German "noch eine Karte".
    /// </summary>
    private static readonly Regex ActionHit = new(
        @"\bhit\b|\bdraw\b|\banother\s+card\b|\btake\s+(?:a|one)\s+card\b|\bmore\s+cards?\b|\brisk\s+another\b|\bziehen\b|\bweitere\s+karte\b|\bnoch\s+eine\s+karte\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Stand offers, including "keep it" and "no more".
    /// </summary>
    private static readonly Regex ActionStand = new(
        @"\bstand\b|\bstay\b|\bhold\b|\bkeep(?:\s+it|\s+the\s+hand)?\b|\bno\s+more\b|\bhalten\b|\bstehen\b|\bbleiben\b|\bso\s+lassen\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "\bverdopp" has no end boundary, so every German form starting with it counts.
    /// </summary>
    private static readonly Regex ActionDouble = new(
        @"\bdouble(?:\s+down)?\b|\bdd\b|\bverdopp",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Split offers, including "two hands".
    /// </summary>
    private static readonly Regex ActionSplit = new(
        @"\bsplit\b|\btwo\s+hands\b|\bdivide\b|\bteilen\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "aufgeb" and "kapitulier" have no end boundary, so every inflected form starting with them
    /// counts.
    /// </summary>
    private static readonly Regex ActionSurrender = new(
        @"\bsurrender\b|\bforfeit\b|\bgive\s+up\b|\bfold\b|\baufgeb|\bkapitulier",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// "Name's turn" or "Name's cards", used for turn and dealing subjects.
    /// </summary>
    private static readonly Regex Possessive = new(
        @"(?<name>[^=~*<>{}|]{2,40}?)['’`]s\s+(?:turn|cards|zug|karten)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A name at line start or after sentence punctuation, followed by a comma and a you or du
    /// word.
    /// </summary>
    private static readonly Regex AddressedName = new(
        @"(?:^|[.!?]\s*)(?<name>[^,.!?=~*<>{}|]{2,40}?)\s*,\s*(?:your|you|dein|deine|du)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A leading "Name:" or "Name -" up to 40 characters, without sentence punctuation.
    /// </summary>
    private static readonly Regex PromptNamePrefix = new(
        @"^\s*(?<name>[^:,.!?=~*<>\[\]{}|]{2,40}?)\s*(?::|[-–—])\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A leading bracket label of up to 16 characters, such as "[Table]".
    /// </summary>
    private static readonly Regex LeadingBracketLabel = new(
        @"^\s*\[[^\]]{0,16}\]\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A leading deal or draw verb with an optional "now", "the cards" and "for/to/an/für", removed
    /// from captured names.
    /// </summary>
    private static readonly Regex LeadingDealVerb = new(
        @"^(?:now\s+)?(?:dealing|deal|drawing|draw|teile|austeilen)\s+(?:(?:the\s+)?(?:cards?|karten)\s+)?(?:for|to|an|für)?\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Position of a dealer or player word in the cleaned text; Dealer tells which side the text
    /// after it belongs to until the next marker.
    /// </summary>
    private readonly struct Marker
    {
        public Marker(int index, bool dealer)
        {
            Index = index;
            Dealer = dealer;
        }

        public int Index { get; }

        public bool Dealer { get; }
    }
}
