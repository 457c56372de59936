/*
 * Holds the plugin's saved settings: the outgoing chat channel and the wording for each action,
 * which chat sources and dealers to listen to, window and theme options, and the table rules the
 * analysis uses. BuildRules copies the rule fields into a TableRules with clamped ranges.
 * ChannelPrefix and MessageFor choose the text sent for a recommended action.
 * EnsureRecognitionDefaults repairs a freshly loaded config and reports whether anything changed,
 * so the caller knows to call Save.
 */
using System;
using System.Collections.Generic;
using Dalamud.Configuration;
using BlackjackSolver.Engine;
using BlackjackSolver.Helper;
using BlackjackSolver.Windows;

namespace BlackjackSolver;

[Serializable]
public class Configuration : IPluginConfiguration
{
    /// <summary>
    /// A new config starts at 4, so the migration branch in EnsureRecognitionDefaults skips it; a
    /// loaded config with a lower value is raised to 4 there.
    /// </summary>
    public int Version { get; set; } = 4;

    public bool IsConfigWindowMovable { get; set; } = true;
    public bool SomePropertyToBeSavedAndWithADefault { get; set; } = true;

    // ----- chat output -----
    public int InputNumber { get; set; }
    /// <summary>
    /// Chooses which of the three prefix strings below ChannelPrefix returns; any other enum value
    /// falls back to a literal "/say".
    /// </summary>
    public ChatType SelectedChatType { get; set; }

    public string SayMessage { get; set; } = "/say";
    public string AllianceMessage { get; set; } = "/alliance";
    public string PartyMessage { get; set; } = "/party";

    /// <summary>
    /// Returned by MessageFor; each suffix matches a PlayerAction member (S Stand, H Hit, D Double,
    /// Sp Split, Su Surrender).
    /// </summary>
    public string FrontMessageS { get; set; } = "Stand";
    public string FrontMessageH { get; set; } = "Hit";
    public string FrontMessageD { get; set; } = "Double";
    public string FrontMessageSp { get; set; } = "Split";
    public string FrontMessageSu { get; set; } = "Surrender";

    public bool isClickable { get; set; }
    public bool DryRun { get; set; }

    // ----- who to listen to -----
    public bool ListenEnabled { get; set; } = true;
    public bool ListenParty { get; set; } = true;
    public bool ListenAlliance { get; set; } = true;
    public bool ListenSay { get; set; } = true;
    public bool ListenTell { get; set; } = true;
    public bool ListenShout { get; set; } = false;

    /// <summary>Also count the dealer's trades as events - that is what makes "gamble count" work.</summary>
    public bool TrackTrades { get; set; } = true;

    public bool AcceptUnnamedPrompts { get; set; } = false;

    /// <summary>Recommended: keep one casino run exclusive per dealer.</summary>
    public bool AutoLockDealerOnPrompt { get; set; } = true;

    public string DealerNameFilter { get; set; } = string.Empty;
    public List<string> Aliases { get; set; } = new();

    /// <summary>true = match the dealer by forename (what a name tag shows); false = full name in distance order.</summary>
    public bool MatchFirstName { get; set; } = true;

    /// <summary>When set, only the named dealer is followed. Empty = follow whoever opens a round.</summary>
    public List<string> DealerAliases { get; set; } = new();

    /// <summary>Installable language packs. Built-in dealers connect to plugin-owned phrase profiles.</summary>
    public List<DealerProfile> DealerProfiles { get; set; } = new();

    /// <summary>Legacy single-pack rules, retained only for migration.</summary>
    public List<DealerPhraseRule> DealerPhraseRules { get; set; } = new();
    public bool ShowChatSniffer { get; set; }
    public bool ShowManualEntry { get; set; }

    // ----- window -----
    public bool AutoOpenOnTurn { get; set; } = true;
    public bool EchoOnTurn { get; set; } = true;
    public bool ShowRoundLog { get; set; } = true;
    public bool AdvancedSettings { get; set; }
    public bool QuickSetupCompleted { get; set; }
    public BlackjackVisualTheme Theme { get; set; }
    public bool ShowEvNumbers { get; set; } = true;
    public bool ShowRoundFlourish { get; set; } = true;
    public float RoundFlourishSeconds { get; set; } = 4.5f;
    public int RoundFlourishConfetti { get; set; } = 54;

