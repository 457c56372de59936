/*
 * These tests call the static DealerChatParser directly on single lines, with no plug-in loaded.
 * They check the message kind it picks for each known English and German wording, and the fields
 * it fills: offered actions, totals, cards, signed amounts, result groups, dice values and hand
 * indexes. Amount reading and dealer event templates are tested on their own.
 */
using BlackjackSolver.Engine;

namespace BlackjackSolver.Tests;

/// <summary>What the chat parser reads out of the wording it knows.</summary>
public class ParserTests
{
    /// <summary>
    /// Both English and German wordings are covered, and ordinary chatter is expected to come out
    /// as Unknown.
    /// </summary>
    [Theory]
    [InlineData("Aeris Vale, your turn! You have 16, dealer shows 9. Would you like to hit, stand or double down?", DealerMessageKind.TurnPrompt)]
    [InlineData("Aeris Vale, your hand: ♠10 ♥6 (total 16)", DealerMessageKind.PlayerHand)]
    [InlineData("Dealer's hand: ♣9", DealerMessageKind.DealerHand)]
    [InlineData("Aeris Vale: 50k", DealerMessageKind.BetEntry)]
    [InlineData("Aeris Vale: 16 - Loss (lost 50k)", DealerMessageKind.ResultEntry)]
    [InlineData("Results: Winners: Aeris Vale, Kira Dawn | Lost: Bo Rin", DealerMessageKind.ResultSummary)]
    [InlineData("Random! (1-13) 7", DealerMessageKind.DiceRoll)]
    [InlineData("You hand over 100,000 gil.", DealerMessageKind.TradeGilOut)]
    [InlineData("You receive 25.000 gil.", DealerMessageKind.TradeGilIn)]
    [InlineData("Lyra Moonfall wishes to trade with you.", DealerMessageKind.TradePartner)]
    [InlineData("Trade canceled.", DealerMessageKind.TradeCancel)]
    [InlineData("New round! Place your bets.", DealerMessageKind.RoundStart)]
    [InlineData("Round over! Thanks for playing.", DealerMessageKind.RoundEnd)]
    [InlineData("Kira Dawn's turn!", DealerMessageKind.TurnAnnouncement)]
    [InlineData("Dealing cards to Aeris Vale", DealerMessageKind.DealingAnnouncement)]
    [InlineData("Aeris Vale chooses to hit.", DealerMessageKind.HitAnnouncement)]
    [InlineData("Aeris Vale stands on 16.", DealerMessageKind.PlayerStand)]
    [InlineData("Dealer stands on 19.", DealerMessageKind.DealerStand)]
    [InlineData("Aeris Vale doubles down.", DealerMessageKind.DoubleAnnouncement)]
    [InlineData("Aeris Vale splits the hand!", DealerMessageKind.SplitAnnouncement)]
    [InlineData("Aeris Vale surrenders.", DealerMessageKind.SurrenderAnnouncement)]
    [InlineData("Aeris Vale busts with 24!", DealerMessageKind.Bust)]
    [InlineData("Aeris Vale got blackjack!", DealerMessageKind.Blackjack)]
    [InlineData("Bank balance: 1,5m", DealerMessageKind.Bank)]
    [InlineData("All players' bets are pushed and returned.", DealerMessageKind.AllPlayersPush)]
    [InlineData("Your bet is carried onto the next hand.", DealerMessageKind.BetCarryOver)]
    [InlineData("Aeris Vale, du bist dran! Du hast 15, der Geber zeigt 10. Möchtest du ziehen oder halten?", DealerMessageKind.TurnPrompt)]
    [InlineData("Neue Runde! Platziert eure Einsätze.", DealerMessageKind.RoundStart)]
    [InlineData("Aeris Vale: 15 - Verloren (verliert 20k)", DealerMessageKind.ResultEntry)]
    [InlineData("Du erhältst 5.000 Gil.", DealerMessageKind.TradeGilIn)]
    [InlineData("nice weather today", DealerMessageKind.Unknown)]
    public void Parse_ReadsTheKindOfEachKnownWording(string line, DealerMessageKind kind)
    {
        Assert.Equal(kind, DealerChatParser.Parse(line).Kind);
    }

