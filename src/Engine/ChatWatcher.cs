/*
 * Turns Dalamud chat messages into blackjack table state and bookkeeping. OnChatMessage drops
 * blank and repeated lines, sends trade lines from anyone but the dealer to HandleTradeLine, and
 * passes lines from listened channels to Handle. Handle holds state.Gate for all of its work. It
 * parses each line with DealerChatParser and decides whether the sender is the trusted dealer.
 * Dealer-shaped lines from strangers are buffered and replayed once that sender is trusted.
 * HandleParsed then dispatches by message kind to handlers that move the TablePhase, steer dice
 * rolls through DiceGoTo, and record bets, results and bank changes in StatsBook. The internal
 * constructor and ReplayMessage feed lines without a chat service and take the player's names from
 * a fixed list.
 */
using Dalamud.Game.Chat;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Dalamud.Plugin.Services;

namespace BlackjackSolver.Engine;

public sealed class ChatWatcher : IDisposable
{
    /// <summary>
    /// The chat kind is always listened to, whatever the channel settings. Lines on it are parsed
    /// as zone structure, and only these lines can use the unnamed dice-roll exception in Handle.
    /// </summary>
    private const int ZoneChatKind = 74;

    /// <summary>
    /// Null only in the replay constructor; Dispose dereferences it only after checking subscribed,
    /// which is set only when the live constructor hooks the event.
    /// </summary>
    private readonly IChatGui? chatGui;
    private readonly Configuration configuration;
    private readonly TableState state;
    private readonly StatsBook stats;
    /// <summary>
    /// Empty for live use; when it holds any name, MyNames uses these names instead of the
    /// logged-in character.
    /// </summary>
    private readonly IReadOnlyList<string> replayPlayerNames;
    /// <summary>
    /// Does duplicate-line suppression and per-round acceptance of bets and results. ResetSession
    /// resets it, and StartRecognitionRound and a change of bookkeeping dealer start a new round in
    /// it.
    /// </summary>
    private readonly RecognitionGuard recognition = new();
    /// <summary>
    /// Holds dealer-shaped lines from senders who are not yet trusted; Handle drains the lines for
    /// a sender with TakeFor once that sender is trusted.
    /// </summary>
    private readonly DealerCandidateBuffer pendingDealerLines = new();
    /// <summary>
    /// Bets accepted in the current round with their amounts; the all-push handler and carry-over
    /// read it, and it is cleared whenever a recognition round starts.
    /// </summary>
    private readonly List<RoundBettor> roundBettors = [];
    private bool subscribed;
    /// <summary>
    /// The identity whose lines the per-round bookkeeping belongs to; a switch to another identity
    /// restarts the round bookkeeping.
    /// </summary>
    private string bookkeepingDealer = string.Empty;
    /// <summary>
    /// Set by a carry-over line and consumed, then cleared, by the next StartRecognitionRound.
    /// </summary>
    private RoundBettor? carriedBet;
    /// <summary>
    /// Set when a trade opens and cleared on commit or cancel. ApplyTradeGil books gil only when
    /// this matches the trusted dealer and was set within the last 60 seconds.
    /// </summary>
    private string tradePartner = string.Empty;
    private DateTime tradePartnerAt = DateTime.MinValue;

    /// <summary>
    /// Live constructor: hooks the chat event and records the subscription so Dispose can unhook it
    /// exactly once.
    /// </summary>
    public ChatWatcher(IChatGui chatGui, Configuration configuration, TableState state, StatsBook stats)
    {
        this.chatGui = chatGui;
        this.configuration = configuration;
        this.state = state;
        this.stats = stats;
        this.replayPlayerNames = Array.Empty<string>();
        this.chatGui.ChatMessage += OnChatMessage;
        subscribed = true;
    }

    /// <summary>
    /// Replay constructor: never subscribes, so lines only arrive through ReplayMessage. The
    /// supplied names decide which lines count as the player's own.
    /// </summary>
    internal ChatWatcher(Configuration configuration, TableState state, StatsBook stats,
        IReadOnlyList<string> replayPlayerNames)
    {
        chatGui = null;
        this.configuration = configuration;
        this.state = state;
        this.stats = stats;
        this.replayPlayerNames = replayPlayerNames;
    }

    /// <summary>
    /// Raised at the end of HandlePrompt, only for prompts judged to be the player's. It fires
    /// while state.Gate is still held.
    /// </summary>
    public event Action? MyTurnStarted;
    /// <summary>
    /// Raised after bets, results, bank balances or trades change the stats, so listeners can
    /// refresh.
    /// </summary>
    public event Action? StatsChanged;

    /// <summary>
    /// Safe to call more than once; the subscribed flag makes the second call a no-op.
    /// </summary>
    public void Dispose()
    {
        if (!subscribed)
            return;
        chatGui!.ChatMessage -= OnChatMessage;
        subscribed = false;
    }

