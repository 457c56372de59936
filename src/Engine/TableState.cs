namespace BlackjackSolver.Engine;

/// <summary>
/// The engine's picture of one table, filled in as events arrive.
/// </summary>
public sealed class TableState
{
    /// <summary>
    /// Caps the shown log; AddLog drops the oldest entries beyond this, so a 121st entry evicts the
    /// first.
    /// </summary>
    public const int MaxLog = 120;
    /// <summary>
    /// Caps the sniffer buffer the same way, oldest first.
    /// </summary>
    public const int MaxSniffer = 600;

    /// <summary>
    /// No member here takes this lock, so any exclusion depends on callers locking it around reads
    /// and writes.
    /// </summary>
    public readonly object Gate = new();

    /// <summary>
    /// Stays 1 through the first StartNewRound, because only later starts increment it.
    /// </summary>
    public int Round { get; private set; } = 1;
    public bool RoundOver { get; private set; }
    public TablePhase Phase { get; private set; } = TablePhase.Waiting;
    public DateTime PhaseChangedAt { get; private set; } = DateTime.Now;

    public string DealerName { get; set; } = string.Empty;

    // Dealer
    public List<Card> DealerCards { get; } = [];
    public int? DealerAnnouncedPoints { get; set; }
    public bool DealerIsPlaying { get; set; }
    public int? DealerAnnouncedTotal { get; set; }

    // Our table: one HandView per hand (a split has two).
    public List<HandView> Hands { get; } = [];
    public int ActiveHand { get; set; } = 1;

    // Actions currently offered to us.
    public bool OffersHit { get; set; }
    public bool OffersStand { get; set; }
    public bool OffersDouble { get; set; }
    public bool OffersSplit { get; set; }
    public bool OffersSurrender { get; set; }

    // Dice: whose hand the next action is for.
    // Setting a target opens a 35-second expectation period; Nobody closes it.
    private DealTarget diceGoTo = DealTarget.Nobody;

    public DealTarget DiceGoTo
    {
        get => diceGoTo;
        // Every assignment restarts the 35-second window, even re-setting the same target; Nobody
        // resets the deadline to MinValue.
        set
        {
            diceGoTo = value;
            DiceExpectedUntil = value == DealTarget.Nobody
                ? DateTime.MinValue
                : DateTime.Now.AddSeconds(35);
        }
    }

