using System.Collections.Generic;

namespace BlackjackSolver.Engine;

/// <summary>The result of asking the engine what to do at a given moment.</summary>
public sealed class SolverResult
{
    /// <summary>The play with the highest expected value. <see cref="PlayerAction.None"/> means
    /// the hand is already settled and there is nothing to choose.</summary>
    public PlayerAction Best { get; init; }

    /// <summary>The better of hitting or standing, for when a double or split is refused.</summary>
    public PlayerAction Fallback { get; init; }

    /// <summary>Best expected value, as a fraction of the hand's own bet.</summary>
    public double Edge { get; init; }

    /// <summary>Chance the dealer busts given this upcard - the main reason a straight-forward
    /// hand can be correct to stand on.</summary>
    public double DealerBustChance { get; init; }

    /// <summary>Every play that was considered and its value.</summary>
    public IReadOnlyList<ActionEv> Options { get; init; } = System.Array.Empty<ActionEv>();

    /// <summary>Plain-language explanation of the recommendation.</summary>
    public string Explanation { get; init; } = string.Empty;
}

/// <summary>
/// An exact blackjack solver.
///
/// Rather than memorising a chart - which is correct for one rule-set and wrong for the next - the
/// dealer's drawing rules are the only fixed part of blackjack. Every card and every player
/// decision can be enumerated with the actual probabilities, so working out the best play from
/// those rules gives a mathematically optimal strategy for ANY configuration of double/split
/// permissions, payout, dealer soft-17 rule and Charlie rule. The chart comes out as a by-product.
///
/// Assumes an infinite shoe, which keeps the enumeration tractable and fast.
/// </summary>
public sealed class BlackjackSolverEngine
{
    /// <summary>
    /// Every rank 1-13 is equally likely on every draw, so a ten-valued card comes up 4/13 of the
    /// time because ranks 10-13 all map to ten.
    /// </summary>
    private const double RankProbability = 1.0 / 13.0;

    /// <summary>Index used for the dealer-bust bucket, one past the highest total of 21.</summary>
    private const int BustIndex = 22;

    private readonly TableRules rules;
    /// <summary>
    /// Keyed without the upcard: the dealer's ending depends only on the current total and ace, and
    /// the rules are fixed for this instance.
    /// </summary>
    private readonly Dictionary<(int Hard, bool HasAce), double[]> dealerCache = new();
    /// <summary>
    /// CanDouble is part of the key because only a two-card hand's value changes with it.
    /// </summary>
    private readonly Dictionary<(int Hard, bool HasAce, int CardCount, int Up, bool CanDouble), double> handCache = new();

    public BlackjackSolverEngine(TableRules rules)
    {
        this.rules = rules;
        RulesKey = rules.Key;
    }

    public string RulesKey { get; }

    /// <summary>Blackjack counts every ten-valued card as ten.</summary>
    private static int RankValue(int rank) => rank < 10 ? rank : 10;

    /// <summary>
    /// The dealer's probable ending, given an upcard of the given blackjack value (an ace is 1 or 11).
    /// </summary>
    public double[] DealerOutcomes(int upcardValue)
    {
        var hasAce = upcardValue is 1 or 11;
        // Both 1 and 11 name an ace, which starts as a hard 1.
        var hard = hasAce ? 1 : upcardValue;
        return DealerOutcomes(hard, hasAce);
    }

    /// <summary>
    /// The dealer's probable ending, indexed by final total, with <see cref="BustIndex"/> for a bust.
    ///
    /// Computed exactly once per (hard total, ace) pair and cached, because the very same states keep
    /// coming back while the engine works out the player's options.
    /// </summary>
    private double[] DealerOutcomes(int hard, bool hasAce)
    {
        var key = (hard, hasAce);
        if (dealerCache.TryGetValue(key, out var cached))
            return cached;

        var result = new double[BustIndex + 1];
        // The array is cached before it is filled. This works only because each draw raises hard
        // by at least one, so the recursion never comes back to this key while it is being filled.
        dealerCache[key] = result;

        if (hard > 21)
        {
            result[BustIndex] = 1.0;
            return result;
        }

        var best = HandMath.Best(hard, hasAce);
        var soft = HandMath.IsSoft(hard, hasAce);

        // With DealerDrawsUntil 17 and soft-17 hitting, A-6 (hard 7, best 17, soft) draws; without
        // that rule it stands.
        bool mustDraw = best < rules.DealerDrawsUntil ||
                        (rules.DealerHitsSoftLimit && soft && best == rules.DealerDrawsUntil);

        if (!mustDraw)
        {
            result[best] = 1.0;
            return result;
        }

        for (int rank = 1; rank <= 13; rank++)
        {
            var drawn = RankValue(rank);
            // Each rank adds one thirteenth of the follow-on distribution, so the entries sum to
            // 1.
            var after = DealerOutcomes(hard + drawn, hasAce || rank == 1);
            for (int i = 0; i < result.Length; i++)
                result[i] += RankProbability * after[i];
        }

        return result;
    }