    // ----- table knowledge (for more precise analysis) -----
    public int DealerDrawsUntil { get; set; } = 17;
    public bool DealerHitsSoftLimit { get; set; } = true;
    public bool RuleAllowDouble { get; set; } = true;
    public bool RuleAllowSplit { get; set; } = true;
    public bool DoubleAfterSplit { get; set; }
    public int MaxHands { get; set; } = 2;
    public float NaturalBlackjackMultiplier { get; set; } = 1.5f;
    public float DirtyBlackjackMultiplier { get; set; } = 1f;
    public bool CharlieEnabled { get; set; } = false;
    public int CharlieCards { get; set; } = 5;

    /// <summary>
    /// Each call builds a new TableRules, so later edits to these properties do not reach an
    /// already built instance. Only three values are clamped: DealerDrawsUntil to 2..21, MaxHands
    /// to 2..10 and CharlieCards to 3..9. For example, a stored MaxHands of 1 yields 2, and 12
    /// yields 10. The payout multipliers and the flags are copied unchecked.
    /// </summary>
    public TableRules BuildRules() => new()
    {
        DealerDrawsUntil = Math.Clamp(DealerDrawsUntil, 2, 21),
        DealerHitsSoftLimit = DealerHitsSoftLimit,
        AllowDouble = RuleAllowDouble,
        AllowSplit = RuleAllowSplit,
        DoubleAfterSplit = DoubleAfterSplit,
        MaxHands = Math.Clamp(MaxHands, 2, 10),
        NaturalBlackjackMultiplier = NaturalBlackjackMultiplier,
        DirtyBlackjackMultiplier = DirtyBlackjackMultiplier,
        CharlieEnabled = CharlieEnabled,
        CharlieCards = Math.Clamp(CharlieCards, 3, 9),
    };

    // ----- outgoing chat -----
    public string ChannelPrefix => SelectedChatType switch
    {
        ChatType.Say => SayMessage,
        ChatType.Alliance => AllianceMessage,
        ChatType.Party => PartyMessage,
        _ => "/say",
    };

    /// <summary>
    /// Any action not listed here maps to an empty string.
    /// </summary>
    public string MessageFor(PlayerAction action) => action switch
    {
        PlayerAction.Hit => FrontMessageH,
        PlayerAction.Stand => FrontMessageS,
        PlayerAction.Double => FrontMessageD,
        PlayerAction.Split => FrontMessageSp,
        PlayerAction.Surrender => FrontMessageSu,
        _ => string.Empty,
    };

    /// <summary>Called once after loading; fills in lists that older configs do not contain.</summary>
    public bool EnsureRecognitionDefaults()
    {
        // Set by each repair below and returned, so the caller saves only when something was
        // actually fixed.
        bool changed = false;
        if (Aliases == null) { Aliases = new List<string>(); changed = true; }
        if (DealerAliases == null) { DealerAliases = new List<string>(); changed = true; }
        if (DealerProfiles == null) { DealerProfiles = new List<DealerProfile>(); changed = true; }
        if (DealerPhraseRules == null) { DealerPhraseRules = new List<DealerPhraseRule>(); changed = true; }
        // Walks backwards so that RemoveAt on a null entry does not shift the entries still to be
        // visited.
        for (int i = DealerProfiles.Count - 1; i >= 0; i--)
        {
            var profile = DealerProfiles[i];
            if (profile == null) { DealerProfiles.RemoveAt(i); changed = true; continue; }
            // Replacing a null Name or SenderName does not set changed, so this repair alone does
            // not trigger a save.
            profile.Name ??= string.Empty;
            profile.SenderName ??= string.Empty;
            if (profile.Phrases == null) { profile.Phrases = new List<DealerActionPhrase>(); changed = true; }
            if (profile.Events == null) { profile.Events = new List<DealerEventTemplate>(); changed = true; }
        }
        // Runs only after every list is known to be non-null; a migration that reports work also
        // counts as a change.
        if (DealerProfileCatalog.MigrateLegacyRules(DealerProfiles, DealerPhraseRules))
        {
            changed = true;
        }
        // Runs after the profile repair and migration, so an old config is both repaired and moved
        // to version 4 in a single pass.
        if (Version < 4)
        {
            // Configs from older versions skip the quick setup and keep the familiar expert interface.
            QuickSetupCompleted = true;
            Version = 4;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Depends on the static PluginInterface having been injected, so this cannot be used before
    /// the plugin is constructed.
    /// </summary>
    public void Save() => Plugin.PluginInterface.SavePluginConfig(this);
}
