using System.Collections.Generic;

namespace BlackjackSolver.Engine;

/// <summary>
/// A playing card as it appears in blackjack. <see cref="Rank"/> is 1 for an Ace, 2-10 for face
/// value, and 11, 12 and 13 for the Jack, Queen and King, all of which count as ten.
/// </summary>
public readonly struct Card
{
    public Card(int rank, CardSuit suit = CardSuit.Unknown)
    {
        Rank = rank;
        Suit = suit;
    }

    public int Rank { get; }

    public CardSuit Suit { get; }

    /// <summary>The number this card contributes to a hand's total, before any ace is counted as
    /// eleven rather than one.</summary>
    public int Value => Rank < 10 ? Rank : 10;

    public bool IsAce => Rank == 1;

    /// <summary>Label, e.g. "A", "K", "10".</summary>
    public string Label => Rank switch
    {
        1 => "A",
        11 => "J",
        12 => "Q",
        13 => "K",
        _ => Rank.ToString()
    };

    public string SuitGlyph => Suit switch
    {
        CardSuit.Spades => "♠",
        CardSuit.Hearts => "♥",
        CardSuit.Diamonds => "♦",
        CardSuit.Clubs => "♣",
        _ => string.Empty
    };

    public bool IsRedSuit => Suit is CardSuit.Hearts or CardSuit.Diamonds;

    /// <summary>
    /// With an unknown suit the glyph is empty and this is just the label, e.g. "K".
    /// </summary>
    public override string ToString() => SuitGlyph + Label;
}

/// <summary>Valuation of a hand once suits don't matter any more.</summary>
public static class HandMath
{
    /// <summary>
    /// The sum of a hand with every ace counted as one, plus whether an ace is in it.
    /// </summary>
    public static (int Hard, bool HasAce) Sum(IReadOnlyList<Card> cards)
    {
        int total = 0;
        bool hasAce = false;
        for (int i = 0; i < cards.Count; i++)
        {
            // Value counts an ace as one and a face card as ten, so this is the hard total; A, K,
            // 5 gives 16 with HasAce set.
            total += cards[i].Value;
            // A flag is enough: two aces counted as eleven would make 22, so at most one ace can
            // ever be eleven.
            if (cards[i].IsAce)
                hasAce = true;
        }

        return (total, hasAce);
    }

    /// <summary>The hand's value, counting an ace as eleven when that stays within 21 and as one
    /// otherwise.</summary>
    public static int Best(int hard, bool hasAce) =>
        hasAce && hard + 10 <= 21 ? hard + 10 : hard;

    /// <summary>True when an ace is still being counted as eleven.</summary>
    public static bool IsSoft(int hard, bool hasAce) =>
        hasAce && hard + 10 <= 21;

    public static int Best(IReadOnlyList<Card> cards)
    {
        var (hard, hasAce) = Sum(cards);
        return Best(hard, hasAce);
    }

    public static string Describe(IReadOnlyList<Card> cards)
    {
        var (hard, hasAce) = Sum(cards);
        return Describe(hard, hasAce);
    }

    /// <summary>Shows both counts for a soft hand, e.g. "7/17".</summary>
    public static string Describe(int hard, bool hasAce)
    {
        // Above 21 no ace can be eleven, so a bust total shows as a single number, e.g. "25".
        if (hard > 21)
            return hard.ToString();
        if (!IsSoft(hard, hasAce))
            return hard.ToString();
        return $"{hard}/{hard + 10}";
    }
}