    public DateTime DiceExpectedUntil { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Needs both a target and an unexpired deadline, so a set target stops counting as expected 35
    /// seconds after the last set or refresh.
    /// </summary>
    public bool IsDiceExpected => DiceGoTo != DealTarget.Nobody && DateTime.Now <= DiceExpectedUntil;

    public bool CardsUncertain { get; set; }

    public bool IsMyTurn { get; set; }
    public string CurrentTurnName { get; set; } = string.Empty;

    /// <summary>The last prompt name not yet attributed to anyone.</summary>
    public string LastUnclaimedName { get; set; } = string.Empty;

    // Names seen at the table.
    public List<string> SeenNames { get; } = [];
    public List<string> KnownPlayers { get; } = [];
    public List<string> DealerAliases { get; } = [];

    public bool NoteDealerAlias(string alias)
    {
        // Rejects blank or one-character aliases and stops accepting new ones once eight are held;
        // returns true only when one is actually added.
        if (string.IsNullOrWhiteSpace(alias) || alias.Length < 2 || DealerAliases.Count >= 8)
            return false;
        foreach (var existing in DealerAliases)
            if (RecognitionText.IdentityEquals(existing, alias))
                return false;
        DealerAliases.Add(alias);
        return true;
    }

    // Bank and bet.
    public long? Bank { get; set; }
    public long? Bet { get; set; }

    // Prompt counters.
    public int PromptsSeen { get; set; }
    public int PromptsForMe { get; set; }
    public DateTime LastPrompt { get; set; } = DateTime.MinValue;
    public DateTime LastDealerMessage { get; set; } = DateTime.MinValue;

    public List<LogEntry> Log { get; } = [];
    public List<SniffEntry> Sniffer { get; } = [];

    /// <summary>The dealer's face-up card value; an announced 11 counts as 1. 0 with nothing known.</summary>
    public int DealerUpcard => DealerCards.Count > 0
        ? DealerCards[0].Value
        : DealerAnnouncedPoints is { } p ? (p == 11 ? 1 : p) : 0;

    /// <summary>Find-or-create the view for a hand index, keeping order.</summary>
    public HandView GetHand(int index)
    {
        // Returns the existing view for a duplicate index rather than adding a second one.
        foreach (var h in Hands)
            if (h.Index == index) return h;

        var hand = new HandView { Index = index };
        Hands.Add(hand);
        // Keeps Hands ordered by Index; AdvanceToNextOpenHand and the ActiveHandView fallback rely
        // on this order.
        Hands.Sort((a, b) => a.Index.CompareTo(b.Index));
        return hand;
    }

    /// <summary>The hand the next action belongs to: the active one, else the first one.</summary>
    public HandView? ActiveHandView
    {
        get
        {
            foreach (var h in Hands)
                if (h.Index == ActiveHand) return h;
            // With no match the lowest-index hand is used; null only when there are no hands at
            // all.
            return Hands.Count > 0 ? Hands[0] : null;
        }
    }

    private bool roundStarted;

    /// <summary>Begin a new round. Ignored while a round is being bet or dealt, unless forced.
    /// Returns whether a new round actually began, so the caller can reset with it.</summary>
    public bool StartNewRound(bool force = false)
    {
        // A repeated start during Betting or InitialDeal of an unfinished round is ignored, so
        // Round is not bumped twice; it proceeds from any other phase, after RoundOver, or when
        // forced.
        if (roundStarted && !force && !RoundOver && Phase is TablePhase.Betting or TablePhase.InitialDeal)
            return false;

        // The first start only marks the round as begun, leaving Round at 1.
        if (roundStarted) Round++;
        else roundStarted = true;

        RoundOver = false;
        Hands.Clear();
        DealerCards.Clear();
        DealerAnnouncedPoints = null;
        DealerIsPlaying = false;
        DealerAnnouncedTotal = null;
        DiceGoTo = DealTarget.Nobody;
        CardsUncertain = false;
        ActiveHand = 1;
        ClearOffers();
        IsMyTurn = false;
        CurrentTurnName = string.Empty;
        LastUnclaimedName = string.Empty;
        // Forced because Betting sits below most phases and would otherwise be refused as a step
        // backwards.
        SetPhase(TablePhase.Betting, true);
        return true;
    }

    public void AdvancePhase(TablePhase phase)
    {
        // Marks a round as begun, so the next StartNewRound increments Round even if it never ran
        // before.
        if (!roundStarted)
            roundStarted = true;
        // Only moves forward in enum order; from DealerTurn a later PlayerTurns is ignored.
        if (phase > Phase)
            SetPhase(phase, true);
    }

    /// <summary>Extend the dice expectation while a target is set.</summary>
    public void RefreshDiceExpectation()
    {
        // No-op while no target is set, so it cannot reopen a closed expectation.
        if (DiceGoTo != DealTarget.Nobody)
            DiceExpectedUntil = DateTime.Now.AddSeconds(35);
    }

    // ---- the local player's own outcome ---------------------------------

    public RoundOutcome LastOutcome { get; private set; } = RoundOutcome.Unknown;
    public long LastOutcomeNet { get; private set; }
    public int LastOutcomeTotal { get; private set; }
    public int LastOutcomeDealerTotal { get; private set; }
    public DateTime LastOutcomeAt { get; private set; } = DateTime.MinValue;

    /// <summary>Record the local player's own confirmed round result.</summary>
    public void NoteMyOutcome(RoundOutcome outcome, long net, int playerTotal, int dealerTotal)
    {
        // Unknown is ignored, leaving the previous result in place.
        if (outcome == RoundOutcome.Unknown) return;
        LastOutcome = outcome;
        LastOutcomeNet = net;
        LastOutcomeTotal = playerTotal;
        LastOutcomeDealerTotal = dealerTotal;
        LastOutcomeAt = DateTime.Now;
    }

    /// <summary>Drop the displayed result.</summary>
    public void DismissOutcome() => LastOutcome = RoundOutcome.Unknown;

    /// <summary>The round ended, but the final cards are left visible.</summary>
    public void MarkRoundOver()
    {
        // Hands and dealer cards are deliberately left untouched; only turn, offer and dice state
        // is closed.
        RoundOver = true;
        IsMyTurn = false;
        DealerIsPlaying = false;
        DiceGoTo = DealTarget.Nobody;
        ClearOffers();
        // Forced so Results is set regardless of the current phase.
        SetPhase(TablePhase.Results, true);
    }

    /// <summary>Clear every offered action.</summary>
    public void ClearOffers()
    {
        OffersHit = OffersStand = OffersDouble = OffersSplit = OffersSurrender = false;
    }

    /// <summary>Advance the active hand to the next one still open, for a split.</summary>
    public void AdvanceToNextOpenHand()
    {
        // Takes the first open hand with a higher index, relying on the sort in GetHand; with none
        // left, ActiveHand is unchanged.
        foreach (var h in Hands)
        {
            if (h.Index > ActiveHand && h.Outcome == HandOutcome.Open)
            {
                ActiveHand = h.Index;
                return;
            }
        }
    }

    /// <summary>Reset to a blank table.</summary>
    public void ResetAll()
    {
        Round = 1;
        roundStarted = false;
        RoundOver = false;
        DealerName = string.Empty;
        // Forced back to Waiting, which a forward-only change could never reach.
        SetPhase(TablePhase.Waiting, true);
        Hands.Clear();
        DealerCards.Clear();
        DealerAnnouncedPoints = null;
        DealerIsPlaying = false;
        DealerAnnouncedTotal = null;
        DiceGoTo = DealTarget.Nobody;
        CardsUncertain = false;
        ActiveHand = 1;
        ClearOffers();
        IsMyTurn = false;
        CurrentTurnName = string.Empty;
        LastUnclaimedName = string.Empty;
        LastOutcome = RoundOutcome.Unknown;
        LastOutcomeAt = DateTime.MinValue;
        SeenNames.Clear();
        KnownPlayers.Clear();
        DealerAliases.Clear();
        Log.Clear();
        Sniffer.Clear();
        Bank = null;
        Bet = null;
        PromptsSeen = 0;
        PromptsForMe = 0;
        LastPrompt = DateTime.MinValue;
        LastDealerMessage = DateTime.MinValue;
    }

    /// <summary>Select a dealer live, revoking only the old dealer's aliases.</summary>
    public void SelectDealer(string name)
    {
        string normalized = name.Trim();
        // Compared before assigning, so re-selecting the same identity keeps the learned aliases.
        if (!RecognitionText.IdentityEquals(DealerName, normalized))
            DealerAliases.Clear();
        DealerName = normalized;
    }

    /// <summary>Deliberately forget the live dealer and every dealer-local alias.</summary>
    public void ForgetDealer()
    {
        DealerName = string.Empty;
        DealerAliases.Clear();
    }

    private void SetPhase(TablePhase phase, bool force)
    {
        // Without force a phase only moves forward, and an equal phase leaves PhaseChangedAt
        // unchanged.
        if (!force && phase <= Phase) return;
        Phase = phase;
        PhaseChangedAt = DateTime.Now;
    }

    public void AddLog(string text, DealerMessageKind kind, bool isMe = false)
    {
        Log.Add(new LogEntry
        {
            Text = text,
            Kind = kind,
            AboutMe = isMe,
        });
        if (Log.Count > MaxLog)
            Log.RemoveRange(0, Log.Count - MaxLog);
    }

    /// <summary>Record a sniffer observation, keeping the buffer bounded.</summary>
    public void AddSniffer(SniffEntry entry)
    {
        Sniffer.Add(entry);
        if (Sniffer.Count > MaxSniffer)
            Sniffer.RemoveRange(0, Sniffer.Count - MaxSniffer);
    }

    /// <summary>Keep a small recent list of seen names.</summary>
    public void NoteName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        // A duplicate returns early without moving to the end, so eviction order follows first
        // sighting, not latest.
        foreach (var existing in SeenNames)
        {
            if (RecognitionText.IdentityEquals(existing, name))
                return;
        }

        SeenNames.Add(name);
        // At most 24 names; the oldest goes first.
        if (SeenNames.Count > 24)
            SeenNames.RemoveAt(0);
    }

    /// <summary>Keep a small recent list of known players.</summary>
    public void NoteKnownPlayer(string name)
    {
        // Runs before the blank check; NoteName does its own, so every known player is also a seen
        // name.
        NoteName(name);
        if (string.IsNullOrWhiteSpace(name))
            return;

        foreach (var existing in KnownPlayers)
        {
            if (RecognitionText.IdentityEquals(existing, name))
                return;
        }
        KnownPlayers.Add(name);

        if (KnownPlayers.Count > 24)
            KnownPlayers.RemoveAt(0);
    }
}