    /// <summary>
    /// Skips the listen switch, trade capture and channel filter that OnChatMessage applies, and
    /// goes straight to Handle. It returns false for blank or repeated lines. The caller's
    /// receivedAt is used both for the duplicate check and as the line's time.
    /// </summary>
    internal bool ReplayMessage(string sender, string text, int chatKind, DateTime receivedAt)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            recognition.IsDuplicateMessage(sender, text, chatKind, receivedAt))
        {
            return false;
        }

        // The identity list is built from the plain sender string only. An empty sender gives an
        // empty list, which rules out buffering and auto-lock for that line.
        var identities = new List<string>();
        AddIdentity(identities, sender);
        Handle(sender, identities, text, chatKind, receivedAt);
        return true;
    }

    /// <summary>
    /// Runs under state.Gate so a reset cannot interleave with a line being handled. It clears the
    /// buffers, bookkeeping, trade tracking and the table state together.
    /// </summary>
    public void ResetSession()
    {
        lock (state.Gate)
        {
            recognition.Reset();
            pendingDealerLines.Reset();
            roundBettors.Clear();
            carriedBet = null;
            bookkeepingDealer = string.Empty;
            tradePartner = string.Empty;
            tradePartnerAt = DateTime.MinValue;
            state.ResetAll();
        }
    }

    /// <summary>
    /// Every exception is logged here rather than thrown back into the chat event.
    /// </summary>
    private void OnChatMessage(IHandleableChatMessage message)
    {
        try
        {
            if (!configuration.ListenEnabled)
                return;

            var kind = (int)message.LogKind;
            var sender = message.Sender.TextValue ?? string.Empty;
            // Identities come from the sender's player payloads as well as its plain text, so the
            // dealer can be matched by either form.
            var senderIdentities = ReadSenderIdentities(message.Sender);
            var text = message.Message.TextValue ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return;
            // The duplicate check runs before trade capture and the channel filter, so a repeated
            // line is handled by neither path.
            if (recognition.IsDuplicateMessage(sender, text, kind, DateTime.Now))
                return;

            // Trades come to us as private tells, from anyone. Never gate a
            // transaction on the dealer channel rules.
            var trustedDealer = IsTrustedDealer(senderIdentities);
            // Trade lines are looked for only when TrackTrades is on and the sender is not the
            // trusted dealer. Identities are read from the message body here, not from the sender.
            // A line that is not a trade falls through to normal dealer handling.
            if (configuration.TrackTrades && !trustedDealer &&
                HandleTradeLine(text, ReadSenderIdentities(message.Message)))
                return;

            // Lines that are not trade lines only go on to dealer parsing when they arrive on a
            // listened channel.
            bool listened = IsListenedChannel(kind);
            if (!listened)
                return;

            Handle(sender, senderIdentities, text, kind, DateTime.Now);
        }
        catch (Exception ex)
        {
            Plugin.Log.Error(ex, "Failed to process a chat message.");
        }
    }

    /// <summary>
    /// The zone kind always passes. The other kinds pass only when their Listen* setting is on;
    /// Party covers cross-party, Shout covers yell and Tell covers both directions. Any other kind
    /// returns false.
    /// </summary>
    private bool IsListenedChannel(int kind)
    {
        if (kind == ZoneChatKind)
            return true;
        if (configuration.ListenParty && kind is (int)XivChatType.Party or (int)XivChatType.CrossParty)
            return true;
        if (configuration.ListenAlliance && kind == (int)XivChatType.Alliance)
            return true;
        if (configuration.ListenSay && kind == (int)XivChatType.Say)
            return true;
        if (configuration.ListenShout && kind is (int)XivChatType.Shout or (int)XivChatType.Yell)
            return true;
        if (configuration.ListenTell && kind is (int)XivChatType.TellIncoming or (int)XivChatType.TellOutgoing)
            return true;
        return false;
    }

    /// <summary>
    /// All parsing and state changes happen under state.Gate, including the replay of buffered
    /// lines and every handler that HandleParsed calls.
    /// </summary>
    private void Handle(string sender, IReadOnlyList<string> senderIdentities, string text, int chatKind,
        DateTime receivedAt)
    {
        lock (state.Gate)
        {
            // Phrase and event rules depend on the current trusted dealer and this sender. They
            // are built once here and reused when the line is re-parsed after an alias is learned.
            var activeProfilePhrases = ActivePhraseRules(senderIdentities);
            var activeProfileEvents = ActiveEventRules(senderIdentities);
            var zoneStructureSource = chatKind == ZoneChatKind;
            var parsed = DealerChatParser.Parse(
                text,
                AllDealerAliases(),
                activeProfilePhrases,
                activeProfileEvents,
                zoneStructureSource);

            var trustedSender = IsTrustedDealer(senderIdentities);
            // A zone-wide line may be an unclaimed prompt when the game
            // omits the sender's name. Accept it only when a trusted dealer is
            // already established to prevent any nearby NPC/player from joining.
            if (!trustedSender && zoneStructureSource && senderIdentities.Count == 0 &&
                HasTrustedDealer() && state.IsDiceExpected &&
                parsed.Kind == DealerMessageKind.DiceRoll)
            {
                trustedSender = true;
            }

            // With no trusted dealer yet, a qualifying prompt makes its sender the dealer. The
            // first identity read becomes the dealer, and the line is then handled as trusted.
            if (!trustedSender && CanAutoLockDealer(parsed, text, senderIdentities, chatKind))
            {
                state.SelectDealer(PreferredIdentity(senderIdentities));
                trustedSender = true;
                state.AddLog($"locked onto dealer {state.DealerName}", parsed.Kind);
            }

            // The line ends here as untrusted. A sniffer entry is written either way, but only a
            // parsed kind with a known sender is buffered.
            if (!trustedSender)
            {
                // Hold a dealer-shaped line from a stranger until the same
                // sender is confirmed as the dealer. Plain chat stays ignored.
                var buffersStructuralCandidate =
                    parsed.Kind != DealerMessageKind.Unknown && senderIdentities.Count > 0;
                if (buffersStructuralCandidate)
                    pendingDealerLines.Add(sender, senderIdentities, text, chatKind, parsed.Kind, receivedAt);

                state.AddSniffer(new SniffEntry
                {
                    Time = receivedAt,
                    ChatKind = chatKind,
                    Sender = sender,
                    Text = text,
                    Kind = parsed.Kind,
                    Detail = buffersStructuralCandidate
                        ? "buffered: waiting for dealer confirmation"
                        : "ignored: sender is not the selected dealer"
                });
                return;
            }

            // Unnamed trusted lines, such as the zone dice exception, leave the bookkeeping dealer
            // as it is.
            if (senderIdentities.Count > 0)
                EnsureBookkeepingDealer(PreferredIdentity(senderIdentities));

            // Replay the lines held for this dealer before the current one.
            var buffered = senderIdentities.Count > 0
                ? pendingDealerLines.TakeFor(senderIdentities, receivedAt)
                : [];
            // Alias learning sees the buffered lines, so a name that appears there as a player is
            // not learned. When an alias is learned, the current line is parsed again so that it
            // reads with the new alias list.
            if (TryLearnDealerAlias(parsed, buffered))
                parsed = DealerChatParser.Parse(
                    text,
                    AllDealerAliases(),
                    activeProfilePhrases,
                    activeProfileEvents,
                    zoneStructureSource);
            // Buffered lines are handled before the current line, each with its own observed time.
            // They pass no parse result, so each is parsed again under the aliases and rules now
            // in force.
            foreach (var line in buffered)
            {
                ProcessTrustedLine(line.Sender, line.SenderIdentities, line.Text, line.ChatKind,
                    receivedAt: line.ObservedAt);
            }
            ProcessTrustedLine(sender, senderIdentities, text, chatKind, parsed, receivedAt);
        }
    }

    /// <summary>
    /// Parses the line unless a result was supplied, gives it one chance to teach a dealer alias,
    /// and re-parses if one was learned. It then hands the line to HandleParsed, using the current
    /// time when none was given.
    /// </summary>
    private void ProcessTrustedLine(
        string sender,
        IReadOnlyList<string> senderIdentities,
        string text,
        int chatKind,
        ParsedMessage? parsed = null,
        DateTime? receivedAt = null)
    {
        var activeProfilePhrases = ActivePhraseRules(senderIdentities);
        var activeProfileEvents = ActiveEventRules(senderIdentities);
        var zoneStructureSource = chatKind == ZoneChatKind;
        var message = parsed ?? DealerChatParser.Parse(
            text,
            AllDealerAliases(),
            activeProfilePhrases,
            activeProfileEvents,
            zoneStructureSource);
        if (TryLearnDealerAlias(message))
            message = DealerChatParser.Parse(
                text,
                AllDealerAliases(),
                activeProfilePhrases,
                activeProfileEvents,
                zoneStructureSource);
        HandleParsed(sender, text, message, chatKind, receivedAt ?? DateTime.Now);
    }

    /// <summary>
    /// Learns an alias only from a confident hint on a turn prompt. The hint is rejected when it is
    /// the player's own name or mentions them, is a known player, or appears as a player in the
    /// buffered lines. When NoteDealerAlias returns false, nothing is logged and the caller does
    /// not re-parse.
    /// </summary>
    private bool TryLearnDealerAlias(ParsedMessage parsed, IReadOnlyList<BufferedDealerLine>? buffered = null)
    {
        var alias = parsed.DealerAliasHint;
        if (parsed.Kind != DealerMessageKind.TurnPrompt ||
            string.IsNullOrWhiteSpace(alias) || !parsed.DealerAliasHintConfident ||
            IsMe(alias) || MentionsMe(alias) || IsKnownPlayer(alias) ||
            AliasAppearsAsBufferedPlayer(alias, buffered))
        {
            return false;
        }

        if (!state.NoteDealerAlias(alias))
            return false;

        state.AddLog($"the dealer calls their hand \"{alias}\"", parsed.Kind);
        return true;
    }

    /// <summary>
    /// Looks only at buffered player-hand, player-stand and bust lines. Each one is parsed again
    /// without aliases or profile rules, and the method returns true when the alias equals its
    /// entry name or any name in its result groups.
    /// </summary>
    private static bool AliasAppearsAsBufferedPlayer(string alias,
        IReadOnlyList<BufferedDealerLine>? buffered)
    {
        if (buffered is null)
            return false;

        foreach (var line in buffered)
        {
            if (line.Kind is not (DealerMessageKind.PlayerHand
                or DealerMessageKind.PlayerStand or DealerMessageKind.Bust))
            {
                continue;
            }

            var parsed = DealerChatParser.Parse(line.Text);
            if (!string.IsNullOrWhiteSpace(parsed.EntryName) &&
                RecognitionText.IdentityEquals(alias, parsed.EntryName))
            {
                return true;
            }

            foreach (var group in parsed.ResultGroups)
            {
                foreach (var name in group.Names)
                {
                    if (RecognitionText.IdentityEquals(alias, name))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Collects each player payload's PlayerName, then its DisplayedName, then the plain text, with
    /// duplicates removed. The order matters because PreferredIdentity takes the first entry. An
    /// exception from DisplayedName is swallowed, so the other forms are still used.
    /// </summary>
    private static List<string> ReadSenderIdentities(SeString sender)
    {
        var identities = new List<string>();
        foreach (var payload in sender.Payloads)
        {
            if (payload is PlayerPayload player)
            {
                AddIdentity(identities, player.PlayerName);
                try { AddIdentity(identities, player.DisplayedName); }
                catch { }
            }
        }
        AddIdentity(identities, sender.TextValue);
        return identities;
    }

    /// <summary>
    /// Skips blank values and any value IdentityEquals matches against an existing entry. Kept
    /// values are stored trimmed.
    /// </summary>
    private static void AddIdentity(List<string> identities, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        foreach (var existing in identities)
        {
            if (RecognitionText.IdentityEquals(existing, value))
                return;
        }
        identities.Add(value.Trim());
    }

    /// <summary>
    /// The configured DealerNameFilter takes precedence. When it is set, the selected dealer name
    /// is not consulted here, unlike in MatchesTrustedDealer. With neither set, no sender is
    /// trusted.
    /// </summary>
    private bool IsTrustedDealer(IReadOnlyList<string> senderIdentities)
    {
        var dealer = !string.IsNullOrWhiteSpace(configuration.DealerNameFilter)
            ? configuration.DealerNameFilter
            : state.DealerName;
        if (string.IsNullOrWhiteSpace(dealer))
            return false;

        foreach (var identity in senderIdentities)
        {
            if (RecognitionText.IdentityEquals(dealer, identity))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when either the configured filter or a selected dealer name is set; it does not check
    /// whether any sender matches.
    /// </summary>
    private bool HasTrustedDealer() =>
        !string.IsNullOrWhiteSpace(configuration.DealerNameFilter) ||
        !string.IsNullOrWhiteSpace(state.DealerName);

    /// <summary>
    /// Accepts a match against either the configured filter or the selected dealer name. A blank
    /// name never matches.
    /// </summary>
    private bool MatchesTrustedDealer(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        if (!string.IsNullOrWhiteSpace(configuration.DealerNameFilter) &&
            RecognitionText.IdentityEquals(configuration.DealerNameFilter, name))
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(state.DealerName) &&
            RecognitionText.IdentityEquals(state.DealerName, name);
    }

    /// <summary>
    /// Auto-lock is considered only when the setting is on, no dealer is known yet and the sender
    /// has an identity. The line must also be a turn prompt with at least one offer that did not
    /// come from our own outgoing tell.
    /// </summary>
    private bool CanAutoLockDealer(ParsedMessage parsed, string text,
        IReadOnlyList<string> senderIdentities, int chatKind)
    {
        if (!configuration.AutoLockDealerOnPrompt || HasTrustedDealer() ||
            senderIdentities.Count == 0)
        {
            return false;
        }

        // A tell we sent ourselves is never an anchor.
        if (chatKind == (int)XivChatType.TellOutgoing || parsed.Kind != DealerMessageKind.TurnPrompt ||
            !parsed.HasAnyOffer)
        {
            return false;
        }

        // Only lock when the line names us or shows both the player's and the
        // dealer's hand.
        var mine = !string.IsNullOrWhiteSpace(parsed.SubjectName) && IsMe(parsed.SubjectName);
        var mentionsMe = MentionsMe(text);
        var showsBothHands = (parsed.PlayerCards.Count > 0 || parsed.PlayerTotal is not null) &&
            (parsed.DealerCards.Count > 0 || parsed.DealerTotal is not null);
        return mine || mentionsMe || showsBothHands;
    }

    /// <summary>
    /// Returns the first identity, which for a payload sender is its PlayerName; an empty list
    /// gives an empty string.
    /// </summary>
    private static string PreferredIdentity(IReadOnlyList<string> identities)
    {
        if (identities.Count == 0)
            return string.Empty;

        return identities[0];
    }

    /// <summary>
    /// The first identity seen sets the bookkeeping dealer without a reset. A later different
    /// identity starts a new recognition round and drops the round's bettors and any carried bet.
    /// The same identity again changes nothing.
    /// </summary>
    private void EnsureBookkeepingDealer(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity) ||
            RecognitionText.IdentityEquals(bookkeepingDealer, identity))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(bookkeepingDealer))
        {
            recognition.StartRound();
            roundBettors.Clear();
            carriedBet = null;
        }

        bookkeepingDealer = identity.Trim();
    }

    /// <summary>
    /// Starts from the profile rules that DealerProfileCatalog builds for the dealer and sender. It
    /// then adds the loose phrase rules whose phrase and dealer name are set and whose dealer name
    /// matches the filter or the selected dealer.
    /// </summary>
    private List<DealerPhraseRule> ActivePhraseRules(IReadOnlyList<string> senderIdentities)
    {
        var dealer = !string.IsNullOrWhiteSpace(configuration.DealerNameFilter)
            ? configuration.DealerNameFilter
            : state.DealerName;
        var rules = DealerProfileCatalog.BuildActiveRules(
            configuration.DealerProfiles, dealer, senderIdentities);

        // Individual phrase rules recorded outside a profile apply to the
        // trusted dealer as well.
        foreach (var rule in configuration.DealerPhraseRules)
        {
            if (string.IsNullOrWhiteSpace(rule.Phrase) ||
                string.IsNullOrWhiteSpace(rule.DealerName) ||
                !MatchesTrustedDealer(rule.DealerName)) continue;
            rules.Add(rule);
        }

        return rules;
    }

    /// <summary>
    /// Event rules come only from dealer profiles; the loose phrase rules have no event
    /// counterpart.
    /// </summary>
    private List<DealerEventRule> ActiveEventRules(IReadOnlyList<string> senderIdentities)
    {
        var dealer = !string.IsNullOrWhiteSpace(configuration.DealerNameFilter)
            ? configuration.DealerNameFilter
            : state.DealerName;
        return DealerProfileCatalog.BuildActiveEventRules(
            configuration.DealerProfiles, dealer, senderIdentities);
    }

    /// <summary>
    /// Compares against every player the table state has noted, using the same identity comparison
    /// as elsewhere.
    /// </summary>
    private bool IsKnownPlayer(string name)
    {
        foreach (var known in state.KnownPlayers)
        {
            if (RecognitionText.IdentityEquals(known, name)) return true;
        }
        return false;
    }

    /// <summary>
    /// Learned aliases from the table state come first, then configured ones. Duplicates across
    /// both sources are removed by AddAlias.
    /// </summary>
    private List<string> AllDealerAliases()
    {
        var aliases = new List<string>();
        foreach (var alias in state.DealerAliases) AddAlias(aliases, alias);
        foreach (var alias in configuration.DealerAliases) AddAlias(aliases, alias);
        return aliases;
    }

    /// <summary>
    /// Trims the alias and strips a trailing possessive written with a straight or curly
    /// apostrophe, so "Dealer's" is stored as "Dealer". It drops anything shorter than two
    /// characters and any alias that matches one already listed.
    /// </summary>
    private static void AddAlias(List<string> aliases, string? alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) return;
        var clean = alias.Trim();
        if (clean.EndsWith("'s", StringComparison.OrdinalIgnoreCase) ||
            clean.EndsWith("’s", StringComparison.OrdinalIgnoreCase))
        {
            clean = clean[..^2].Trim();
        }

        if (clean.Length < 2) return;
        foreach (var existing in aliases)
        {
            if (RecognitionText.IdentityEquals(existing, clean))
                return;
        }

        aliases.Add(clean);
    }

    /// <summary>
    /// Every trusted line is recorded in the sniffer with its parse summary, even when it has an
    /// unknown kind. Only recognised kinds touch the rest of the state.
    /// </summary>
    private void HandleParsed(string sender, string text, ParsedMessage parsed, int chatKind, DateTime receivedAt)
    {
        state.AddSniffer(new SniffEntry
        {
            Time = receivedAt, ChatKind = chatKind, Sender = sender, Text = text,
            Kind = parsed.Kind, Detail = Describe(parsed)
        });

        if (parsed.Kind == DealerMessageKind.Unknown)
            return;

        state.LastDealerMessage = DateTime.Now;
        // When no dealer is selected, the raw sender string of a recognised line is selected as
        // the dealer.
        if (string.IsNullOrWhiteSpace(state.DealerName) && !string.IsNullOrWhiteSpace(sender))
            state.SelectDealer(sender);

        switch (parsed.Kind)
        {
            case DealerMessageKind.RoundStart:
                // StartRecognitionRound returns false when the table state refuses a new round. In
                // that case nothing is logged and the recognition bookkeeping is left as it was.
                if (!StartRecognitionRound())
                    break;
                state.AddLog("New round", parsed.Kind);
                break;

            case DealerMessageKind.RoundEnd:
                state.MarkRoundOver();
                state.AddLog("Round finished", parsed.Kind);
                break;

            case DealerMessageKind.TurnAnnouncement:
                HandleTurnAnnouncement(parsed, text);
                break;

            case DealerMessageKind.DealingAnnouncement:
                HandleDealingAnnouncement(parsed, text);
                break;

            case DealerMessageKind.DiceRoll:
                HandleDiceRoll(parsed);
                break;

            case DealerMessageKind.SplitAnnouncement:
                HandleSplit(parsed, text);
                break;

            case DealerMessageKind.DoubleAnnouncement:
                HandlePlayerDouble(parsed, text);
                break;

            case DealerMessageKind.SurrenderAnnouncement:
                HandlePlayerSurrender(parsed, text);
                break;

            case DealerMessageKind.PlayerStand:
                HandlePlayerStand(parsed, text);
                break;

            case DealerMessageKind.HitAnnouncement:
                HandleHitAnnouncement(parsed, text);
                break;

            // The dealer's cards may come in either card slot of the stand line. ApplyDealerTotal
            // then checks them against any stated total.
            case DealerMessageKind.DealerStand:
                state.AdvancePhase(TablePhase.DealerTurn);
                ApplyCardsAsDealer(parsed);
                ApplyDealerTotal(parsed);
                state.AddLog(Trim(text), parsed.Kind);
                break;

            case DealerMessageKind.TurnPrompt:
                HandlePrompt(parsed, text);
                break;

            case DealerMessageKind.DealerHand:
                // A dealer hand moves the table to the dealer's turn only when the dealer is
                // already playing, or player turns are over with every hand resolved. Otherwise it
                // moves an earlier phase up to the initial deal and leaves later phases unchanged.
                if (state.DealerIsPlaying || (state.Phase >= TablePhase.PlayerTurns && AllPlayerHandsResolved()))
                {
                    state.AdvancePhase(TablePhase.DealerTurn);
                    state.DealerIsPlaying = true;
                    state.IsMyTurn = false;
                    state.DiceGoTo = DealTarget.Dealer;
                    state.ClearOffers();
                }
                else if (state.Phase < TablePhase.InitialDeal)
                {
                    state.AdvancePhase(TablePhase.InitialDeal);
                }
                ApplyDealerCards(parsed);
                state.AddLog(Trim(text), parsed.Kind);
                break;

            case DealerMessageKind.PlayerHand:
                HandlePlayerHand(parsed, text);
                break;

            case DealerMessageKind.Bust:
                HandleBust(parsed, text);
                break;

            case DealerMessageKind.Blackjack:
                // A blackjack line belongs to the dealer when it names the dealer or the dealer is
                // already playing. Only otherwise is it tested against the player.
                if (parsed.MentionsDealerSubject || state.DealerIsPlaying)
                {
                    state.AdvancePhase(TablePhase.DealerTurn);
                    ApplyCardsAsDealer(parsed);
                    state.AddLog(Trim(text), parsed.Kind);
                }
                else if (IsAboutMe(parsed, text))
                {
                    state.AdvancePhase(TablePhase.PlayerTurns);
                    // The named hand, or the active hand if none is named, is closed as a
                    // blackjack. Play then moves on to the next open hand.
                    var blackjackHandIndex = parsed.HandIndex ?? state.ActiveHand;
                    var blackjackHand = state.GetHand(blackjackHandIndex);
                    blackjackHand.Outcome = HandOutcome.Blackjack;
                    blackjackHand.AwaitingDoubleCard = false;
                    state.IsMyTurn = false;
                    state.ClearOffers();
                    state.ActiveHand = blackjackHandIndex;
                    state.AdvanceToNextOpenHand();
                    state.AddLog(Trim(text), parsed.Kind, true);
                }
                break;

            case DealerMessageKind.Bank:
                // A balance is taken as the player's when it comes from a profile event with no
                // subject or the player as subject, or when the text mentions the player. It is
                // also taken when the text contains no other seen name.
                if ((parsed.FromEventTemplate && (
                    string.IsNullOrWhiteSpace(parsed.SubjectName) || IsMe(parsed.SubjectName))) ||
                    MentionsMe(text) || string.IsNullOrWhiteSpace(FindOtherName(text)))
                {
                    if (parsed.Amount is { } bank)
                    {
                        state.Bank = bank;
                        stats.Bank.NoteDealerBalance(bank, "dealer stated a balance");
                        StatsChanged?.Invoke();
                    }
                    if (parsed.BetAmount is { })
                        state.Bet = parsed.BetAmount;
                }
                break;

            case DealerMessageKind.Bet:
                HandleBet(parsed, text);
                break;

            case DealerMessageKind.BetEntry:
                HandleBetEntry(parsed);
                break;

            case DealerMessageKind.ResultEntry:
                HandleResultEntry(parsed);
                break;

            // The summary is booked before the round is marked over, so HandleResultSummary still
            // sees this round's hands and dealer cards.
            case DealerMessageKind.ResultSummary:
                HandleResultSummary(parsed);
                state.MarkRoundOver();
                break;

            case DealerMessageKind.AllPlayersPush:
                HandleAllPlayersPush(parsed);
                break;

            case DealerMessageKind.BetCarryOver:
                HandleBetCarryOver(parsed, text);
                break;
        }
    }

    /// <summary>
    /// Starts a recognition round when the last one is over or no phase is set; otherwise it only
    /// moves to betting. A bet amount is recorded only from a profile event or a line that mentions
    /// the player, and only when it is positive.
    /// </summary>
    private void HandleBet(ParsedMessage parsed, string text)
    {
        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();
        else
            state.AdvancePhase(TablePhase.Betting);

        if ((!parsed.FromEventTemplate && !MentionsMe(text)) || parsed.BetAmount is not { } amount ||
            amount <= 0)
        {
            return;
        }

        state.Bet = amount;
        if (parsed.FromEventTemplate)
        {
            // A profile-event bet is booked under the first of MyNames only. The loop breaks after
            // that first name whether or not recognition accepted the bet.
            foreach (var name in MyNames())
            {
                if (!recognition.TryAcceptBet(name, string.Empty))
                    break;
                stats.RecordBet(name, string.Empty, amount);
                RememberRoundBettor(name, string.Empty, amount);
                state.NoteKnownPlayer(name);
                state.AddLog($"{name} bets {amount:N0}", parsed.Kind, isMe: true);
                StatsChanged?.Invoke();
                break;
            }
        }
    }

    /// <summary>
    /// Lines without an amount are dropped before any phase change. Recognition rejects a second
    /// bet from the same name and world in one round, and such a bet is only logged.
    /// </summary>
    private void HandleBetEntry(ParsedMessage parsed)
    {
        if (parsed.Amount is not { } amount)
            return;

        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();
        else
            state.AdvancePhase(TablePhase.Betting);

        if (!recognition.TryAcceptBet(parsed.EntryName, parsed.EntryWorld))
        {
            state.AddLog($"ignored duplicate bet for {parsed.EntryName}",
                parsed.Kind, IsMe(parsed.EntryName));
            return;
        }

        stats.RecordBet(parsed.EntryName, parsed.EntryWorld, amount);
        RememberRoundBettor(parsed.EntryName, parsed.EntryWorld, amount);
        state.NoteKnownPlayer(parsed.EntryName);
        // Only the player's own entry overwrites the table's current bet.
        if (IsMe(parsed.EntryName))
            state.Bet = parsed.Amount;
        state.AddLog($"{parsed.EntryName} bets {amount:N0}",
            parsed.Kind, IsMe(parsed.EntryName));
        StatsChanged?.Invoke();
    }

    /// <summary>
    /// Every bettor remembered this round is booked as a push with zero net, unless recognition
    /// already holds a result for that bettor. The player also gets a round record with their
    /// current totals, and the bank is left unchanged.
    /// </summary>
    private void HandleAllPlayersPush(ParsedMessage parsed)
    {
        state.AdvancePhase(TablePhase.Results);
        state.AddLog("All players push", parsed.Kind);

        var changed = false;
        foreach (var bettor in roundBettors)
        {
            if (!recognition.TryAcceptResult(bettor.Name, bettor.World, null, isSummary: true))
                continue;

            var mine = IsMe(bettor.Name);
            stats.RecordResult(bettor.Name, bettor.World, RoundOutcome.Push,
                mine ? MyFinalTotal() : 0, 0L);
            state.NoteKnownPlayer(bettor.Name);
            state.AddLog($"{bettor.Name}: Push", parsed.Kind, isMe: mine);
            if (mine)
            {
                stats.RecordMyRound(MyFinalTotal(), DealerFinalTotal(), RoundOutcome.Push, bettor.Amount, 0L);
                state.NoteMyOutcome(RoundOutcome.Push, 0L, MyFinalTotal(), DealerFinalTotal());
                // A push leaves the bank untouched.
            }
            changed = true;
        }

        state.MarkRoundOver();
        if (changed)
            StatsChanged?.Invoke();
    }

    /// <summary>
    /// Decides whether the carry-over is the player's. A named subject must be the player. An
    /// unnamed line that is neither a profile event nor mentions the player must contain "your" and
    /// name no other seen player. Lines that pass none of these return early.
    /// </summary>
    private void HandleBetCarryOver(ParsedMessage parsed, string text)
    {
        if (!string.IsNullOrWhiteSpace(parsed.SubjectName))
        {
            if (!IsMe(parsed.SubjectName))
                return;
        }
        else if (!parsed.FromEventTemplate && !MentionsMe(text))
        {
            // "Your bet is carried onto the next hand" has no name. Only local
            // language that clearly refers to us, not another player's bet.
            if (!RecognitionText.ContainsPhrase(text, "your") ||
                !string.IsNullOrWhiteSpace(FindOtherName(text)))
            {
                return;
            }
        }

        // Carries OriginalAmount, which a double does not raise. A 1,000 bet doubled to 2,000
        // therefore carries 1,000. The check just above still looks at the current Amount.
        var remembered = FindLocalRoundBettor();
        if (remembered is null || remembered.Amount <= 0)
        {
            state.AddLog("could not carry bet: local wager is unknown", parsed.Kind, isMe: true);
            return;
        }

        carriedBet = new RoundBettor(remembered.Name, remembered.World, remembered.OriginalAmount);
        state.AddLog($"carrying {remembered.OriginalAmount:N0} into the next hand", parsed.Kind, isMe: true);
    }

    /// <summary>
    /// Starts a fresh recognition round and clears the round's bettors. It then re-books any
    /// carried bet once as a new bet. The carried bet is cleared even when recognition rejects it.
    /// </summary>
    private bool StartRecognitionRound()
    {
        if (!state.StartNewRound())
            return false;
        recognition.StartRound();
        roundBettors.Clear();
        var carried = carriedBet;
        carriedBet = null;
        if (carried is not null && recognition.TryAcceptBet(carried.Name, carried.World))
        {
            stats.RecordBet(carried.Name, carried.World, carried.Amount);
            RememberRoundBettor(carried.Name, carried.World, carried.Amount);
            state.NoteKnownPlayer(carried.Name);
            state.Bet = carried.Amount;
            state.AddLog($"carried bet {carried.Amount:N0}", DealerMessageKind.BetCarryOver, isMe: true);
            StatsChanged?.Invoke();
        }
        return true;
    }

    /// <summary>
    /// A bettor matches on name, and on world unless either world is blank. A match gets both
    /// amounts overwritten and a blank world filled in. Otherwise a new bettor is added.
    /// </summary>
    private void RememberRoundBettor(string name, string world, long amount)
    {
        foreach (var bettor in roundBettors)
        {
            if (RecognitionText.IdentityEquals(bettor.Name, name) &&
                (string.IsNullOrWhiteSpace(bettor.World) ||
                 string.IsNullOrWhiteSpace(world) ||
                 RecognitionText.IdentityEquals(bettor.World, world)))
            {
                bettor.Amount = amount;
                bettor.OriginalAmount = amount;
                if (string.IsNullOrWhiteSpace(bettor.World))
                    bettor.World = world;
                return;
            }
        }
        roundBettors.Add(new RoundBettor(name, world, amount));
    }

    /// <summary>
    /// Searches the round's bettors newest first. It then falls back to stats players with a
    /// positive last bet, preferring the table's current bet as the amount, and finally to the
    /// current bet under the first of MyNames. Fallback objects are new and not added to
    /// roundBettors, so changes made to them are not kept there.
    /// </summary>
    private RoundBettor? FindLocalRoundBettor()
    {
        for (var index = roundBettors.Count - 1; index >= 0; index--)
        {
            if (IsMe(roundBettors[index].Name))
                return roundBettors[index];
        }

        foreach (var player in stats.Players.Values)
        {
            if (IsMe(player.Name) && player.LastBet > 0)
                return new RoundBettor(player.Name, player.World, state.Bet ?? player.LastBet);
        }

        if (state.Bet is { } stateBet && stateBet > 0)
        {
            foreach (var name in MyNames())
                return new RoundBettor(name, string.Empty, stateBet);
        }

        return null;
    }

    /// <summary>
    /// Recognition accepts one result per name, world and hand index in a round. The stake is the
    /// last bet that stats recorded for that player.
    /// </summary>
    private void HandleResultEntry(ParsedMessage parsed)
    {
        state.AdvancePhase(TablePhase.Results);
        if (!recognition.TryAcceptResult(parsed.EntryName, parsed.EntryWorld, parsed.HandIndex, isSummary: false))
        {
            state.AddLog($"ignored duplicate result for {parsed.EntryName}",
                parsed.Kind, IsMe(parsed.EntryName));
            return;
        }

        var mine = IsMe(parsed.EntryName);
        var stake = stats.GetOrAdd(parsed.EntryName, parsed.EntryWorld).LastBet;
        var netChange = parsed.Amount;
        // The player's surrendered hand with no stated figure nets minus half the stake. Integer
        // division means a stake of 1,001 nets -500.
        if (mine && netChange is null && parsed.Outcome == RoundOutcome.Loss &&
            HasSurrenderedHand(parsed.HandIndex))
        {
            // A surrendered hand without a stated figure loses half the stake.
            netChange = -(stake / 2);
        }

        stats.RecordResult(parsed.EntryName, parsed.EntryWorld, parsed.Outcome, parsed.PlayerTotal ?? 0, netChange);
        state.NoteKnownPlayer(parsed.EntryName);
        // The net is shown with its sign, for example +1,500 or -500, and a zero net is shown as
        // 0.
        state.AddLog($"{parsed.EntryName}: {parsed.Outcome}" +
            (netChange is { } change ? $" ({change:+#,##0;-#,##0;0})" : string.Empty),
            parsed.Kind, isMe: mine);
        if (mine)
        {
            // Without a stated figure, a win or blackjack nets the stake, a loss or bust loses it,
            // and any other outcome nets zero. The bank is only adjusted when that figure is not
            // zero.
            var effectiveNet = netChange ?? parsed.Outcome switch
            {
                RoundOutcome.Win or RoundOutcome.Blackjack => stake,
                RoundOutcome.Loss or RoundOutcome.Bust => -stake,
                _ => 0L
            };
            stats.RecordMyRound(parsed.PlayerTotal ?? 0, DealerFinalTotal(), parsed.Outcome, stake, effectiveNet);
            state.NoteMyOutcome(parsed.Outcome, effectiveNet, parsed.PlayerTotal ?? MyFinalTotal(), DealerFinalTotal());
            if (effectiveNet != 0)
            {
                stats.Bank.Apply(BankEventKind.RoundResult, effectiveNet, $"round result: {parsed.Outcome}");
            }
        }
        StatsChanged?.Invoke();
    }

    /// <summary>
    /// Summary names carry no world and no hand index, so recognition dedupes them by name alone.
    /// The player's totals come from the active hand rather than the line.
    /// </summary>
    private void HandleResultSummary(ParsedMessage parsed)
    {
        state.AdvancePhase(TablePhase.Results);
        foreach (var group in parsed.ResultGroups)
        {
            foreach (var name in group.Names)
            {
                if (!recognition.TryAcceptResult(name, string.Empty, null, isSummary: true))
                    continue;

                var stake = stats.GetOrAdd(name, string.Empty).LastBet;
                var mine = IsMe(name);
                // A group's figure holds for every member; without one, a lost
                // member who surrendered takes exactly half.
                var netChange = group.Amount;
                // With no hand index, any surrendered hand of the player qualifies for the
                // half-stake loss.
                if (mine && netChange is null && group.Outcome == RoundOutcome.Loss && HasSurrenderedHand())
                    netChange = -(stake / 2);
                stats.RecordResult(name, string.Empty, group.Outcome, 0, netChange);
                state.NoteKnownPlayer(name);
                state.AddLog($"{name}: {group.Outcome}" +
                    (netChange is { } change ? $" ({change:+#,##0;-#,##0;0})" : string.Empty),
                    parsed.Kind, isMe: mine);
                if (mine)
                {
                    var effectiveNet = netChange ?? group.Outcome switch
                    {
                        RoundOutcome.Win or RoundOutcome.Blackjack => stake,
                        RoundOutcome.Loss or RoundOutcome.Bust => -stake,
                        _ => 0L
                    };
                    stats.RecordMyRound(MyFinalTotal(), DealerFinalTotal(), group.Outcome, stake, effectiveNet);
                    state.NoteMyOutcome(group.Outcome, effectiveNet, MyFinalTotal(), DealerFinalTotal());
                    if (effectiveNet != 0)
                        stats.Bank.Apply(BankEventKind.RoundResult, effectiveNet, $"round result: {group.Outcome}");
                }
            }
        }
        StatsChanged?.Invoke();
    }

    /// <summary>
    /// A null index matches a surrendered hand at any index; otherwise only the hand with that
    /// index is checked.
    /// </summary>
    private bool HasSurrenderedHand(int? handIndex = null)
    {
        foreach (var hand in state.Hands)
        {
            if ((handIndex is null || hand.Index == handIndex.Value) &&
                hand.Outcome == HandOutcome.Surrendered)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Known dealer cards take precedence over an announced point total. With neither, the total is
    /// 0.
    /// </summary>
    private int DealerFinalTotal()
    {
        if (state.DealerCards.Count > 0)
            return HandMath.Best(state.DealerCards);
        return state.DealerAnnouncedPoints ?? 0;
    }

    /// <summary>
    /// Uses the best total of the active hand view, or 0 when there is no active hand.
    /// </summary>
    private int MyFinalTotal() => state.ActiveHandView?.Best ?? 0;

    // --- Trade capture -----------------------------------------------------

    private bool HandleTradeLine(string text, IReadOnlyList<string>? payloadIdentities = null)
    {
        // A null result means the line is no trade, and OnChatMessage goes on to dealer handling.
        // Trade kinds not listed in the switch also return false and fall through the same way.
        var trade = DealerChatParser.ParseTradeOnly(text);
        if (trade is null)
            return false;

        lock (state.Gate)
        {
            state.AddSniffer(new SniffEntry { Text = text, Kind = trade.Kind, Detail = Describe(trade) });
            switch (trade.Kind)
            {
                case DealerMessageKind.TradePartner:
                    // The trade partner's time stamp starts the 60-second window that
                    // ApplyTradeGil checks.
                    tradePartner = PreferredTradePartner(trade.EntryName, payloadIdentities);
                    tradePartnerAt = DateTime.Now;
                    return true;
                case DealerMessageKind.TradeCommit:
                case DealerMessageKind.TradeCancel:
                    tradePartner = string.Empty;
                    tradePartnerAt = DateTime.MinValue;
                    return true;
                case DealerMessageKind.TradeGilOut:
                    ApplyTradeGil(trade.Amount ?? 0, handedOver: true);
                    return true;
                case DealerMessageKind.TradeGilIn:
                    ApplyTradeGil(trade.Amount ?? 0, handedOver: false);
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Prefers a payload identity that matches the trusted dealer, and falls back to the name
    /// parsed from the text.
    /// </summary>
    private string PreferredTradePartner(string? parsedName, IReadOnlyList<string>? payloadIdentities)
    {
        if (payloadIdentities is not null)
        {
            foreach (var identity in payloadIdentities)
            {
                if (MatchesTrustedDealer(identity))
                    return identity;
            }
        }
        return parsedName!;
    }

    /// <summary>
    /// Amounts of zero or less are ignored; a trade line without a figure arrives here as 0.
    /// </summary>
    private void ApplyTradeGil(long amount, bool handedOver)
    {
        if (amount <= 0)
            return;

        var partner = string.IsNullOrWhiteSpace(tradePartner) ? "unknown partner" : tradePartner;
        // Only a recent trade opened with the trusted dealer counts; any other
        // trade is not ours to book.
        if (!HasTrustedDealer() || string.IsNullOrWhiteSpace(tradePartner) ||
            DateTime.Now - tradePartnerAt > TimeSpan.FromSeconds(60) ||
            !MatchesTrustedTradePartner(tradePartner))
        {
            state.AddLog($"ignored trade with {partner}", DealerMessageKind.TradeCommit);
            return;
        }

        // Gil handed over is applied as a Deposit with a positive amount. Gil received is applied
        // as a Payout with the amount negated.
        if (handedOver)
        {
            stats.Bank.Apply(BankEventKind.Deposit, amount, $"handed over to {partner}");
            state.AddLog($"traded {amount:N0} to {partner}", DealerMessageKind.TradeGilOut, isMe: true);
        }
        else
        {
            stats.Bank.Apply(BankEventKind.Payout, -amount, $"received from {partner}");
            state.AddLog($"received {amount:N0} from {partner}", DealerMessageKind.TradeGilIn, isMe: true);
        }
        StatsChanged?.Invoke();
    }

    /// <summary>
    /// First tries the strict identity match, then the PlayerIdentityEquals comparison against the
    /// filter and then the selected dealer name.
    /// </summary>
    private bool MatchesTrustedTradePartner(string name)
    {
        if (MatchesTrustedDealer(name))
            return true;
        if (!string.IsNullOrWhiteSpace(configuration.DealerNameFilter) &&
            RecognitionText.PlayerIdentityEquals(configuration.DealerNameFilter, name))
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(state.DealerName) &&
            RecognitionText.PlayerIdentityEquals(state.DealerName, name);
    }

    private void HandleDiceRoll(ParsedMessage parsed)
    {
        // Rolls outside 1 to 13 are dropped silently. Rolls that arrive when no card is due are
        // logged as ignored and change nothing else.
        if (parsed.DiceValue is not { } roll || roll is < 1 or > 13)
            return;
        if (!state.IsDiceExpected)
        {
            // No card is due right now - don't let a stray roll move the table.
            state.AddLog($"ignored unexpected dice roll {roll}", parsed.Kind);
            return;
        }

        var card = new Card(roll, CardSuit.Unknown);
        // The expectation is refreshed before the card is placed, using the DiceGoTo target that
        // was set beforehand.
        state.RefreshDiceExpectation();

        switch (state.DiceGoTo)
        {
            case DealTarget.Me:
                if (state.Phase < TablePhase.InitialDeal)
                    state.AdvancePhase(TablePhase.InitialDeal);
                var hand = state.GetHand(state.ActiveHand);
                // A card is added only to an open hand. A roll meant for a closed hand is dropped.
                if (hand.Outcome != HandOutcome.Open)
                    break;
                hand.Cards.Add(card);
                // A doubled hand takes exactly one card. It is closed as Busted when the best
                // total exceeds 21 and as Stood otherwise, after which play moves to the next open
                // hand and no further rolls are routed.
                if (hand.AwaitingDoubleCard)
                {
                    hand.AwaitingDoubleCard = false;
                    hand.Outcome = HandMath.Best(hand.Cards) > 21 ? HandOutcome.Busted : HandOutcome.Stood;
                    state.IsMyTurn = false;
                    state.ClearOffers();
                    state.AdvanceToNextOpenHand();
                    state.DiceGoTo = DealTarget.Nobody;
                }
                break;

            case DealTarget.Dealer:
                if (state.DealerIsPlaying || state.Phase >= TablePhase.PlayerTurns)
                    state.AdvancePhase(TablePhase.DealerTurn);
                else
                    state.AdvancePhase(TablePhase.InitialDeal);
                // A card for the dealer replaces any announced point total, since the cards now
                // stand for the dealer's hand.
                state.DealerCards.Add(card);
                state.DealerAnnouncedPoints = null;
                break;
        }
    }

    private void HandleDealingAnnouncement(ParsedMessage parsed, string text)
    {
        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();
        // Whether the dealer was already playing is captured before the phase moves to the initial
        // deal, so the dealer branch can return to the dealer's turn.
        var dealerIsAlreadyPlaying = state.DealerIsPlaying ||
            state.Phase >= TablePhase.PlayerTurns;
        state.AdvancePhase(TablePhase.InitialDeal);
        if (!string.IsNullOrWhiteSpace(parsed.SubjectName))
            state.NoteName(parsed.SubjectName);
        var subject = parsed.SubjectName ?? string.Empty;
        if (parsed.MentionsDealerSubject || LooksLikeDealer(subject))
        {
            state.DealerIsPlaying = dealerIsAlreadyPlaying;
            if (dealerIsAlreadyPlaying)
                state.AdvancePhase(TablePhase.DealerTurn);
            state.DiceGoTo = DealTarget.Dealer;
        }
        else
        {
            // With a named subject, the deal is ours only when the subject is one of the player's
            // names; with no subject, the text has to mention the player.
            var mine = !string.IsNullOrWhiteSpace(subject)
                ? IsMe(subject)
                : MentionsMe(text);
            state.DiceGoTo = mine ? DealTarget.Me : DealTarget.OtherPlayer;
            state.DealerIsPlaying = false;
            if (mine)
            {
                // The hand index defaults to 1 and is clamped to at least 1. A deal to hand 1
                // clears every hand and the uncertain-cards flag, while a higher index only
                // creates or selects that hand.
                var handIndex = parsed.HandIndex ?? 1;
                if (handIndex < 1)
                    handIndex = 1;
                if (handIndex == 1)
                {
                    // A fresh deal: first hand of a new round or a re-deal.
                    state.Hands.Clear();
                    state.CardsUncertain = false;
                }
                state.ActiveHand = handIndex;
                state.GetHand(handIndex);
            }
        }
    }

    private void HandleSplit(ParsedMessage parsed, string text)
    {
        if (!IsAboutMe(parsed, text))
            return;

        state.AdvancePhase(TablePhase.PlayerTurns);
        var original = state.GetHand(state.ActiveHand);
        // With exactly two cards known, the second card moves to the next hand. Otherwise only an
        // empty entry is created for that hand. Both announced totals are cleared, since neither
        // still describes its hand.
        if (original.Cards.Count == 2)
        {
            var part = state.GetHand(state.ActiveHand + 1);
            part.Replace([original.Cards[1]]);
            part.AnnouncedTotal = null;
            original.Replace([original.Cards[0]]);
        }
        else
        {
            // No cards known yet: the upcoming split hand still needs an entry.
            state.GetHand(state.ActiveHand + 1);
        }
        original.AnnouncedTotal = null;
        state.DiceGoTo = DealTarget.Me;
        state.AddLog("split into two hands", DealerMessageKind.SplitAnnouncement, isMe: true);
    }

    private void HandlePlayerDouble(ParsedMessage parsed, string text)
    {
        // Another player's double ends the player's turn and routes the coming rolls to that
        // player.
        if (!IsAboutMe(parsed, text))
        {
            state.AdvancePhase(TablePhase.PlayerTurns);
            state.IsMyTurn = false;
            state.DiceGoTo = DealTarget.OtherPlayer;
            state.ClearOffers();
            state.AddLog(Trim(text), parsed.Kind);
            return;
        }

        state.AdvancePhase(TablePhase.PlayerTurns);
        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        var hand = state.GetHand(handIndex);
        // Only the first double on a hand raises the wager. The stated amount is preferred;
        // otherwise the current bet is doubled, so a 500 bet becomes 1,000.
        if (!hand.DoubledDown)
        {
            hand.DoubledDown = true;

            // A double doubles the wager, so raising the player's remembered
            // bet keeps the tracked amount accurate.
            long? doubled = null;
            if (parsed.Amount is > 0)
                doubled = parsed.Amount;
            else if (state.Bet is > 0)
                doubled = state.Bet * 2;

            if (doubled is > 0)
            {
                state.Bet = doubled;
                var carried = FindLocalRoundBettor();
                if (carried is not null)
                {
                    carried.Amount = doubled.Value;
                    stats.UpdateCurrentBet(carried.Name, carried.World, doubled.Value);
                    StatsChanged?.Invoke();
                }
            }
        }
        // Flagging the hand makes the next roll routed to the player close it in HandleDiceRoll.
        hand.AwaitingDoubleCard = true;
        state.ActiveHand = handIndex;
        state.DealerIsPlaying = false;
        state.IsMyTurn = true;
        state.DiceGoTo = DealTarget.Me;
        state.ClearOffers();
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
    }

    private void HandlePlayerSurrender(ParsedMessage parsed, string text)
    {
        if (!IsAboutMe(parsed, text))
            return;

        state.AdvancePhase(TablePhase.PlayerTurns);
        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        var hand = state.GetHand(handIndex);
        // The Surrendered outcome is what later lets result handling apply the half-stake loss.
        hand.Outcome = HandOutcome.Surrendered;
        hand.AwaitingDoubleCard = false;
        state.ActiveHand = handIndex;
        state.IsMyTurn = false;
        state.ClearOffers();
        state.AdvanceToNextOpenHand();
        // Once every hand is resolved no more rolls are routed; otherwise DiceGoTo is left for the
        // next open hand.
        if (AllPlayerHandsResolved())
            state.DiceGoTo = DealTarget.Nobody;
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
    }

    private void HandlePlayerStand(ParsedMessage parsed, string text)
    {
        if (!IsAboutMe(parsed, text))
            return;

        state.AdvancePhase(TablePhase.PlayerTurns);
        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        var hand = state.GetHand(handIndex);
        // Stated cards replace the stored ones. A stated total is then checked against the cards,
        // and VerifyHand drops the cards when the two disagree.
        if (parsed.PlayerCards.Count > 0)
            hand.Replace(parsed.PlayerCards);
        if (parsed.PlayerTotal is not null)
        {
            hand.AnnouncedTotal = parsed.PlayerTotal;
            hand.AnnouncedSoft = parsed.PlayerSoftAce;
            VerifyHand(hand);
        }
        hand.Outcome = HandOutcome.Stood;
        hand.AwaitingDoubleCard = false;
        state.IsMyTurn = false;
        state.ClearOffers();
        state.ActiveHand = handIndex;
        state.AdvanceToNextOpenHand();
        if (AllPlayerHandsResolved())
            state.DiceGoTo = DealTarget.Nobody;
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
    }

    /// <summary>
    /// A hit on the dealer starts the dealer's turn. A hit on anyone else records that player as
    /// the current turn and routes rolls to the player or to the other player.
    /// </summary>
    private void HandleHitAnnouncement(ParsedMessage parsed, string text)
    {
        var subject = parsed.SubjectName ?? string.Empty;
        if (parsed.MentionsDealerSubject || LooksLikeDealer(subject))
        {
            state.AdvancePhase(TablePhase.DealerTurn);
            state.DealerIsPlaying = true;
            state.IsMyTurn = false;
            state.DiceGoTo = DealTarget.Dealer;
            state.ClearOffers();
            state.AddLog(Trim(text), parsed.Kind);
        }
        else
        {
            state.AdvancePhase(TablePhase.PlayerTurns);
            state.NoteName(subject);
            state.CurrentTurnName = subject;
            // A named subject decides by name. An unnamed hit falls back to IsAboutMe, which
            // counts it as the player's when it is already their turn.
            var mine = !string.IsNullOrWhiteSpace(subject)
                ? IsMe(subject)
                : IsAboutMe(parsed, text);
            state.DealerIsPlaying = false;
            state.IsMyTurn = mine;
            state.DiceGoTo = mine ? DealTarget.Me : DealTarget.OtherPlayer;
            state.ClearOffers();
            state.AddLog(Trim(text), parsed.Kind, isMe: mine);
        }
    }

    /// <summary>
    /// Cards that disagree with the announced total are discarded. The uncertain flag stays set
    /// until a fresh deal to hand 1 clears it.
    /// </summary>
    private void VerifyHand(HandView hand)
    {
        if (hand.CardsAgreeWithAnnounced()) return;
        // We missed cards - discard our set and keep listening rather than guess.
        hand.Cards.Clear();
        state.CardsUncertain = true;
    }

    private void ApplyDealerTotal(ParsedMessage parsed)
    {
        // In the dealer's turn the total sits in the player slot of its stand line.
        if (parsed.DealerTotal is not null || (state.DealerIsPlaying && parsed.PlayerTotal is not null))
            ApplyDealerTotal(parsed.DealerTotal ?? parsed.PlayerTotal!.Value);
    }

    /// <summary>
    /// Records the stated total and keeps the dealer's cards when either their raw sum or their
    /// best total equals it. Otherwise the cards are cleared and the total is kept as announced
    /// points. With no cards, only the points are stored.
    /// </summary>
    private void ApplyDealerTotal(int total)
    {
        // The announced total wins; cards that disagree with it are dropped.
        state.DealerAnnouncedTotal = total;
        if (state.DealerCards.Count == 0)
        {
            state.DealerAnnouncedPoints = total;
            return;
        }

        var (sum, hasAce) = HandMath.Sum(state.DealerCards);
        if (sum == total || HandMath.Best(sum, hasAce) == total)
            return;
        state.DealerCards.Clear();
        state.DealerAnnouncedPoints = total;
    }

    /// <summary>
    /// A name counts as the dealer when it contains the word "dealer", equals a known alias, or
    /// equals the selected dealer name.
    /// </summary>
    private bool LooksLikeDealer(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (RecognitionText.ContainsPhrase(name, "dealer")) return true;
        foreach (var alias in AllDealerAliases())
        {
            if (RecognitionText.IdentityEquals(name, alias)) return true;
        }
        return !string.IsNullOrWhiteSpace(state.DealerName) && RecognitionText.IdentityEquals(state.DealerName, name);
    }

    private void HandleTurnAnnouncement(ParsedMessage parsed, string text)
    {
        // A turn announcement can open a round when the last one is over or none has started.
        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();

        var subject = parsed.SubjectName ?? string.Empty;
        if (parsed.MentionsDealerSubject || LooksLikeDealer(subject))
        {
            state.AdvancePhase(TablePhase.DealerTurn);
            state.DealerIsPlaying = true;
            state.DiceGoTo = DealTarget.Dealer;
            state.IsMyTurn = false;
            state.ClearOffers();
            state.CurrentTurnName = "Dealer";
            state.AddLog("Dealer's turn", parsed.Kind);
            return;
        }

        // A player's turn also ends any dealer play that the table had assumed.
        state.DealerIsPlaying = false;
        state.AdvancePhase(TablePhase.PlayerTurns);
        state.CurrentTurnName = subject;
        state.NoteName(subject);
        var mine = !string.IsNullOrWhiteSpace(subject) ? IsMe(subject) : MentionsMe(text);
        state.IsMyTurn = mine;
        state.DiceGoTo = mine ? DealTarget.Me : DealTarget.OtherPlayer;
        if (mine)
        {
            // "your turn to play hand 2" says which of our hands is in play.
            if (parsed.HandIndex is { } playingHand && playingHand >= 1)
                state.ActiveHand = playingHand;
        }
        // Another player's turn clears the offers and records their name as the last unclaimed
        // one.
        if (!mine)
        {
            state.ClearOffers();
            if (!string.IsNullOrWhiteSpace(subject))
                state.LastUnclaimedName = subject;
        }
        state.AddLog((string.IsNullOrWhiteSpace(subject) ? "Someone" : subject) + "'s turn", parsed.Kind, mine);
    }

    private void HandlePrompt(ParsedMessage parsed, string text)
    {
        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();

        // PromptsSeen counts every prompt handled here, while PromptsForMe counts only the
        // player's.
        state.PromptsSeen++;
        // Dealer cards follow the player card in the same line, so apply both
        // from one parse before moving on.
        ApplyDealerCards(parsed);
        state.AdvancePhase(TablePhase.PlayerTurns);

        var named = !string.IsNullOrWhiteSpace(parsed.SubjectName);
        bool mine;
        if (named)
        {
            state.NoteName(parsed.SubjectName);
            mine = IsMe(parsed.SubjectName);
            if (!mine)
                state.LastUnclaimedName = parsed.SubjectName;
        }
        else
        {
            // An unnamed prompt is taken as ours only when no turn is
            // currently held by us and no one else has been named for it.
            mine = MentionsMe(text) || (configuration.AcceptUnnamedPrompts &&
                !(state.IsMyTurn && !state.DealerIsPlaying) &&
                string.IsNullOrWhiteSpace(state.CurrentTurnName));
        }

        if (!mine)
        {
            state.IsMyTurn = false;
            state.DiceGoTo = DealTarget.OtherPlayer;
            state.ClearOffers();
            state.AddLog("Prompt for " + (named ? parsed.SubjectName : state.CurrentTurnName), parsed.Kind);
            return;
        }

        // The hand index falls back to the active hand and is clamped to at least 1. The hand is
        // then reopened and marked as the only active hand.
        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        if (handIndex < 1)
            handIndex = 1;
        state.ActiveHand = handIndex;
        var hand = state.GetHand(handIndex);
        if (parsed.PlayerCards.Count > 0)
            hand.Replace(parsed.PlayerCards);
        if (parsed.PlayerTotal is not null)
        {
            hand.AnnouncedTotal = parsed.PlayerTotal;
            hand.AnnouncedSoft = parsed.PlayerSoftAce;
            VerifyHand(hand);
        }
        hand.Outcome = HandOutcome.Open;
        foreach (var view in state.Hands)
            view.IsActive = view.Index == handIndex;

        // The offers are copied from the parse as a whole set, so an offer missing from this
        // prompt is switched off.
        state.OffersHit = parsed.OffersHit;
        state.OffersStand = parsed.OffersStand;
        state.OffersDouble = parsed.OffersDouble;
        state.OffersSplit = parsed.OffersSplit;
        state.OffersSurrender = parsed.OffersSurrender;
        state.IsMyTurn = true;
        state.DiceGoTo = DealTarget.Me;
        state.LastPrompt = DateTime.Now;
        state.PromptsForMe++;
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
        // The event is raised last, after the cards, offers and turn flags are set, so subscribers
        // see the finished state.
        MyTurnStarted?.Invoke();
    }

    private void HandlePlayerHand(ParsedMessage parsed, string text)
    {
        // While the dealer is playing, a hand line describes the dealer's cards, whatever name it
        // carries.
        if (state.DealerIsPlaying)
        {
            state.AdvancePhase(TablePhase.DealerTurn);
            ApplyCardsAsDealer(parsed);
            state.AddLog(Trim(text), parsed.Kind);
            return;
        }

        if (!IsAboutMe(parsed, text))
            return;

        if (state.RoundOver || state.Phase == default)
            StartRecognitionRound();

        // Phases before the initial deal move up to it, and later phases move to player turns. A
        // line during the initial deal leaves the phase as it is.
        if (state.Phase < TablePhase.InitialDeal)
            state.AdvancePhase(TablePhase.InitialDeal);
        else if (state.Phase > TablePhase.InitialDeal)
            state.AdvancePhase(TablePhase.PlayerTurns);

        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        var hand = state.GetHand(handIndex);
        if (parsed.PlayerCards.Count > 0)
            hand.Replace(parsed.PlayerCards);
        if (parsed.PlayerTotal is not null)
        {
            hand.AnnouncedTotal = parsed.PlayerTotal;
            hand.AnnouncedSoft = parsed.PlayerSoftAce;
            VerifyHand(hand);
        }
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
    }

    private void HandleBust(ParsedMessage parsed, string text)
    {
        // A bust belongs to the dealer when the line names the dealer or the dealer is already
        // playing. Only otherwise is it tested against the player.
        if (parsed.MentionsDealerSubject || state.DealerIsPlaying)
        {
            state.AdvancePhase(TablePhase.DealerTurn);
            ApplyCardsAsDealer(parsed);
            state.AddLog(Trim(text), parsed.Kind);
            return;
        }

        if (!IsAboutMe(parsed, text))
            return;

        state.AdvancePhase(TablePhase.PlayerTurns);
        var handIndex = parsed.HandIndex ?? state.ActiveHand;
        var hand = state.GetHand(handIndex);
        if (parsed.PlayerCards.Count > 0)
            hand.Replace(parsed.PlayerCards);
        hand.Outcome = HandOutcome.Busted;
        hand.AwaitingDoubleCard = false;
        state.IsMyTurn = false;
        state.ClearOffers();
        state.ActiveHand = handIndex;
        state.AdvanceToNextOpenHand();
        if (AllPlayerHandsResolved())
            state.DiceGoTo = DealTarget.Nobody;
        state.AddLog(Trim(text), parsed.Kind, isMe: true);
    }

    /// <summary>
    /// No hands counts as unresolved, so the dealer's turn and dice routing are not triggered
    /// before any hand exists.
    /// </summary>
    private bool AllPlayerHandsResolved()
    {
        if (state.Hands.Count == 0)
            return false;
        foreach (var hand in state.Hands)
        {
            if (hand.Outcome == HandOutcome.Open)
                return false;
        }
        return true;
    }

    private void ApplyDealerCards(ParsedMessage parsed)
    {
        if (parsed.DealerCards.Count > 0)
        {
            // Fewer dealer cards than are stored, while the dealer is not playing, is taken as a
            // new deal, so a fresh round starts first. For example, one card shown after two were
            // stored.
            if (parsed.DealerCards.Count < state.DealerCards.Count && !state.DealerIsPlaying)
                StartRecognitionRound();
            state.DealerCards.Clear();
            state.DealerCards.AddRange(parsed.DealerCards);
            state.DealerAnnouncedPoints = null;
        }
        else if (parsed.DealerTotal is { } total)
        {
            ApplyDealerTotal(total);
        }
    }

    private void ApplyCardsAsDealer(ParsedMessage parsed)
    {
        // Dealer-slot cards are preferred over player-slot ones. With no cards, a total sets only
        // the announced points, leaving DealerAnnouncedTotal and any stored cards as they are.
        var cards = parsed.DealerCards.Count > 0 ? parsed.DealerCards : parsed.PlayerCards;
        if (cards.Count > 0)
        {
            state.DealerCards.Clear();
            state.DealerCards.AddRange(cards);
            state.DealerAnnouncedPoints = null;
        }
        else
        {
            var total = parsed.DealerTotal ?? parsed.PlayerTotal;
            if (total is not null)
                state.DealerAnnouncedPoints = total;
        }
    }

    // --- Recognition --------------------------------------------------------

    private bool IsAboutMe(ParsedMessage parsed, string text)
    {
        if (!string.IsNullOrWhiteSpace(parsed.SubjectName))
            return IsMe(parsed.SubjectName);
        if (MentionsMe(text))
            return true;
        return state.Phase == TablePhase.PlayerTurns && state.IsMyTurn && !state.DealerIsPlaying;
    }

    /// <summary>
    /// With replay names present, only those names and the configured aliases are yielded, and the
    /// logged-in character is never read. Otherwise the character name is used when the player
    /// state is loaded, followed by the aliases.
    /// </summary>
    public IEnumerable<string> MyNames()
    {
        if (replayPlayerNames.Count > 0)
        {
            foreach (var replayName in replayPlayerNames)
            {
                if (string.IsNullOrWhiteSpace(replayName))
                    continue;
                yield return replayName;
                // With MatchFirstName on, the first word is also yielded, but only when it is at
                // least two characters long. For a name "First Last", both "First Last" and
                // "First" are returned.
                if (configuration.MatchFirstName)
                {
                    var replaySpace = replayName.IndexOf(' ');
                    if (replaySpace > 1)
                    {
                        yield return replayName[..replaySpace];
                        // When the first word normalises to "i m" and text follows the space,
                        // everything after the space is yielded as a name too.
                        if (RecognitionText.NormaliseWords(replayName[..replaySpace]) == "i m" &&
                            replaySpace + 1 < replayName.Length)
                        {
                            yield return replayName[(replaySpace + 1)..];
                        }
                    }
                }
            }
            foreach (var alias in configuration.Aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                    yield return alias;
            }
            yield break;
        }

        var character = Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : null;
        if (!string.IsNullOrWhiteSpace(character))
        {
            yield return character;
            if (configuration.MatchFirstName)
            {
                var space = character.IndexOf(' ');
                if (space > 1)
                {
                    yield return character[..space];
                    if (RecognitionText.NormaliseWords(character[..space]) == "i m" &&
                        space + 1 < character.Length)
                        yield return character[(space + 1)..];
                }
            }
        }
        foreach (var alias in configuration.Aliases)
        {
            if (!string.IsNullOrWhiteSpace(alias))
                yield return alias;
        }
    }

    /// <summary>
    /// Blank names never match. Every candidate from MyNames is compared with IdentityEquals.
    /// </summary>
    public bool IsMe(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        foreach (var candidate in MyNames())
        {
            if (RecognitionText.IdentityEquals(candidate, name))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Names shorter than three characters are skipped, so a two-letter alias can satisfy IsMe but
    /// never MentionsMe.
    /// </summary>
    public bool MentionsMe(string text)
    {
        foreach (var name in MyNames())
        {
            if (name.Length >= 3 && RecognitionText.ContainsPhrase(text, name))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first seen name that is not the player's and appears in the text, or an empty
    /// string when there is none.
    /// </summary>
    private string FindOtherName(string text)
    {
        foreach (var name in state.SeenNames)
        {
            if (!IsMe(name) && RecognitionText.ContainsPhrase(text, name))
                return name;
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds the sniffer detail from the non-empty parse fields only. Offers are shown as the
    /// letters H, S, D, P and U for hit, stand, double, split and surrender.
    /// </summary>
    private static string Describe(ParsedMessage parsed)
    {
        var parts = new List<string>();
        if (parsed.PlayerCards.Count > 0)
            parts.Add("you=" + string.Join(" ", parsed.PlayerCards));
        if (parsed.DealerCards.Count > 0)
            parts.Add("dealer=" + string.Join(" ", parsed.DealerCards));
        if (parsed.PlayerTotal is not null)
            parts.Add($"yourTotal={parsed.PlayerTotal}{(parsed.PlayerSoftAce ? " (soft)" : string.Empty)}");
        if (parsed.DealerTotal is not null)
            parts.Add($"dealerTotal={parsed.DealerTotal}{(parsed.DealerSoftAce ? " (soft)" : string.Empty)}");
        if (parsed.HandIndex is not null)
            parts.Add($"hand={parsed.HandIndex}");
        if (parsed.HasAnyOffer)
        {
            var offers = string.Empty;
            if (parsed.OffersHit)
                offers += "H";
            if (parsed.OffersStand)
                offers += "S";
            if (parsed.OffersDouble)
                offers += "D";
            if (parsed.OffersSplit)
                offers += "P";
            if (parsed.OffersSurrender)
                offers += "U";
            parts.Add("offers=" + offers);
        }
        if (!string.IsNullOrWhiteSpace(parsed.SubjectName))
            parts.Add("subject=" + parsed.SubjectName);
        if (!string.IsNullOrWhiteSpace(parsed.EntryName))
            parts.Add("name=" + parsed.EntryName + (string.IsNullOrWhiteSpace(parsed.EntryWorld) ? string.Empty : "@" + parsed.EntryWorld));
        if (parsed.Outcome != RoundOutcome.Unknown)
            parts.Add($"outcome={parsed.Outcome}");
        if (parsed.Amount is not null)
            parts.Add($"amount={parsed.Amount}");
        // The bet is listed only when it differs from the amount, so a single figure is not shown
        // twice.
        if (parsed.BetAmount is not null && parsed.BetAmount != parsed.Amount)
            parts.Add($"bet={parsed.BetAmount}");
        if (parsed.FromEventTemplate)
            parts.Add("profile event");
        if (parsed.DiceValue is not null)
            parts.Add($"roll={parsed.DiceValue}");
        if (!string.IsNullOrWhiteSpace(parsed.DealerAliasHint))
            parts.Add($"dealerAliasHint={parsed.DealerAliasHint}" +
                (parsed.DealerAliasHintConfident ? " (structural)" : " (unconfirmed)"));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Trims the text and cuts anything over 110 characters to 108 characters plus an ellipsis,
    /// giving 109 characters in all.
    /// </summary>
    private static string Trim(string text)
    {
        var clean = text.Trim();
        return clean.Length > 110 ? clean[..108] + "…" : clean;
    }

    /// <summary>
    /// Amount is the current wager and is raised by a double. OriginalAmount is the last recorded
    /// bet and is what a carry-over re-books.
    /// </summary>
    private sealed class RoundBettor(string name, string world, long amount)
    {
        public string Name { get; } = name;
        public string World { get; set; } = world;
        public long Amount { get; set; } = amount;
        public long OriginalAmount { get; set; } = amount;
    }
}
