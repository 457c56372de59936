/*
 * Drives the chat watcher end to end through a Harness that feeds lines by channel and sender and
 * exposes the table state, configuration, statistics and host command. Lines pass channel and
 * sender filters and may be held until a dealer is locked. They then move the table through bets,
 * prompts, dice-dealt cards, player actions and results. Meanwhile Stats books each player's bets,
 * outcomes and trade-based bank totals. Each test scripts a short round and checks phase, hands,
 * bets and books.
 */
using BlackjackSolver.Engine;
using Dalamud.Game.Text;

namespace BlackjackSolver.Tests;

/// <summary>How the chat watcher decides whom to trust and what a round does to the table and the books.</summary>
public class WatcherTests
{
    [Fact]
    public void AutoLock_NeedsACompletePromptForMeOrShowingBothHands_NeverAnOutgoingTell()
    {
        using (var h = new Harness())
        {
            // A prompt for another player without totals does not lock the dealer, nor does the
            // same text sent as an outgoing tell.
            h.Deal("Kira Dawn, your turn! Would you like to hit or stand?");
            h.Chat(XivChatType.TellOutgoing, Harness.Dealer, "Aeris Vale, your turn! Would you like to hit or stand?");
            Assert.Equal(string.Empty, h.State.DealerName);

            // A prompt that shows both totals locks the dealer even though it addresses someone
            // else, and the turn stays not the player's.
            h.Deal("Kira Dawn, your turn! You have 14, dealer shows 6. Would you like to hit or stand?");
            Assert.Equal(Harness.Dealer, h.State.DealerName);
            Assert.False(h.State.IsMyTurn);
        }

        using var off = new Harness();
        // With auto-lock off, even a full prompt for the player leaves the dealer unset.
        off.Config.AutoLockDealerOnPrompt = false;
        off.PlayToPrompt();
        Assert.Equal(string.Empty, off.State.DealerName);
    }

    [Fact]
    public void PlayerIdentity_TakesAWorldJoinedToTheName_AndNeverAMissingName()
    {
        // The world name joined to the player name without a space still matches. A null on either
        // side does not.
        Assert.True(RecognitionText.PlayerIdentityEquals("Aeris Vale", "Aeris ValeTwintania"));
        Assert.False(RecognitionText.PlayerIdentityEquals(null, "Aeris Vale"));
        Assert.False(RecognitionText.PlayerIdentityEquals("Aeris Vale", null));
    }

    [Fact]
    public void HeldLines_AreReplayedForTheLockedDealerOnly_AndRepeatsWithinFourSecondsCountOnce()
    {
        using var h = new Harness();
        // The party line is held too, so three lines wait in the sniffer and nothing is booked
        // before a dealer is locked.
        h.Chat(XivChatType.Party, "Kira Dawn", "Aeris Vale: 90k");
        h.Deal("New round! Place your bets.");
        h.Deal("Aeris Vale: 50k");
        // This repeat falls within four seconds of the first bet and is booked once.
        h.Deal("Aeris Vale: 50k");
        Assert.Empty(h.Stats.Players);
        Assert.Equal(3, h.State.Sniffer.Count);

        // The prompt locks the dealer and replays only that dealer's held lines: 50k is booked
        // once, and the party line's 90k is dropped.
        h.Deal("Aeris Vale, your turn! Would you like to hit or stand?");
        Assert.Equal(50000, h.Stats.Players.Values.Single().TotalBet);
        Assert.Equal(50000, h.State.Bet);
    }

    [Fact]
    public void ZoneDice_WithoutASender_CountOnlyWhileACardIsExpectedFromTheTrustedDealer()
    {
        using var h = new Harness();
        // A senderless roll before any round adds no hand.
        h.Chat(Harness.ZoneDice, string.Empty, "Random! (1-13) 3");
        Assert.Empty(h.State.Hands);

        h.PlayToPrompt();
        // The prompt leaves a card expected, so the 4 joins the player's hand and makes 20.
        h.Chat(Harness.ZoneDice, string.Empty, "Random! (1-13) 4");
        Assert.Equal(20, h.State.Hands.Single().Best);
        h.Deal("Aeris Vale stands on 20.");
        // After the stand no card is expected, so the 8 reaches neither the hand, which keeps
        // three cards, nor the dealer, who keeps only the up card.
        h.Chat(Harness.ZoneDice, string.Empty, "Random! (1-13) 8");
        Assert.Equal(3, h.State.Hands.Single().Cards.Count);
        Assert.Empty(h.State.DealerCards.Skip(1));
    }

    [Fact]
    public void ChannelsAndSenders_OnlyListenedChannelsAndTheTrustedDealerCount()
    {
        using var h = new Harness();
        h.Config.DealerNameFilter = Harness.Dealer;
        // Shout is not listened to and party is not the locked dealer, so only the incoming tell's
        // 30k counts.
        h.Chat(XivChatType.Shout, Harness.Dealer, "Aeris Vale: 10k");
        h.Chat(XivChatType.Party, "Kira Dawn", "Aeris Vale: 20k");
        h.Chat(XivChatType.TellIncoming, Harness.Dealer, "Aeris Vale: 30k");
        Assert.Equal(30000, h.Stats.Players.Values.Single().TotalBet);

        // With listening off this line is not processed, and no second player appears.
        h.Config.ListenEnabled = false;
        h.Deal("Kira Dawn: 40k");
        Assert.Single(h.Stats.Players);
    }