    /// <summary>
    /// How likely the dealer is to bust showing the given upcard.
    /// </summary>
    public double DealerBustChance(int upcardValue) => DealerOutcomes(upcardValue)[BustIndex];

    private double WinMultiplier(int best, int cardCount, bool splitHand)
    {
        // A split hand's two-card 21 is no natural and has no third card: it wins even money.
        if (best != 21 || (splitHand && cardCount == 2))
            return 1.0;
        // A two-card 21 on an unsplit hand pays the natural multiplier; a 21 of three or more
        // cards pays the dirty one.
        return cardCount == 2 ? rules.NaturalBlackjackMultiplier : rules.DirtyBlackjackMultiplier;
    }

    /// <summary>Expected value, per unit staked, of standing on the given total.</summary>
    private double StandEv(int hard, bool hasAce, int cardCount, int up, bool splitHand = false)
    {
        if (hard > 21)
            return -1.0;

        var best = HandMath.Best(hard, hasAce);
        var win = WinMultiplier(best, cardCount, splitHand);
        var dealer = DealerOutcomes(up);

        double ev = 0.0;
        // A dealer total equal to the player's adds nothing: a push returns the stake.
        for (int total = 0; total < dealer.Length; total++)
        {
            var p = dealer[total];
            if (p <= 0)
                continue;

            if (total == BustIndex)
                ev += p * win;
            else if (best > total)
                ev += p * win;
            else if (best < total)
                ev -= p;
        }

        return ev;
    }

    /// <summary>
    /// Expected value, per unit staked, of continuing to play a hand optimally from this point.
    /// </summary>
    private double HandEv(int hard, bool hasAce, int cardCount, int up, bool canDouble)
    {
        if (hard > 21)
            return -1.0;

        if (cardCount > 24)
            return StandEv(hard, hasAce, cardCount, up);

        var key = (hard, hasAce, cardCount, up, canDouble);
        if (handCache.TryGetValue(key, out var cached))
            return cached;

        double result;
        // Reaching the Charlie card count without busting pays the natural multiplier outright;
        // this is checked after the bust test and before any choice.
        if (rules.CharlieEnabled && cardCount >= rules.CharlieCards)
        {
            result = rules.NaturalBlackjackMultiplier;
        }
        else
        {
            // Solve plays the dealt hand itself, so two cards here are always a split hand.
            var stand = StandEv(hard, hasAce, cardCount, up, cardCount == 2);
            var best = HandMath.Best(hard, hasAce);
            // On 21 a further card can't help, so standing is taken without evaluating a draw.
            if (best == 21)
            {
                result = stand;
            }
            else
            {
                double hit = 0.0;
                for (int rank = 1; rank <= 13; rank++)
                {
                    var drawn = RankValue(rank);
                    // Doubling is only allowed on the first two cards, so every position after a
                    // hit passes false.
                    hit += RankProbability *
                           HandEv(hard + drawn, hasAce || rank == 1, cardCount + 1, up, false);
                }

                result = System.Math.Max(stand, hit);

                if (canDouble && cardCount == 2 && rules.AllowDouble)
                    result = System.Math.Max(result, DoubleEv(hard, hasAce, up));
            }
        }

        handCache[key] = result;
        return result;
    }

    private double DoubleEv(int hard, bool hasAce, int up)
    {
        double sum = 0.0;
        for (int rank = 1; rank <= 13; rank++)
        {
            var drawn = RankValue(rank);
            // One card, then a forced stand on three cards; the sum is doubled for the doubled
            // stake.
            sum += RankProbability *
                   StandEv(hard + drawn, hasAce || rank == 1, 3, up);
        }

        return 2.0 * sum;
    }

    /// <summary>
    /// Same sum as the hit branch of HandEv, kept separate so Solve can report the hit value even
    /// when another play wins.
    /// </summary>
    private double HitEv(int hard, bool hasAce, int cardCount, int up)
    {
        double sum = 0.0;
        for (int rank = 1; rank <= 13; rank++)
        {
            var drawn = RankValue(rank);
            sum += RankProbability *
                   HandEv(hard + drawn, hasAce || rank == 1, cardCount + 1, up, false);
        }

        return sum;
    }

