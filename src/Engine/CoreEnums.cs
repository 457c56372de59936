namespace BlackjackSolver.Engine;

/// <summary>
/// Order matters: AdvancePhase and SetPhase compare these values, so a later phase must stay listed
/// after an earlier one.
/// </summary>
public enum TablePhase
{
    Waiting,
    Betting,
    InitialDeal,
    PlayerTurns,
    DealerTurn,
    Results,
}

public enum CardSuit
{
    /// <summary>
    /// Unknown is the zero value, the default for a suit not yet read.
    /// </summary>
    Unknown,
    Spades,
    Hearts,
    Diamonds,
    Clubs,
}

/// <summary>The player's chosen action for this turn.</summary>
public enum PlayerAction
{
    None,
    Hit,
    Stand,
    Double,
    Split,
    Surrender,
}

/// <summary>Whose hand the current dice action is for.</summary>
public enum DealTarget
{
    /// <summary>
    /// Assigning Nobody to DiceGoTo closes the dice expectation window.
    /// </summary>
    Nobody,
    Me,
    Dealer,
    OtherPlayer,
}

public enum HandOutcome
{
    /// <summary>
    /// Open is the zero value; AdvanceToNextOpenHand treats only Open hands as still to play.
    /// </summary>
    Open,
    Stood,
    Busted,
    Blackjack,
    /// <summary>Five cards, no bust — the charlie rule.</summary>
    Charlie,
    Surrendered,
}

public enum RoundOutcome
{
    /// <summary>
    /// NoteMyOutcome ignores Unknown, and DismissOutcome sets it to hide the result.
    /// </summary>
    Unknown,
    Win,
    Blackjack,
    Push,
    Loss,
    Bust,
}

public enum DealerEventType
{
    None,
    /// <summary>
    /// Starts at 1, so the zero value is never a valid event.
    /// </summary>
    RoundStart = 1,
    PlayerDeal,
    DealerDeal,
    PlayerTurn,
    DealerTurn,
    PlayerHand,
    DealerHand,
    PlayerHit,
    PlayerStand,
    DealerStand,
    PlayerBust,
    DealerBust,
    PlayerBlackjack,
    DealerBlackjack,
    ResultWin,
    ResultLoss,
    ResultPush,
    ResultBlackjack,
    ResultBust,
    RoundEnd,
    BankBalance,
    BetPlaced,
    PlayerSplit,
    PlayerDouble,
    PlayerSurrender,
    AllPlayersPush,
    BetCarryOver,
}

public enum DealerMessageKind
{
    Unknown,
    TurnPrompt,
    TurnAnnouncement,
    DealingAnnouncement,
    DealerHand,
    PlayerHand,
    Bust,
    Blackjack,
    RoundStart,
    RoundEnd,
    Bank,
    Bet,
    DiceRoll,
    BetEntry,
    ResultEntry,
    ResultSummary,
    TradeGilOut,
    TradeGilIn,
    TradeCommit,
    TradeCancel,
    TradePartner,
    /// <summary>A player has split their hand into two.</summary>
    SplitAnnouncement,
    /// <summary>A player has chosen to stand on a hand.</summary>
    PlayerStand,
    /// <summary>A player has chosen to hit — usually carries the drawn card.</summary>
    HitAnnouncement,
    /// <summary>The dealer has chosen to stand.</summary>
    DealerStand,
    /// <summary>Every player hand pushed this round, so the dealer didn't play.</summary>
    AllPlayersPush,
    /// <summary>A push bet carried into the next round.</summary>
    BetCarryOver,
    /// <summary>A player has doubled — one card then stop.</summary>
    DoubleAnnouncement,
    /// <summary>A player has surrendered their hand.</summary>
    SurrenderAnnouncement,
}
