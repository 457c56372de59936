/*
 * Checks card and hand arithmetic and the choice BlackjackSolverEngine makes for a hand against
 * the dealer's card value. Each Solve call takes the player's cards and the dealer value, then
 * four flags. By these tests the first and second flags are whether double and split are offered,
 * the third whether surrender is offered, and the fourth whether the hand comes from a split.
 * Results are read through Best, Fallback, Edge, Explanation and the per-action Options with their
 * Available, Ev and Note.
 */
using BlackjackSolver.Engine;

namespace BlackjackSolver.Tests;

/// <summary>Card and hand arithmetic, and the solver's choice under the table rules.</summary>
public class SolverTests
{
    /// <summary>
    /// Builds cards from ranks alone: rank 1 is an Ace, and rank 13, a King, is worth 10 by the
    /// Card check below.
    /// </summary>
    private static List<Card> Hand(params int[] ranks) => ranks.Select(rank => new Card(rank)).ToList();

    [Fact]
    public void HandMath_CountsAnAceAsElevenOnlyWhileThatStaysWithin21()
    {
        // Ace and 6 read as 7 hard or 17 soft, so Best is 17 and Describe shows both. Adding a 10
        // forces the Ace to 1 and leaves only 17.
        Assert.Equal((17, true, "7/17"), (HandMath.Best(Hand(1, 6)), HandMath.IsSoft(7, true), HandMath.Describe(Hand(1, 6))));
        Assert.Equal((17, "17"), (HandMath.Best(Hand(1, 6, 10)), HandMath.Describe(Hand(1, 6, 10))));
        // With two Aces and a 9, at most one Ace counts as 11: 1+1+9 = 11 or 11+1+9 = 21.
        Assert.Equal("11/21", HandMath.Describe(Hand(1, 1, 9)));
        // A bust hand reports its plain hard total, 10+6+9 = 25, with no single-total form.
        Assert.Equal((25, "25"), (HandMath.Best(Hand(13, 6, 9)), HandMath.Describe(Hand(13, 6, 9))));
        Assert.Equal(("K", 10, "♠K"), (new Card(13).Label, new Card(13).Value, new Card(13, CardSuit.Spades).ToString()));
    }

    [Fact]
    public void HandView_PairsByValue_PrefersCardsToAnnouncedTotals_AndChecksOneAgainstTheOther()
    {
        var hand = new HandView();
        // King and 10 form a pair because both are worth 10, though their ranks differ. Three
        // equal cards are not a pair.
        hand.Replace(Hand(13, 10));
        Assert.True(hand.IsPair);
        hand.Replace(Hand(8, 8, 8));
        Assert.False(hand.IsPair);

        // With no cards, Best and Totals come from the announced total and soft flag.
        var announced = new HandView { AnnouncedTotal = 7, AnnouncedSoft = true };
        Assert.Equal((17, "7/17"), (announced.Best, announced.Totals));
        announced.Replace(Hand(1, 6));
        Assert.True(announced.CardsAgreeWithAnnounced());
        // Ace and 6 agree with an announced 7 or 17, either reading of the soft hand, but not with
        // 18.
        announced.AnnouncedTotal = 17;
        Assert.True(announced.CardsAgreeWithAnnounced());
        announced.AnnouncedTotal = 18;
        Assert.False(announced.CardsAgreeWithAnnounced());
    }

    [Fact]
    public void Solver_DealerStandingOnSoft17_TurnsADoubleIntoAStand()
    {
        // Default rules have the dealer hitting soft 17; the second engine turns that off.
        var hits = new BlackjackSolverEngine(new TableRules());
        var stands = new BlackjackSolverEngine(new TableRules { DealerHitsSoftLimit = false });

        // Soft 18 against a 2 doubles only when the dealer must hit soft 17. That same rule makes
        // a dealer 6 bust more often.
        Assert.Equal(PlayerAction.Double, hits.Solve(Hand(1, 7), 2, true, true, false, false).Best);
        Assert.Equal(PlayerAction.Stand, stands.Solve(Hand(1, 7), 2, true, true, false, false).Best);
        Assert.True(hits.DealerBustChance(6) > stands.DealerBustChance(6));
        Assert.NotEqual(hits.RulesKey, stands.RulesKey);
    }