    /// <summary>
    /// Expected value of splitting a pair of the given card value. Each resulting hand starts as a
    /// two-card hand, and may be doubled when the rules allow doubling after a split.
    ///
    /// While extra hands are still available, drawing another card of the same value allows a
    /// re-split, whose two hands together are weighed against playing the hand out.
    /// </summary>
    private double SplitEv(int cardValue, int up, int extraHandsLeft)
    {
        var isAce = cardValue == 1;

        double ev = 0.0;
        for (int rank = 1; rank <= 13; rank++)
        {
            var drawn = RankValue(rank);
            // Each split hand keeps the pair card and gets one new card; splitting 8s and drawing
            // a 3 gives hard 11.
            var hard = cardValue + drawn;
            var hasAce = isAce || rank == 1;

            double value;
            // Matching is by value, so a 10 drawn onto split kings allows a re-split.
            if (drawn == cardValue && extraHandsLeft > 0)
            {
                var deeperHand = HandEv(hard, hasAce, 2, up, rules.DoubleAfterSplit);
                var deeperSplit = SplitEv(cardValue, up, extraHandsLeft - 1);
                // Re-splitting is optional, so the better of the two is taken.
                value = System.Math.Max(deeperHand, deeperSplit);
            }
            else
            {
                value = HandEv(hard, hasAce, 2, up, rules.DoubleAfterSplit);
            }

            ev += RankProbability * value;
        }

        // The two hands from a split are symmetric when every draw has the same odds, so one
        // hand's value is doubled.
        return 2.0 * ev;
    }

    /// <summary>
    /// Work out the best play for one hand, given the dealer upcard and the actions the dealer is
    /// currently offering.
    ///
    /// The three action flags matter because the rules being played are not necessarily the same as
    /// the table's own: a dealer may show Double or Split in a situation that your rule-set
    /// forbids, or withhold one the rule-set permits. The calculation is always made against the
    /// rules, and the flags only decide which of the results is actually playable at that moment.
    /// </summary>
    public SolverResult Solve(
        IReadOnlyList<Card> cards,
        int dealerUpcardValue,
        bool offeredDouble,
        bool offeredSplit,
        bool offeredSurrender,
        bool isSplitHand)
    {
        if (cards.Count == 0)
            return new SolverResult { Explanation = "No cards detected yet." };

        var (hard, hasAce) = HandMath.Sum(cards);
        // Pairs are by value, so K and 10 count as a pair of tens.
        var isPair = cards.Count == 2 && cards[0].Value == cards[1].Value;
        var pairValue = isPair ? cards[0].Value : 0;
        return Solve(hard, hasAce, cards.Count, isPair, pairValue,
            dealerUpcardValue, offeredDouble, offeredSplit, offeredSurrender, isSplitHand);
    }