    [Fact]
    public void Prompt_ReadsTheOffersTotalsAndSubject_AndNeedsTwoActions()
    {
        // "7/17" is read as total 7 with a soft ace, and the phrase lists hit, stand and double
        // but not split.
        var prompt = DealerChatParser.Parse("Aeris Vale, your turn! You have 7/17, dealer shows 9. Would you like to hit, stand or double down?");
        Assert.Equal(("Aeris Vale", 7, true, 9), (prompt.SubjectName, prompt.PlayerTotal, prompt.PlayerSoftAce, prompt.DealerTotal));
        Assert.True(prompt.OffersHit && prompt.OffersStand && prompt.OffersDouble && !prompt.OffersSplit);

        // A line offering only one action isn't taken as a turn prompt.
        Assert.NotEqual(DealerMessageKind.TurnPrompt, DealerChatParser.Parse("Aeris Vale, would you like to hit?").Kind);
        var custom = new List<DealerPhraseRule> { new() { Action = PlayerAction.Hit, Phrase = "risk it" } };
        // A custom phrase ("risk it") is matched whatever its case, next to the built-in "stay",
        // and the actions come back in the order Hit, Stand.
        Assert.Equal([PlayerAction.Hit, PlayerAction.Stand], DealerChatParser.DetectOfferedActions("Risk it or stay?", custom));
    }

    [Fact]
    public void Cards_GoToTheSideOfTheLastSpeakerMarker_AndSuitlessRunsNeedTwoCards()
    {
        // Cards after "dealer:" go to the dealer's side; the ones before it go to the player.
        var line = DealerChatParser.Parse("Your hand: ♠A ♥10, dealer: ♣K");
        Assert.Equal(["♠A", "♥10"], line.PlayerCards.Select(card => card.ToString()));
        Assert.Equal(["♣K"], line.DealerCards.Select(card => card.ToString()));
        // Two suitless numbers joined by "+" form a hand, but one lone number (10) doesn't.
        Assert.Equal([8, 8], DealerChatParser.Parse("Your hand: 8 + 8").PlayerCards.Select(card => card.Rank));
        Assert.Empty(DealerChatParser.Parse("Your hand is 10 now").PlayerCards);
        // Typed "A" is read as rank 1.
        Assert.Equal([1, 7], DealerChatParser.ReadManualCards("A 7").Select(card => card.Rank));
    }

    [Fact]
    public void ResultLines_SignTheAmountByTheDirectionWordOrTheOutcome_AndSummariesGroupNames()
    {
        // "lost" makes the amount negative; with no direction word, the Bust outcome does.
        Assert.Equal(-50000, DealerChatParser.Parse("Aeris Vale: 16 - Loss (lost 50k)").Amount);
        Assert.Equal(-50000, DealerChatParser.Parse("Aeris Vale: 23 - Bust (50k)").Amount);
        // "won" keeps the amount positive, and the part after "@" is read as the entry's world.
        Assert.Equal(75000, DealerChatParser.Parse("Aeris Vale@Twintania: 21 - Blackjack (won 75k)").Amount);
        Assert.Equal("Twintania", DealerChatParser.Parse("Aeris Vale@Twintania: 21 - Blackjack (won 75k)").EntryWorld);
        // "Total" is not taken as a player's name, so this line isn't a bet entry.
        Assert.NotEqual(DealerMessageKind.BetEntry, DealerChatParser.Parse("Total: 50k").Kind);

        var summary = DealerChatParser.Parse("Results: Winners: Aeris Vale, Kira Dawn | Lost: Bo Rin");
        // "Winners" maps to Win and "Lost" to Loss, and each group keeps its names in order.
        Assert.Equal(["Win:Aeris Vale,Kira Dawn", "Loss:Bo Rin"],
            summary.ResultGroups.Select(group => group.Outcome + ":" + string.Join(",", group.Names)));
    }