    [Fact]
    public void Trades_CountOnlyWithTheDealerAsPartnerWithinTheOpenTrade()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        // Gil in a trade whose partner is not the dealer is ignored and sets no bank baseline.
        h.Chat(Harness.System, string.Empty, "Kira Dawn wishes to trade with you.");
        h.Chat(Harness.System, string.Empty, "You hand over 5,000 gil.");
        Assert.False(h.Stats.Bank.HasBaseline);

        h.Chat(Harness.System, string.Empty, "Lyra Moonfall wishes to trade with you.");
        // Only the 7,000 received in the dealer's open trade is booked. The 9,000 handed over
        // after Trade complete falls outside any trade and leaves deposits at 0.
        h.Chat(Harness.System, string.Empty, "You receive 7,000 gil.");
        h.Chat(Harness.System, string.Empty, "Trade complete.");
        h.Chat(Harness.System, string.Empty, "You hand over 9,000 gil.");
        Assert.Equal((-7000L, 7000L, 0L), (h.Stats.Bank.OwnBalance, h.Stats.Bank.TotalPaidOut, h.Stats.Bank.TotalDeposited));
    }

    [Fact]
    public void Double_RaisesTheBet_TakesOneCard_AndResolvesTheHand()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        h.Deal("Aeris Vale doubles down.");
        // Doubling raises the bet to 100k and takes one card. The 9 on 16 busts the hand, ends the
        // turn and routes no further dice.
        h.Chat(Harness.ZoneDice, string.Empty, "Random! (1-13) 9");

        var hand = h.State.Hands.Single();
        Assert.Equal((100000L, HandOutcome.Busted, false), (h.State.Bet!.Value, hand.Outcome, h.State.IsMyTurn));
        Assert.Equal(100000, h.Stats.Players.Values.Single().TotalBet);
        Assert.Equal(DealTarget.Nobody, h.State.DiceGoTo);
    }

    [Fact]
    public void Split_MovesTheSecondCardToASecondHand_AndSurrenderLosesHalfTheStake()
    {
        using var h = new Harness();
        h.Deal("New round! Place your bets.");
        h.Deal("Aeris Vale: 10k");
        h.Deal("Aeris Vale, your turn! Your hand: ♠8 ♥8, dealer shows ♣6. Would you like to hit, stand or split?");
        h.Deal("Aeris Vale splits the hand!");
        // Splitting 8s leaves hands 1 and 2 holding one 8 each.
        Assert.Equal(["1:8", "2:8"], h.State.Hands.Select(hand => $"{hand.Index}:{hand.Best}"));

        // The reset command starts the second scenario from a cleared table.
        h.Host.RunCommand("/bjhelp reset");
        h.Deal("New round! Place your bets.");
        h.Deal("Aeris Vale: 10k");
        h.Deal("Aeris Vale, your turn! You have 16, dealer shows 10. Would you like to hit, stand or surrender?");
        h.Deal("Aeris Vale surrenders.");
        h.Deal("Aeris Vale: 16 - Loss");
        // Surrender books half the 10k stake, -5,000, though the result line says Loss.
        Assert.Equal(-5000, h.Stats.MyRounds.Last().Net);
        Assert.Equal(-5000, h.Stats.Bank.TotalRoundNet);
    }

    [Fact]
    public void Pushes_AllPlayersPushSettlesEveryBettor_AndACarriedBetOpensTheNextRound()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        h.Deal("Kira Dawn: 20k");
        // The carried bet keeps the player's stake for the next round, and the all-push line
        // settles both bettors with one push each.
        h.Deal("Your bet is carried onto the next hand.");
        h.Deal("All players' bets are pushed and returned.");
        Assert.Equal([1, 1], h.Stats.Players.Values.Select(player => player.Pushes));
        Assert.True(h.State.RoundOver);

        h.Deal("New round! Bets, please.");
        Assert.Equal(2, h.State.Round);
        // The new round is round 2 and books the carried 50k again, so the player's total bet
        // reaches 100k.
        Assert.Equal(100000, h.Stats.Players.Values.First(player => player.Name == Harness.Me).TotalBet);
    }

    [Fact]
    public void Results_AreBookedOncePerHand_AndASummaryDoesNotRepeatADetailedResult()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        h.Deal("Kira Dawn: 20k");
        // The Results summary repeats both outcomes and the last line repeats the detailed loss.
        // Even so, each player has one round, the player has one MyRounds entry, and the other's
        // 20k win nets +20k.
        h.Deal("Aeris Vale: 16 - Loss (lost 50k)");
        h.Deal("Kira Dawn: 20 - Win");
        h.Deal("Results: Winners: Kira Dawn | Lost: Aeris Vale");
        h.Deal("Aeris Vale: 16 - Loss (lost 50k)!");

        Assert.Equal([1, 1], h.Stats.Players.Values.Select(player => player.Rounds));
        Assert.Equal(20000, h.Stats.Players.Values.Single(player => player.Name == "Kira Dawn").NetGil);
        Assert.Single(h.Stats.MyRounds);
    }
}