    [Fact]
    public void Solver_OffersOnlyWhatTheDealerOffersAndTheRulesAllow_WithTheReason()
    {
        var engine = new BlackjackSolverEngine(new TableRules());
        // Pair of 8s against 6 with nothing offered falls back to Stand, and Split stays listed
        // with its reason.
        var notOffered = engine.Solve(Hand(8, 8), 6, false, false, false, false);
        Assert.Equal(PlayerAction.Stand, notOffered.Best);
        Assert.Equal("not offered by the dealer", notOffered.Options.Single(o => o.Action == PlayerAction.Split).Note);

        // The note tells a rule switched off apart from an action the dealer did not offer.
        var ruledOut = new BlackjackSolverEngine(new TableRules { AllowSplit = false }).Solve(Hand(8, 8), 6, true, true, false, false);
        Assert.Equal("disabled in the rule settings", ruledOut.Options.Single(o => o.Action == PlayerAction.Split).Note);
        Assert.Equal(PlayerAction.Split, engine.Solve(Hand(8, 8), 6, true, true, false, false).Best);

        // A split hand may double only with double after split.
        var splitHand = engine.Solve(Hand(6, 5), 6, true, false, false, true);
        // 11 against 6 from a split hand: double is offered, yet without double after split the
        // best is Hit.
        Assert.Equal(PlayerAction.Hit, splitHand.Best);
        Assert.Equal(PlayerAction.Double, new BlackjackSolverEngine(new TableRules { DoubleAfterSplit = true })
            .Solve(Hand(6, 5), 6, true, false, false, true).Best);

        var surrender = engine.Solve(Hand(10, 6), 10, false, false, true, false);
        // Surrender's edge is exactly -0.5, half the stake, and Fallback names the best action if
        // surrender is not taken.
        Assert.Equal((PlayerAction.Surrender, PlayerAction.Hit, -0.5), (surrender.Best, surrender.Fallback, surrender.Edge));
        // Ace and 10 is already 21, so Hit is listed but marked unavailable.
        Assert.False(engine.Solve(Hand(10, 1), 10, true, true, false, false).Options.Single(o => o.Action == PlayerAction.Hit).Available);
    }

    [Fact]
    public void Solver_SplitHandsWinEvenMoneyOnTwoCard21_AndAReSplitCountsBothHands()
    {
        var threeToTwo = new BlackjackSolverEngine(new TableRules());
        var evenMoney = new BlackjackSolverEngine(new TableRules { NaturalBlackjackMultiplier = 1f });
        // Split EV of a pair against 6, with only split offered.
        double SplitEv(BlackjackSolverEngine engine, int rank) =>
            engine.Solve(Hand(rank, rank), 6, false, true, false, false).Options.Single(o => o.Action == PlayerAction.Split).Ev;
        // Split Aces score the same under 3:2 and even-money naturals, as does Ace and 10 flagged
        // as a split hand, because two-card 21 after a split pays even money.
        Assert.Equal(SplitEv(evenMoney, 1), SplitEv(threeToTwo, 1), 9);
        Assert.Equal(evenMoney.Solve(Hand(1, 10), 6, false, false, false, true).Edge,
            threeToTwo.Solve(Hand(1, 10), 6, false, false, false, true).Edge, 9);

        // One more hand allowed: a third 8 (1 in 13) may split again instead of playing 16 out.
        var playOut = threeToTwo.Solve(Hand(8, 8), 6, false, false, false, false).Edge;
        var splitOnce = SplitEv(threeToTwo, 8);
        var resplit = SplitEv(new BlackjackSolverEngine(new TableRules { MaxHands = 3 }), 8);
        // Each of the two hands draws a third 8 with chance 1/13, gaining max(playOut, splitOnce)
        // - playOut. For example, playOut -0.2 and splitOnce 0.1 give 0.1 + 2/13 × 0.3 ≈ 0.146.
        Assert.Equal(splitOnce + 2.0 / 13 * (Math.Max(playOut, splitOnce) - playOut), resplit, 9);
    }

    [Fact]
    public void Solver_CharlieMakesASmallManyCardHandWorthHitting()
    {
        var four = Hand(2, 3, 4, 5);
        // 2+3+4+5 = 14 against 6 stands under default rules. With a five-card Charlie, one more
        // card reaches the card limit, and Hit becomes best.
        Assert.Equal(PlayerAction.Stand, new BlackjackSolverEngine(new TableRules()).Solve(four, 6, false, false, false, false).Best);
        Assert.Equal(PlayerAction.Hit, new BlackjackSolverEngine(new TableRules { CharlieEnabled = true, CharlieCards = 5 })
            .Solve(four, 6, false, false, false, false).Best);
    }

    [Fact]
    public void Solver_RefusesWithoutADealerCardOrAHand_AndOnABust()
    {
        var engine = new BlackjackSolverEngine(new TableRules());
        // A dealer value of 0 counts as unknown and an empty hand as nothing detected; both return
        // only an explanation.
        Assert.Equal("Dealer card unknown.", engine.Solve(Hand(10, 6), 0, true, true, false, false).Explanation);
        Assert.Equal("No cards detected yet.", engine.Solve(Hand(), 9, true, true, false, false).Explanation);
        // A bust hand, 25 here, gets no best action.
        Assert.Equal(PlayerAction.None, engine.Solve(Hand(10, 6, 9), 9, true, true, false, false).Best);
        // An announced Ace of 11 counts as 1.
        Assert.Equal(engine.Solve(Hand(10, 6), 1, true, true, false, false).Edge, engine.Solve(Hand(10, 6), 11, true, true, false, false).Edge);
    }
}
