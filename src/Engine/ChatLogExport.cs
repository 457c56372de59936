/*
 * Builds a plain-text snapshot of a blackjack session and saves it to disk. Write picks a
 * timestamped file under the plugin's config directory and fills it with Build, which reads the
 * live TableState, Configuration and StatsBook without changing them. Build emits its sections in
 * a fixed order: header, identity, channels, table rules, current table, the chat as readable
 * lines, the same chat encoded through RoundReplayInputParser, and the round log. The helpers Or,
 * Join and Cards supply placeholder text for blank names, empty lists and empty card lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BlackjackSolver.Engine;

// Writes one text file holding the session chat, the configuration in force and the
// stats, so a recorded session can be replayed against new code offline.
public static class ChatLogExport
{
    /// <summary>
    /// Returns the full path of the written file, or null when the directory lookup, folder
    /// creation, text building or write throws; the error is logged instead of reaching the caller.
    /// </summary>
    public static string? Write(TableState state, Configuration configuration, StatsBook stats)
    {
        try
        {
            var directory = Path.Combine(Plugin.PluginInterface.GetPluginConfigDirectory(), "exports");
            // CreateDirectory does nothing if the folder already exists, so repeated exports share
            // one folder.
            Directory.CreateDirectory(directory);
            // The file is named by local time to the second, so two exports in the same second get
            // the same path and the later one overwrites the earlier.
            var path = Path.Combine(directory, $"chatlog-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt");
            // UTF8Encoding(true) makes the file start with a byte order mark.
            File.WriteAllText(path, Build(state, configuration, stats), new UTF8Encoding(true));
            return path;
        }
        catch (Exception error)
        {
            Plugin.Log.Error(error, "Could not write the chat log export.");
            return null;
        }
    }

    /// <summary>
    /// Kept public and apart from Write so the text can be produced without touching the file
    /// system. Booleans, enums and numbers appear through their default ToString.
    /// </summary>
    public static string Build(TableState state, Configuration configuration, StatsBook stats)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Blackjack Solver - chat log export");
        builder.AppendLine($"written        {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // When the player state is not loaded, the character name is never read.
        builder.AppendLine($"character      {(Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : "not logged in")}");
        builder.AppendLine($"dealer filter  {Or(configuration.DealerNameFilter, "(session auto-lock)")}");
        builder.AppendLine($"dealer seen as {Or(state.DealerName, "(unknown)")}");

        builder.AppendLine();
        builder.AppendLine("-- identity ------------------------------------------------");
        builder.AppendLine($"match first name    {configuration.MatchFirstName}");
        builder.AppendLine($"accept unnamed      {configuration.AcceptUnnamedPrompts}");
        builder.AppendLine($"auto-lock dealer    {configuration.AutoLockDealerOnPrompt}");
        builder.AppendLine($"your aliases        {Join(configuration.Aliases)}");
        builder.AppendLine($"dealer aliases      {Join(configuration.DealerAliases)} (configured)");
        // The line above lists aliases from the configuration, this one those the table state
        // picked up during play; both share a label and differ only by the suffix.
        builder.AppendLine($"dealer aliases      {Join(state.DealerAliases)} (learned)");
        foreach (var profile in configuration.DealerProfiles)
        {
            builder.AppendLine($"dealer profile      {Or(profile.Name, "(unnamed)")} -> {Or(profile.SenderName, "(sender not set)")}");
            foreach (var phrase in profile.Phrases)
                builder.AppendLine($"action phrase       {phrase.Action} = \"{phrase.Phrase}\"");
            foreach (var template in profile.Events)
                builder.AppendLine($"event template      {template.Event} = \"{template.Template}\"");
        }

        builder.AppendLine();
        builder.AppendLine("-- channels ------------------------------------------------");
        builder.AppendLine($"quick setup {configuration.QuickSetupCompleted}  " +
                           $"settings view {(configuration.AdvancedSettings ? "advanced" : "simple")}");
        builder.AppendLine($"party {configuration.ListenParty}  alliance {configuration.ListenAlliance}  " +
                           $"say {configuration.ListenSay}  shout {configuration.ListenShout}  " +
                           $"tell {configuration.ListenTell}  trades {configuration.TrackTrades}");

        builder.AppendLine();
        builder.AppendLine("-- table rules ---------------------------------------------");
        builder.AppendLine($"dealer draws until {configuration.DealerDrawsUntil}, hits soft limit {configuration.DealerHitsSoftLimit}");
        builder.AppendLine($"double {configuration.RuleAllowDouble}, split {configuration.RuleAllowSplit}, " +
                           $"double after split {configuration.DoubleAfterSplit}, hands {configuration.MaxHands}");
        builder.AppendLine($"blackjack pays {configuration.NaturalBlackjackMultiplier}, " +
                           $"3+ card 21 pays {configuration.DirtyBlackjackMultiplier}, " +
                           $"charlie {configuration.CharlieEnabled} at {configuration.CharlieCards}");

        builder.AppendLine();
        builder.AppendLine("-- table right now -----------------------------------------");
        builder.AppendLine($"round {state.Round}, phase {state.Phase}, over {state.RoundOver}, " +
                           $"my turn {state.IsMyTurn}, dealer playing {state.DealerIsPlaying}");
        builder.AppendLine($"prompts seen {state.PromptsSeen}, mine {state.PromptsForMe}");
        builder.AppendLine($"turn holder    {Or(state.CurrentTurnName, "(none)")}");
        builder.AppendLine($"dice go to     {state.DiceGoTo}");
        // A dealer total that has not been announced prints as a dash.
        builder.AppendLine($"dealer cards   {Cards(state.DealerCards)} announced {state.DealerAnnouncedPoints?.ToString() ?? "-"}");
        builder.AppendLine($"offers         H{state.OffersHit} S{state.OffersStand} D{state.OffersDouble} " +
                           $"P{state.OffersSplit} U{state.OffersSurrender}");
        builder.AppendLine($"cards uncertain {state.CardsUncertain}");
        foreach (var hand in state.Hands)
            builder.AppendLine($"hand {hand.Index}{(hand.Index == state.ActiveHand ? " (active)" : string.Empty)}  " +
                               $"cards {Cards(hand.Cards)}  announced {hand.AnnouncedTotal?.ToString() ?? "-"}" +
                               $"{(hand.AnnouncedSoft ? " (soft)" : string.Empty)}  outcome {hand.Outcome}  " +
                               $"doubled {hand.DoubledDown} pending-card {hand.AwaitingDoubleCard}");
        // N0 formats with group separators and no decimals, following the current culture.
        builder.AppendLine($"bet on table   {state.Bet?.ToString("N0") ?? "-"}");
        // Until the bank tracker has a baseline, a note replaces the own balance.
        builder.AppendLine($"bank counted   {(stats.Bank.HasBaseline ? stats.Bank.OwnBalance.ToString("N0") : "not started")}");
        builder.AppendLine($"bank per dealer {stats.Bank.DealerBalance?.ToString("N0") ?? "-"}");
        builder.AppendLine($"names seen     {Join(state.SeenNames)}");
        builder.AppendLine($"known players  {Join(state.KnownPlayers)}");

        builder.AppendLine();
        builder.AppendLine("-- chat, oldest first --------------------------------------");
        builder.AppendLine("time      kind                 sender / text");
        builder.AppendLine("           -> what was read out of it");
        builder.AppendLine();
        // The sender prefix is dropped when the sender is blank, so those lines show text only,
        // and the arrow line with Detail is written only when Detail has content.
        foreach (var entry in state.Sniffer)
        {
            // Kind is left-aligned and padded to 20 characters so the text column lines up under
            // the header.
            builder.AppendLine($"{entry.Time:HH:mm:ss}  {entry.Kind,-20} " +
                               $"{(string.IsNullOrWhiteSpace(entry.Sender) ? string.Empty : entry.Sender + ": ")}{entry.Text}");
            if (!string.IsNullOrWhiteSpace(entry.Detail))
                builder.AppendLine($"           -> {entry.Detail}");
        }

        // The same chat again, in the machine-readable form the replay tool checks
        // against. The lines above are for reading; these are for comparing.
        builder.AppendLine();
        builder.AppendLine("-- replay data v1 (machine-readable) ----------------------");
        // One encoded line per sniffer entry, in the same order as the readable listing above, so
        // the two sections match entry for entry.
        foreach (var entry in state.Sniffer)
            builder.AppendLine(RoundReplayInputParser.EncodeMachineLine(entry));

        builder.AppendLine();
        builder.AppendLine("-- round log -----------------------------------------------");
        foreach (var entry in state.Log)
            builder.AppendLine($"{entry.Time:HH:mm:ss}  {(entry.AboutMe ? "*" : " ")} {entry.Text}");
        return builder.ToString();
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing.
    /// </summary>
    private static string Or(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static string Join(IReadOnlyList<string> values)
        => values.Count == 0 ? "(none)" : string.Join(", ", values);

    private static string Cards(IReadOnlyList<Card> cards)
    {
        // An empty list prints "(none)" without calling HandMath, so Describe only ever receives
        // cards.
        if (cards.Count == 0) return "(none)";
        var tokens = new string[cards.Count];
        for (var i = 0; i < cards.Count; i++) tokens[i] = cards[i].ToString();
        // For example, two cards print as their two tokens separated by a space, followed by "="
        // and HandMath's description of the hand.
        return $"{string.Join(" ", tokens)} = {HandMath.Describe(cards)}";
    }
}