    [Theory]
    [InlineData("1,5", "k", 1500L)]
    [InlineData("1.500", "k", 1500000L)]
    [InlineData("1,5", "gil", 15L)]
    [InlineData("2.5", "mio", 2500000L)]
    public void Amounts_ReadSeparatorsAsDecimalsOnlyBeforeAUnit(string digits, string unit, long expected)
    {
        // Worked cases: "1,5" k gives 1,500 and "2.5" mio gives 2,500,000, but "1.500" k gives
        // 1,500,000 and "1,5" gil gives 15, since the separator is dropped there.
        Assert.Equal(expected, DealerChatParser.ReadAmount(digits, unit));
    }

    [Fact]
    public void Dice_NeedTheRangeUnlessLoose_AndHandIndexesAreNotTakenForTotals()
    {
        // The dice value needs the 1-13 range: a 1-100 roll gives no value, and "rolls 9" only
        // counts with the last argument set to true.
        Assert.Equal(7, DealerChatParser.Parse("Random! (1-13) 7").DiceValue);
        Assert.NotEqual(DealerMessageKind.DiceRoll, DealerChatParser.Parse("Aeris rolls 9").Kind);
        Assert.Equal(9, DealerChatParser.Parse("Aeris rolls 9", null, null, true).DiceValue);
        Assert.Null(DealerChatParser.Parse("Random! (1-100) 57").DiceValue);

        // "2nd hand", "[Hand 2]" and "(hand 2)" set the hand index; the 2 is never read as a
        // total, so only "You have 11" or "Your hand: 16" give one.
        Assert.Equal(2, DealerChatParser.Parse("Aeris Vale (2nd hand), your hand: ♠10 ♥6").HandIndex);
        var marked = DealerChatParser.Parse("Aeris Vale, your turn! [Hand 2] You have 11. Would you like to hit or stand?");
        Assert.Equal((2, 11), (marked.HandIndex!.Value, marked.PlayerTotal!.Value));
        Assert.Null(DealerChatParser.Parse("Aeris Vale (hand 2), would you like to hit or stand?").PlayerTotal);
        Assert.Equal(16, DealerChatParser.Parse("Your hand: 16").PlayerTotal);
    }

    [Fact]
    public void EventTemplates_MatchTheWholeLine_AndFillTheirPlaceholders()
    {
        var templates = new List<DealerEventRule>
        {
            new() { Event = DealerEventType.ResultLoss, Template = "Lose: {player} ({amount})" },
            new() { Event = DealerEventType.None, Template = "Anything {player}" },
        };
        // The surrounding tildes don't stop the match, but the trailing "again" at 658 does, and a
        // None template never applies.
        var loss = DealerChatParser.Parse("~ Lose: Aeris Vale (20k) ~", null, null, templates, false);
        // A ResultLoss template yields a result summary with the amount made negative.
        Assert.Equal((DealerMessageKind.ResultSummary, -20000L, true), (loss.Kind, loss.Amount, loss.FromEventTemplate));
        Assert.Equal("Aeris Vale", loss.ResultGroups.Single().Names.Single());
        Assert.False(DealerChatParser.Parse("Lose: Aeris Vale (20k) again", null, null, templates, false).FromEventTemplate);
        Assert.False(DealerChatParser.Parse("Anything Aeris", null, null, templates, false).FromEventTemplate);

        var bet = new List<DealerEventRule> { new() { Event = DealerEventType.BetPlaced, Template = "{player} stakes {bet}" } };
        // The {bet} placeholder fills BetAmount, read with the same k unit as other amounts.
        Assert.Equal(20000L, DealerChatParser.Parse("Aeris Vale stakes 20k", null, null, bet, false).BetAmount);
    }
}
