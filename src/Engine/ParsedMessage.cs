/*
 * Plain data holders with no logic beyond one computed flag: ParsedMessage gathers a message's
 * kind, raw text, totals, offered actions, amounts, cards and result groups, and each ResultGroup
 * pairs one outcome and optional amount with a list of names.
 */
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

public sealed class ResultGroup {
    public RoundOutcome Outcome { get; set; }

    public long? Amount { get; set; }

    /// <summary>
    /// Get-only and initialized, so this list is never null; callers fill it in place instead of
    /// replacing it.
    /// </summary>
    public List<string> Names { get; } = new();
}

public sealed class ParsedMessage {
    public DealerMessageKind Kind { get; set; }
    public string Raw { get; set; } = string.Empty;

    /// <summary>
    /// Nullable totals, index and amounts stay null until set, which keeps "absent" distinct from
    /// zero.
    /// </summary>
    public int? PlayerTotal { get; set; }

    public int? DealerTotal { get; set; }

    public int? HandIndex { get; set; }

    public bool PlayerSoftAce { get; set; }

    public bool DealerSoftAce { get; set; }

    public bool OffersHit { get; set; }
    public bool OffersStand { get; set; }
    public bool OffersDouble { get; set; }
    public bool OffersSplit { get; set; }
    public bool OffersSurrender { get; set; }

    /// <summary>
    /// Has no initializer, so it starts null, unlike Raw, DealerAliasHint, EntryName and
    /// EntryWorld, which start empty.
    /// </summary>
    public string SubjectName { get; set; }

    public bool MentionsDealerSubject { get; set; }

    public long? Amount { get; set; }

    public long? BetAmount { get; set; }

    public int? DiceValue { get; set; }

    public RoundOutcome Outcome { get; set; }

    public bool FromEventTemplate { get; set; }

    public string DealerAliasHint { get; set; } = string.Empty;

    public bool DealerAliasHintConfident { get; set; }

    /// <summary>
    /// True if any of the player-offer-action flags are set.
    /// </summary>
    public bool HasAnyOffer =>
        OffersHit || OffersStand || OffersDouble || OffersSplit || OffersSurrender;

    /// <summary>
    /// Card lists, like ResultGroups, start empty and cannot be reassigned; entries are added in
    /// place.
    /// </summary>
    public List<Card> PlayerCards { get; } = new();

    public List<Card> DealerCards { get; } = new();

    public string EntryName { get; set; } = string.Empty;

    public string EntryWorld { get; set; } = string.Empty;

    public List<ResultGroup> ResultGroups { get; } = new();
}