    /// <summary>Card-free form of <see cref="Solve(System.Collections.Generic.IReadOnlyList{Card},int,bool,bool,bool,bool)"/>,
    /// taking the hand's own numbers instead.</summary>
    public SolverResult Solve(
        int hard,
        bool hasAce,
        int cardCount,
        bool isPair,
        int pairValue,
        int dealerUpcardValue,
        bool offeredDouble,
        bool offeredSplit,
        bool offeredSurrender,
        bool isSplitHand)
    {
        var options = new List<ActionEv>();

        // 11 is accepted as an ace; anything outside 1-10 after that is treated as unreadable.
        int up = dealerUpcardValue == 11 ? 1 : dealerUpcardValue;
        if (up is < 1 or > 10)
            return new SolverResult { Explanation = "Dealer card unknown." };

        if (hard <= 0)
            return new SolverResult { Explanation = "No hand detected yet." };

        var best = HandMath.Best(hard, hasAce);
        // A hand with fewer than two cards read is valued as two cards, which also lets Double be
        // listed.
        var count = System.Math.Max(2, cardCount);

        if (hard > 21)
            return new SolverResult { Explanation = "Hand is already busted." };

        // Stand
        var standEv = StandEv(hard, hasAce, count, up, isSplitHand);
        options.Add(new ActionEv(PlayerAction.Stand, standEv, true, null));

        // Hit
        bool hitLocked = best >= 21;
        // Hit is still valued when locked so the option list stays complete; it is just marked
        // unavailable.
        options.Add(new ActionEv(PlayerAction.Hit, HitEv(hard, hasAce, count, up), !hitLocked,
            hitLocked ? "hand is locked at 21" : null));

        // Double
        bool doubleFormStands = count == 2 && best < 21;
        bool doubleLegal = doubleFormStands && rules.AllowDouble && offeredDouble &&
                           (!isSplitHand || rules.DoubleAfterSplit);
        if (doubleFormStands)
        {
            // When the dealer offers it but it isn't legal, the reason given is the rule settings,
            // which also covers a split hand without doubling after split.
            var why = doubleLegal
                ? null
                : offeredDouble ? "disabled in the rule settings" : "not offered by the dealer";
            options.Add(new ActionEv(PlayerAction.Double, DoubleEv(hard, hasAce, up), doubleLegal, why));
        }

        // Split
        bool splitLegal = isPair && pairValue > 0 &&
                          rules.AllowSplit && offeredSplit &&
                          rules.MaxHands >= 2;
        if (isPair && pairValue > 0)
        {
            var why = splitLegal
                ? null
                : offeredSplit ? "disabled in the rule settings" : "not offered by the dealer";
            // MaxHands counts every hand and the first split already makes two, so MaxHands 4
            // leaves two re-splits.
            options.Add(new ActionEv(PlayerAction.Split, SplitEv(pairValue, up, rules.MaxHands - 2),
                splitLegal, why));
        }

        // Surrender. The rules define surrendering as forfeiting half the stake on a hand that
        // can otherwise be played out, so its expected value is always exactly that half.
        if (offeredSurrender)
            options.Add(new ActionEv(PlayerAction.Surrender, -0.5, best < 21, null));

        var chosen = PlayerAction.None;
        double bestEv = double.NegativeInfinity;
        // Stand is always available, so a play is always chosen and Edge is finite. Strict > keeps
        // the earlier option on an exact tie, in the order Stand, Hit, Double, Split, Surrender.
        foreach (var option in options)
        {
            if (!option.Available)
                continue;
            if (option.Ev > bestEv)
            {
                bestEv = option.Ev;
                chosen = option.Action;
            }
        }

        var fallback = PlayerAction.None;
        double fallbackEv = double.NegativeInfinity;
        foreach (var option in options)
        {
            if (option.Available && option.Action is PlayerAction.Hit or PlayerAction.Stand
                && option.Ev > fallbackEv)
            {
                fallbackEv = option.Ev;
                fallback = option.Action;
            }
        }

        return new SolverResult
        {
            Best = chosen,
            Fallback = fallback,
            Options = options,
            Edge = bestEv,
            DealerBustChance = DealerOutcomes(up)[BustIndex],
            Explanation = Explain(isPair, pairValue, hard, hasAce, best, up, chosen, fallback, options),
        };
    }

    private string Explain(bool isPair, int pairValue, int hard, bool hasAce, int best,
                           int up, PlayerAction chosen, PlayerAction fallback, List<ActionEv> options)
    {
        var upcard = up == 1 ? "an Ace" : up.ToString();
        var bust = DealerOutcomes(up)[BustIndex];
        // A soft hand is named by its best total and a hard one by its hard total, e.g. "soft 17"
        // against "hard 16".
        var shape = HandMath.IsSoft(hard, hasAce) ? $"soft {best}" : $"hard {hard}";

        if (isPair && pairValue > 0)
            shape = "a pair of " + (pairValue == 1 ? "Aces" : pairValue + "s");

        // For Hit, a total of 11 or less can't bust because no card adds more than ten.
        var why = chosen switch
        {
            PlayerAction.Split => $"Splitting {shape} beats playing it as one hand here.",
            PlayerAction.Double => $"You have the edge with {shape} against {upcard}, so put more money on it.",
            PlayerAction.Surrender => $"{shape} against {upcard} loses more than half the time however you play it, so take half the bet back.",
            PlayerAction.Stand when bust >= 0.35 => $"{shape} is weak, but the dealer busts {bust:P0} of the time showing {upcard}. Let them break.",
            PlayerAction.Stand => $"{shape} is good enough against {upcard}; another card risks more than it gains.",
            PlayerAction.Hit when best <= 11 => $"{shape} cannot bust - always take the free card.",
            PlayerAction.Hit => $"The dealer only busts {bust:P0} showing {upcard}, so {shape} has to improve itself.",
            _ => string.Empty,
        };

        if (chosen == PlayerAction.Double && fallback != PlayerAction.None)
            why += $" If doubling is refused, {fallback.ToString().ToLowerInvariant()}.";

        double nextBest = double.NegativeInfinity;
        foreach (var option in options)
            if (option.Available && option.Action != chosen && option.Ev > nextBest)
                nextBest = option.Ev;

        // Close means the runner-up is within 0.01 of a stake of the chosen play.
        if (nextBest > double.NegativeInfinity && System.Math.Abs(GetEv(options, chosen) - nextBest) < 0.01)
            why += " It is close - the next best option is almost as good.";

        return why;
    }

    private static double GetEv(List<ActionEv> options, PlayerAction action)
    {
        foreach (var option in options)
            if (option.Action == action)
                return option.Ev;
        return 0.0;
    }
}
