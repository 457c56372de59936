/*
 * Renders the plugin's settings window each frame and writes every change straight into the shared
 * Configuration, calling Save after each edit. Draw shows a Simple/Advanced selector and a tab
 * bar, and the Answers, Reading chat, Table rules and Round replay tabs appear only in Advanced
 * view. Dealer selection, the chat reader list and outcome previews go through the shared
 * TableState; its Sniffer list and NoteMyOutcome are used only inside lock (state.Gate). Dealer
 * profiles are edited through DealerProfileCatalog and can be tested with DealerChatParser. The
 * replay tab runs pasted or captured chat through RoundReplayRunner, saves a misread line as a
 * phrase or event template, and then runs the replay again.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using System.Collections.Generic;
using System.Numerics;
using BlackjackSolver.Engine;

namespace BlackjackSolver.Windows;

/// <summary>
/// A Dalamud window whose frame hooks run in the order PreDraw, Draw, PostDraw. Every editing
/// buffer, selection index and status message lives in an instance field, so text typed into ImGui
/// inputs survives from one frame to the next. Dispose has an empty body, so disposing the window
/// changes nothing in the configuration or the table state.
/// </summary>
public class ConfigWindow : Window, System.IDisposable
{
    /// <summary>
    /// The settings object taken from plugin.Configuration in the constructor. Every control in
    /// this window reads its current value from here on each frame and writes edits back into it.
    /// Save is then called to persist them, so there is no separate apply step.
    /// </summary>
    private readonly Configuration configuration;
    /// <summary>
    /// Shared live table state. DealerName is read directly, but the Sniffer list and NoteMyOutcome
    /// are only touched inside lock (state.Gate), because the chat reader is shared with the rest
    /// of the plugin.
    /// </summary>
    private readonly TableState state;
    /// <summary>
    /// Text buffer for the player-alias input. It is cleared only after a non-blank alias has been
    /// added.
    /// </summary>
    private string newAlias = string.Empty;
    /// <summary>
    /// Text buffer for the dealer-alias input, handled the same way as newAlias.
    /// </summary>
    private string newDealerAlias = string.Empty;
    /// <summary>
    /// One input buffer per entry of ProfileActions, indexed by the action's position in that
    /// array, so the two lengths must stay equal. The static ProfileActions array is initialised
    /// before any instance field, so its Length is already available here.
    /// </summary>
    private readonly string[] newProfilePhrases = Enumerable.Repeat(string.Empty, ProfileActions.Length).ToArray();
    /// <summary>
    /// Position in ProfileEvents of the event type chosen for a new template. It is clamped to the
    /// array bounds every time it is used.
    /// </summary>
    private int newProfileEventIndex;
    /// <summary>
    /// Example line or template text for the new event template. It is cleared after a successful
    /// add.
    /// </summary>
    private string newProfileEventTemplate = string.Empty;
    /// <summary>
    /// Index of the profile shown in the editor, or -1 for none yet. DrawDealerProfilesTab replaces
    /// any out-of-range value with the active profile or with 0 before using it.
    /// </summary>
    private int selectedDealerProfile = -1;
    /// <summary>
    /// Index of the profile that has been armed for deletion by a first click, or -1. A second
    /// click deletes only while this equals selectedDealerProfile.
    /// </summary>
    private int deleteProfileArmed = -1;
    /// <summary>
    /// Last message from a profile action (add, remove, delete, sender change). It is shown under
    /// the profile editor until it is replaced.
    /// </summary>
    private string profileStatus = string.Empty;
    /// <summary>
    /// Message text pasted into the profile tester. UseLatestDealerLine can also fill it from the
    /// chat reader.
    /// </summary>
    private string profileTestMessage = string.Empty;
    /// <summary>
    /// Readable summary of the last tester run. When it is empty, the RECOGNISED / NOT RECOGNISED
    /// block is not drawn.
    /// </summary>
    private string profileTestResult = string.Empty;
    /// <summary>
    /// True when the last tested message parsed to anything other than DealerMessageKind.Unknown.
    /// </summary>
    private bool profileTestPassed;
    /// <summary>
    /// Pasted replay text, either an exported chat log or one dealer message per line.
    /// </summary>
    private string replayInput = string.Empty;
    /// <summary>
    /// Dealer sender used for replays. It is seeded with the current dealer and later overwritten
    /// by names found in an export header, a chosen profile or a replay result.
    /// </summary>
    private string replayDealer = string.Empty;
    /// <summary>
    /// Player name used for replays. It is seeded with the logged-in character name, or left empty
    /// when no character is loaded.
    /// </summary>
    private string replayPlayer = string.Empty;
    /// <summary>
    /// Index into configuration.DealerProfiles forced for replays, or -1 for automatic choice by
    /// exact dealer. SelectedReplayProfile treats any out-of-range value as automatic.
    /// </summary>
    private int replayProfileIndex = -1;
    /// <summary>
    /// The last document replayed. It is kept so that saving a mapping can run the same input again
    /// against the updated profile.
    /// </summary>
    private RoundReplayDocument? replayDocument;
    /// <summary>
    /// Result of the last replay. Setting it to null hides the results section until the next run.
    /// </summary>
    private RoundReplayResult? replayResult;
    /// <summary>
    /// One-line summary of the last replay run, shown above the results.
    /// </summary>
    private string replayStatus = string.Empty;
    /// <summary>
    /// Number of the replay step whose text is being mapped, or -1 when the mapping editor is
    /// hidden.
    /// </summary>
    private int replayMapStep = -1;
    /// <summary>
    /// Chooses which mapping editor is shown: true edits an event template, false edits an action
    /// phrase.
    /// </summary>
    private bool replayMapEventMode;
    /// <summary>
    /// An index into the action combo of DrawReplayMapEditor, not a PlayerAction value.
    /// </summary>
    private int replayMapAction;
    /// <summary>
    /// Position in ProfileEvents of the event type being mapped. It is clamped before each use.
    /// </summary>
    private int replayMapEventIndex;
    /// <summary>
    /// Editable text in the mapping editor. It starts as the replay line itself, or as a suggested
    /// template built from it.
    /// </summary>
    private string replayMapPhrase = string.Empty;
    /// <summary>
    /// Unedited text of the replay line being mapped. Suggestions are always rebuilt from this, not
    /// from the edited phrase.
    /// </summary>
    private string replayMapSourceText = string.Empty;
    /// <summary>
    /// Status message from the last save attempt in the mapping editor.
    /// </summary>
    private string replayMapStatus = string.Empty;
    /// <summary>
    /// Status message from the quick setup buttons.
    /// </summary>
    private string quickSetupStatus = string.Empty;

    /// <summary>
    /// The text after ### in the title is ImGui's window ID, so the visible title can change
    /// without ImGui treating it as a different window. The replay fields are seeded here so the
    /// replay tab opens with the current dealer and character already filled in.
    /// </summary>
    public ConfigWindow(Plugin plugin, TableState state)
        : base("Blackjack Solver settings###BlackjackSolverConfig")
    {
        this.state = state;
        // Only NoCollapse is set here; PreDraw adds or removes NoMove on every frame.
        Flags = ImGuiWindowFlags.NoCollapse;
        // The minimum size keeps the widest tab usable, and the maximum is left unbounded.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(460, 420),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };

        // Must run before CurrentDealerSender, which reads configuration.DealerNameFilter;
        // swapping the two lines would dereference a null field.
        configuration = plugin.Configuration;
        // Uses the configured dealer filter if there is one, otherwise the dealer the session has
        // auto-locked.
        replayDealer = CurrentDealerSender();
        // Left empty when no character is loaded; the player name can still be typed in the replay
        // tab later.
        replayPlayer = Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : string.Empty;
    }

    public void Dispose() { }

    /// <summary>
    /// Rebuilds the NoMove flag on every frame from IsConfigWindowMovable, so the Display tab
    /// toggle takes effect on the next frame without reopening the window. The window style pushed
    /// here must be popped by PostDraw on the same frame.
    /// </summary>
    public override void PreDraw()
    {
        if (configuration.IsConfigWindowMovable)
            Flags &= ~ImGuiWindowFlags.NoMove;
        else
            Flags |= ImGuiWindowFlags.NoMove;

        BjUi.PushWindowStyle();
    }

    /// <summary>
    /// Pops the style pushed in PreDraw; the push and the pop must stay paired one for one.
    /// </summary>
    public override void PostDraw()
    {
        BjUi.PopWindowStyle();
    }

    /// <summary>
    /// The view selector is drawn before the tab bar, so switching to Advanced shows the extra tabs
    /// on the same frame. Each EndTabItem runs only when its BeginTabItem returned true, and
    /// EndTabBar only when BeginTabBar did.
    /// </summary>
    public override void Draw()
    {
        DrawSettingsMode();
        ImGui.Spacing();

        if (ImGui.BeginTabBar("##bjsettings"))
        {
            if (ImGui.BeginTabItem("Quick setup"))
            {
                DrawQuickSetupTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem("Dealer profiles"))
            {
                DrawDealerProfilesTab();
                ImGui.EndTabItem();
            }

            if (ImGui.BeginTabItem("Display"))
            {
                DrawDisplayTab();
                ImGui.EndTabItem();
            }

            // The && short-circuits, so in Simple view BeginTabItem is never called for this tab
            // and there is nothing to end.
            if (configuration.AdvancedSettings && ImGui.BeginTabItem("Answers"))
            {
                DrawAnswerTab();
                ImGui.EndTabItem();
            }

            if (configuration.AdvancedSettings && ImGui.BeginTabItem("Reading chat"))
            {
                DrawReadingTab();
                ImGui.EndTabItem();
            }

            if (configuration.AdvancedSettings && ImGui.BeginTabItem("Table rules"))
            {
                DrawRulesTab();
                ImGui.EndTabItem();
            }

            if (configuration.AdvancedSettings && ImGui.BeginTabItem("Round replay"))
            {
                DrawRoundReplayTab();
                ImGui.EndTabItem();
            }

            ImGui.EndTabBar();
        }

        BjUi.DrawAccentDivider(BjTheme.Neon);
        // Every control already saves as it changes, so this button saves once more and then
        // closes the window by clearing IsOpen.
        if (BjUi.PrimaryButton("Save and close"))
        {
            configuration.Save();
            IsOpen = false;
        }
        ImGui.SameLine();
        ImGui.TextColored(BjTheme.Muted, "Changes are saved as you make them; this just closes the window.");
    }

    /// <summary>
    /// Maps the AdvancedSettings flag onto combo index 0 (Simple) or 1 (Advanced). The item string
    /// uses ImGui's zero-separated item list format, in which each item ends with \0.
    /// </summary>
    private void DrawSettingsMode()
    {
        int mode = configuration.AdvancedSettings ? 1 : 0;
        ImGui.SetNextItemWidth(150f);
        if (ImGui.Combo("Settings view", ref mode, "Simple\0Advanced\0"))
        {
            configuration.AdvancedSettings = mode == 1;
            configuration.Save();
        }
        ImGui.SameLine();
        ImGui.TextColored(BjTheme.Muted, configuration.AdvancedSettings
            ? "Parser diagnostics and uncommon options are visible."
            : "Only the settings normally needed at a table are shown.");
    }

    /// <summary>
    /// Draws the four quick setup sections in order: dealer, channel, rules and readiness. The
    /// header turns to the success colour and reads "Ready" once QuickSetupCompleted has been set.
    /// </summary>
    private void DrawQuickSetupTab()
    {
        BjUi.DrawPageHeader(
            "Quick setup",
            "Choose the dealer, table channel and core rules. Dealer profiles are only needed when this dealer uses unusual wording.",
            configuration.QuickSetupCompleted ? BjTheme.Success : BjTheme.Neon,
            configuration.QuickSetupCompleted ? "Ready" : "Four short checks");

        DrawQuickDealer();
        DrawQuickChannel();
        DrawQuickRules();
        DrawQuickReadiness();
    }

    /// <summary>
    /// Offers three ways to fix the dealer: type an exact sender, copy the current game target, or
    /// copy the session's auto-locked name. A fourth button clears the filter and turns on
    /// auto-lock instead. The line at the end reports which of these is now in effect.
    /// </summary>
    private void DrawQuickDealer()
    {
        BjUi.DrawSectionHeader("1. Dealer", "Use an exact target, or let the first complete blackjack prompt safely lock the current session.", BjTheme.Gold);
        string dealer = configuration.DealerNameFilter;
        ImGui.SetNextItemWidth(250);
        // InputText returns true on every edit, so SetQuickDealer runs on each keystroke. That
        // trims the text, updates the table state and saves every time.
        if (ImGui.InputText("Exact dealer sender##quick", ref dealer, 80))
            SetQuickDealer(dealer);

        if (BjUi.GoldButton("Use target##quickdealer"))
        {
            // The button works only while something is targeted in game. Otherwise only the status
            // message changes.
            var target = Plugin.Targets.Target;
            if (target == null)
                quickSetupStatus = "Target the dealer in game first.";
            else
            {
                SetQuickDealer(target.Name.TextValue);
                quickSetupStatus = "Dealer set to " + configuration.DealerNameFilter + ".";
            }
        }
        // This button is shown only when the table state already holds a dealer name, such as one
        // taken from auto-lock.
        if (!string.IsNullOrWhiteSpace(state.DealerName))
        {
            ImGui.SameLine();
            if (ImGui.Button("Use current auto-lock##quickdealer"))
            {
                SetQuickDealer(state.DealerName);
                quickSetupStatus = "Dealer set to " + configuration.DealerNameFilter + ".";
            }
        }
        ImGui.SameLine();
        // Clears the exact filter, turns on auto-lock and forgets the current dealer in the table
        // state. The next complete dealer prompt then locks a sender afresh.
        if (ImGui.Button("Auto-detect safely##quickdealer"))
        {
            configuration.DealerNameFilter = string.Empty;
            configuration.AutoLockDealerOnPrompt = true;
            state.ForgetDealer();
            configuration.Save();
            quickSetupStatus = "Auto-detect enabled. The first complete prompt will lock the exact sender.";
        }

        // CurrentDealerSender returns the filter when one is set and state.DealerName otherwise.
        // So the first branch reports a configured dealer, the second an auto-locked one, and the
        // third neither.
        string current = CurrentDealerSender();
        if (!string.IsNullOrWhiteSpace(configuration.DealerNameFilter))
            ImGui.TextColored(BjTheme.Success, "Exact dealer: " + configuration.DealerNameFilter);
        else if (!string.IsNullOrWhiteSpace(current))
            ImGui.TextColored(BjTheme.Success, "Auto-locked this session: " + current);
        else
            ImGui.TextColored(BjTheme.Muted, "Waiting for the first complete dealer prompt.");
        ImGui.Spacing();
    }

    /// <summary>
    /// Trims the input before storing it; for example "  Name  " is stored as "Name". Text that is
    /// blank after trimming clears the dealer in the table state instead of selecting an empty
    /// name. The result is saved in both cases.
    /// </summary>
    private void SetQuickDealer(string dealer)
    {
        configuration.DealerNameFilter = dealer.Trim();
        if (string.IsNullOrWhiteSpace(configuration.DealerNameFilter))
            state.ForgetDealer();
        else
            state.SelectDealer(configuration.DealerNameFilter);
        configuration.Save();
    }

    /// <summary>
    /// The combo index is cast straight to ChatType, so this relies on ChatType's numeric values
    /// matching the combo order Say, Alliance, Party. Choosing a channel also turns on global
    /// listening and that channel's listen flag, so answers and reading always start out on the
    /// same channel.
    /// </summary>
    private void DrawQuickChannel()
    {
        BjUi.DrawSectionHeader("2. Table channel", "Action buttons answer here. The same channel is enabled for reading.", BjTheme.Gold);
        int channel = (int)configuration.SelectedChatType;
        ImGui.SetNextItemWidth(180);
        if (ImGui.Combo("Table channel##quick", ref channel, "Say\0Alliance\0Party\0"))
        {
            configuration.SelectedChatType = (BlackjackSolver.Helper.ChatType)channel;
            configuration.ListenEnabled = true;
            EnableTableChannel();
            configuration.Save();
        }
        // The box shows as ticked only when global listening is on and the selected channel is
        // being read. Ticking it turns both on. Unticking clears only ListenEnabled and leaves the
        // channel's own flag as it was.
        bool listening = configuration.ListenEnabled && IsTableChannelListening();
        if (ImGui.Checkbox("Read dealer chat on this channel##quick", ref listening))
        {
            configuration.ListenEnabled = listening;
            if (listening)
                EnableTableChannel();
            configuration.Save();
        }

        // This writes the same DryRun flag as the test mode box on the Answers tab.
        bool dryRun = configuration.DryRun;
        if (ImGui.Checkbox("Test mode - show answers without sending", ref dryRun))
        {
            configuration.DryRun = dryRun;
            configuration.Save();
        }
        ImGui.Spacing();
    }

    /// <summary>
    /// Edits the rules that change the solver's advice. The dealer limit is clamped to 2..21 before
    /// saving, so typing 25 stores 21 and typing 0 stores 2.
    /// </summary>
    private void DrawQuickRules()
    {
        BjUi.DrawSectionHeader("3. Core table rules", "These values directly change the mathematical recommendation.", BjTheme.Gold);
        int drawsUntil = configuration.DealerDrawsUntil;
        ImGui.SetNextItemWidth(110);
        if (ImGui.InputInt("Dealer stands at##quick", ref drawsUntil, 1))
        {
            configuration.DealerDrawsUntil = System.Math.Clamp(drawsUntil, 2, 21);
            configuration.Save();
        }
        bool soft = configuration.DealerHitsSoftLimit;
        // The label is rebuilt each frame from the stored limit; with a limit of 17 it reads
        // "Dealer hits soft 17".
        if (ImGui.Checkbox($"Dealer hits soft {configuration.DealerDrawsUntil}##quick", ref soft))
        {
            configuration.DealerHitsSoftLimit = soft;
            configuration.Save();
        }
        Toggle("Double down allowed##quick", () => configuration.RuleAllowDouble, v => configuration.RuleAllowDouble = v);
        ImGui.SameLine();
        Toggle("Split allowed##quick", () => configuration.RuleAllowSplit, v => configuration.RuleAllowSplit = v);
        // The double-after-split option is hidden while splitting is off. Its stored value is kept
        // and not cleared.
        if (configuration.RuleAllowSplit)
        {
            ImGui.SameLine();
            Toggle("Double after split##quick", () => configuration.DoubleAfterSplit, v => configuration.DoubleAfterSplit = v);
        }
        // Overwrites the rule fields with a fixed set of common values. The status text asks the
        // user to check them against the dealer's table.
        if (ImGui.Button("Use common defaults##quickrules"))
        {
            ApplyCommonRules();
            quickSetupStatus = "Common rules applied. Confirm that they match the dealer.";
        }
        ImGui.SameLine();
        ImGui.TextColored(BjTheme.Muted, configuration.AdvancedSettings
            ? "Payouts, Charlie and maximum hands are in Table rules."
            : "Switch to Advanced for payouts, Charlie and maximum hands.");
        ImGui.Spacing();
    }

    /// <summary>
    /// Writes a fixed rule set and saves once at the end. CharlieEnabled is turned off but
    /// CharlieCards is left as it was, so turning Charlie back on brings back the earlier card
    /// count. Channels, messages and the dealer are not touched.
    /// </summary>
    private void ApplyCommonRules()
    {
        configuration.DealerDrawsUntil = 17;
        configuration.DealerHitsSoftLimit = true;
        configuration.RuleAllowDouble = true;
        configuration.RuleAllowSplit = true;
        configuration.DoubleAfterSplit = false;
        configuration.MaxHands = 2;
        configuration.NaturalBlackjackMultiplier = 1.5f;
        configuration.DirtyBlackjackMultiplier = 1f;
        configuration.CharlieEnabled = false;
        configuration.Save();
    }

    /// <summary>
    /// The issue list is built once per frame and controls only whether Finish setup can be
    /// clicked. The READY/CHECK rows are drawn separately and do not match it exactly: the Rules
    /// row is shown but is never an issue, and empty Hit or Stand text is an issue with no row of
    /// its own.
    /// </summary>
    private void DrawQuickReadiness()
    {
        BjUi.DrawSectionHeader("4. Ready check", null,
            configuration.QuickSetupCompleted ? BjTheme.Success : BjTheme.Neon);
        var issues = QuickSetupIssues();
        DrawQuickCheck("Character name", Plugin.PlayerState.IsLoaded, Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : "Log in first");
        // A dealer counts as ready either when a sender is known or when auto-lock is on and will
        // supply one later.
        DrawQuickCheck("Dealer identity", !string.IsNullOrWhiteSpace(CurrentDealerSender()) || configuration.AutoLockDealerOnPrompt,
            !string.IsNullOrWhiteSpace(CurrentDealerSender()) ? CurrentDealerSender() : "Safe auto-lock enabled");
        DrawQuickCheck("Chat input", configuration.ListenEnabled && IsTableChannelListening(),
            !configuration.ListenEnabled ? "Listening is off" : IsTableChannelListening() ? "Selected channel enabled" : "Selected channel is not enabled");
        DrawQuickCheck("Answer channel", !string.IsNullOrWhiteSpace(configuration.ChannelPrefix), configuration.ChannelPrefix);
        // The pattern is true for any limit from 2 to 21; the rules controls clamp to that range,
        // so this normally shows READY.
        DrawQuickCheck("Rules", configuration.DealerDrawsUntil is >= 2 and <= 21,
            $"Stand {configuration.DealerDrawsUntil}, {(configuration.DealerHitsSoftLimit ? "hit" : "stand")} soft");

        if (issues.Count == 0)
        {
            // Setting QuickSetupCompleted also turns the page header and this status text to the
            // success colour.
            if (BjUi.PrimaryButton(configuration.QuickSetupCompleted ? "Confirm setup again" : "Finish setup"))
            {
                configuration.QuickSetupCompleted = true;
                configuration.Save();
                quickSetupStatus = "Setup complete. The main window now verifies every live input.";
            }
        }
        else
        {
            // The disabled button keeps the layout the same as in the ready case. Its return value
            // is ignored, since a disabled ImGui item cannot be clicked.
            ImGui.BeginDisabled();
            BjUi.PrimaryButton("Finish setup");
            ImGui.EndDisabled();
            ImGui.SameLine();
            // All issue sentences are joined with spaces on one line next to the disabled button.
            ImGui.TextColored(BjTheme.Waiting, string.Join(" ", issues));
        }

        if (!string.IsNullOrWhiteSpace(quickSetupStatus))
        {
            ImGui.Spacing();
            ImGui.TextColored(configuration.QuickSetupCompleted ? BjTheme.Success : BjTheme.Muted, quickSetupStatus);
        }
    }

    /// <summary>
    /// Draws one status row: a coloured READY or CHECK tag, the label, then the detail text in the
    /// muted colour.
    /// </summary>
    private static void DrawQuickCheck(string label, bool ready, string detail)
    {
        ImGui.TextColored(ready ? BjTheme.Success : BjTheme.Waiting, ready ? "READY" : "CHECK");
        ImGui.SameLine();
        ImGui.TextUnformatted(label);
        ImGui.SameLine();
        ImGui.TextColored(BjTheme.Muted, "- " + detail);
    }

    /// <summary>
    /// Collects one sentence for each blocking problem, in the order character, dealer, reading,
    /// answer channel, answer texts. An empty list means Finish setup is enabled.
    /// </summary>
    private List<string> QuickSetupIssues()
    {
        var issues = new List<string>();
        if (!Plugin.PlayerState.IsLoaded) issues.Add("Character name is unavailable.");
        if (string.IsNullOrWhiteSpace(CurrentDealerSender()) && !configuration.AutoLockDealerOnPrompt)
            issues.Add("Select a dealer or enable auto-lock.");
        if (!configuration.ListenEnabled || !IsTableChannelListening()) issues.Add("Enable reading for the selected table channel.");
        if (string.IsNullOrWhiteSpace(configuration.ChannelPrefix)) issues.Add("Choose an answer channel.");
        if (string.IsNullOrWhiteSpace(configuration.FrontMessageH) || string.IsNullOrWhiteSpace(configuration.FrontMessageS))
            issues.Add("Hit and Stand answer text cannot be empty.");
        return issues;
    }

    /// <summary>
    /// Reports the listen flag for the selected table channel. Any ChatType other than Say,
    /// Alliance or Party gives false.
    /// </summary>
    private bool IsTableChannelListening() => configuration.SelectedChatType switch
    {
        BlackjackSolver.Helper.ChatType.Say => configuration.ListenSay,
        BlackjackSolver.Helper.ChatType.Alliance => configuration.ListenAlliance,
        BlackjackSolver.Helper.ChatType.Party => configuration.ListenParty,
        _ => false,
    };

    /// <summary>
    /// Only ever turns a flag on and never clears the others. Any ChatType outside the three cases
    /// leaves every flag unchanged. The caller saves afterwards.
    /// </summary>
    private void EnableTableChannel()
    {
        switch (configuration.SelectedChatType)
        {
            case BlackjackSolver.Helper.ChatType.Say: configuration.ListenSay = true; break;
            case BlackjackSolver.Helper.ChatType.Alliance: configuration.ListenAlliance = true; break;
            case BlackjackSolver.Helper.ChatType.Party: configuration.ListenParty = true; break;
        }
    }

    /// <summary>
    /// Writes the same SelectedChatType as the quick setup channel combo. Unlike that combo, it
    /// does not turn listening on.
    /// </summary>
    private void DrawAnswerTab()
    {
        ImGui.TextDisabled("What the plugin types into chat when you press an action button.");
        ImGui.Spacing();

        int channel = (int)configuration.SelectedChatType;
        ImGui.SetNextItemWidth(140f);
        if (ImGui.Combo("Answer in", ref channel, "Say\0Alliance\0Party\0"))
        {
            configuration.SelectedChatType = (BlackjackSolver.Helper.ChatType)channel;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Use the same channel the dealer runs the table in.");

        ImGui.Spacing();
        // Each TextField saves on every keystroke. Quick setup reports an issue if the Hit or
        // Stand text ends up blank.
        TextField("Hit message", "##msgHit", () => configuration.FrontMessageH, v => configuration.FrontMessageH = v);
        TextField("Stand message", "##msgStand", () => configuration.FrontMessageS, v => configuration.FrontMessageS = v);
        TextField("Double message", "##msgDouble", () => configuration.FrontMessageD, v => configuration.FrontMessageD = v);
        TextField("Split message", "##msgSplit", () => configuration.FrontMessageSp, v => configuration.FrontMessageSp = v);
        TextField("Surrender message", "##msgSurrender", () => configuration.FrontMessageSu, v => configuration.FrontMessageSu = v);
        // IsItemHovered refers to the last item submitted, which is the surrender input drawn
        // inside the TextField call above.
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Only used at tables that offer surrender.");

        ImGui.Spacing();
        // Writes configuration.isClickable, the setting that decides whether an action the dealer
        // did not offer needs CTRL to be held.
        bool clickable = configuration.isClickable;
        if (ImGui.Checkbox("Buttons always clickable", ref clickable))
        {
            configuration.isClickable = clickable;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Off: an action the dealer did not offer needs CTRL held down.");

        // This writes the same DryRun flag as the test mode box in quick setup.
        bool dryRun = configuration.DryRun;
        if (ImGui.Checkbox("Test mode - do not really send", ref dryRun))
        {
            configuration.DryRun = dryRun;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Prints what would be sent to your own chat log instead.");
    }

    /// <summary>
    /// Covers what chat is read and from whom: a global listen switch, channel flags, trade
    /// tracking, dealer auto-lock, an exact sender filter, and the name lists used to recognise the
    /// player and the dealer. Every change saves at once.
    /// </summary>
    private void DrawReadingTab()
    {
        bool listen = configuration.ListenEnabled;
        if (ImGui.Checkbox("Read the dealer's chat", ref listen))
        {
            configuration.ListenEnabled = listen;
            configuration.Save();
        }

        ImGui.Spacing();
        ImGui.TextDisabled("Channels to watch");
        Toggle("Party", () => configuration.ListenParty, v => configuration.ListenParty = v);
        ImGui.SameLine();
        Toggle("Alliance", () => configuration.ListenAlliance, v => configuration.ListenAlliance = v);
        ImGui.SameLine();
        Toggle("Say", () => configuration.ListenSay, v => configuration.ListenSay = v);
        Toggle("Shout / Yell", () => configuration.ListenShout, v => configuration.ListenShout = v);
        ImGui.SameLine();
        Toggle("Tells", () => configuration.ListenTell, v => configuration.ListenTell = v);

        Toggle("Track trades for the bank", () => configuration.TrackTrades, v => configuration.TrackTrades = v);
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Reads the game's own trade messages so gil you hand to the dealer, and gil they pay back out, show up in your bank.");

        bool autoLock = configuration.AutoLockDealerOnPrompt;
        if (ImGui.Checkbox("Auto-lock the first complete dealer prompt", ref autoLock))
        {
            configuration.AutoLockDealerOnPrompt = autoLock;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("When no dealer is configured, a complete blackjack prompt locks this table to its exact sender until Reset.");

        ImGui.Spacing();
        // The setter repeats SetQuickDealer's rule of trimming, then forgetting or selecting the
        // dealer. TextField saves afterwards, so the filter here and the one in quick setup stay
        // in step.
        TextField("Only from this sender", "##dealerfilter", () => configuration.DealerNameFilter, v =>
        {
            configuration.DealerNameFilter = v.Trim();
            if (string.IsNullOrWhiteSpace(configuration.DealerNameFilter))
                state.ForgetDealer();
            else
                state.SelectDealer(configuration.DealerNameFilter);
        });
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Matched as an exact player identity, not as a substring. Leave empty to use safe session auto-lock. The main window also has a \"Use target\" button.");

        ImGui.Spacing();
        ImGui.TextDisabled("Your own name is read from your character automatically.");
        ImGui.TextDisabled("Aliases are only needed when the dealer calls you something else.");

        bool matchFirst = configuration.MatchFirstName;
        if (ImGui.Checkbox("Also match my first name alone", ref matchFirst))
        {
            configuration.MatchFirstName = matchFirst;
            configuration.Save();
        }

        bool unnamed = configuration.AcceptUnnamedPrompts;
        if (ImGui.Checkbox("Accept prompts with no name at all", ref unnamed))
        {
            configuration.AcceptUnnamedPrompts = unnamed;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Only useful at a one-player table. Otherwise you would react to other players' hands.");

        // Each remove button's ID includes the index, so two identical alias texts still get
        // separate buttons. After a RemoveAt the loop breaks, because the later indices have
        // shifted; the rest of the list is drawn again on the next frame.
        for (int i = 0; i < configuration.Aliases.Count; i++)
        {
            ImGui.TextUnformatted(configuration.Aliases[i]);
            ImGui.SameLine();
            if (ImGui.SmallButton($"Remove##alias{i}"))
            {
                configuration.Aliases.RemoveAt(i);
                configuration.Save();
                break;
            }
        }
        ImGui.SetNextItemWidth(180f);
        ImGui.InputText("##newalias", ref newAlias, 64);
        ImGui.SameLine();
        // Button is evaluated first, so it is always drawn. The add then happens only for
        // non-blank text, which is trimmed before storing. Nothing here checks for duplicates.
        if (ImGui.Button("Add alias") && !string.IsNullOrWhiteSpace(newAlias))
        {
            configuration.Aliases.Add(newAlias.Trim());
            newAlias = string.Empty;
            configuration.Save();
        }

        ImGui.Spacing();
        ImGui.TextColored(BjTheme.Muted, "What the dealer calls their own hand");
        ImGui.TextWrapped("Most dealers say \"dealer\". One that uses a nickname instead is picked up automatically from the first prompt that names both hands; add it here if it is not.");
        // The dealer alias list uses the same remove-then-break pattern as the player aliases,
        // with its own ID prefix so the buttons of the two lists never collide.
        for (int i = 0; i < configuration.DealerAliases.Count; i++)
        {
            ImGui.TextUnformatted(configuration.DealerAliases[i]);
            ImGui.SameLine();
            if (ImGui.SmallButton($"Remove##dealeralias{i}"))
            {
                configuration.DealerAliases.RemoveAt(i);
                configuration.Save();
                break;
            }
        }
        ImGui.SetNextItemWidth(180f);
        ImGui.InputText("##newdealeralias", ref newDealerAlias, 64);
        ImGui.SameLine();
        // Adds the trimmed name only when it is not blank, then clears the buffer and saves.
        if (ImGui.Button("Add dealer name") && !string.IsNullOrWhiteSpace(newDealerAlias))
        {
            configuration.DealerAliases.Add(newDealerAlias.Trim());
            newDealerAlias = string.Empty;
            configuration.Save();
        }
    }

    /// <summary>
    /// Shows which profile matches the current dealer, lets the user create or pick a profile, and
    /// edits its name, sender, phrases and, in Advanced view, templates and tester. A profile is
    /// looked up by its exact sender, so a profile with a blank sender never matches.
    /// </summary>
    private void DrawDealerProfilesTab()
    {
        BjUi.DrawPageHeader(
            "Dealer profiles",
            "Each profile maps one exact dealer sender's action wording and optional round-event templates. Table rules, channels and the text you send stay global.",
            BjTheme.Gold,
            "Recognition");

        string dealer = CurrentDealerSender();
        // A negative result means no profile's sender matches the current dealer. The same value
        // decides the "Edit active" button and the default selection further down.
        int activeIndex = DealerProfileCatalog.FindBySender(configuration.DealerProfiles, dealer);
        if (activeIndex >= 0)
            ImGui.TextColored(BjTheme.Success, "Active now: " + ProfileLabel(configuration.DealerProfiles[activeIndex]));
        else if (!string.IsNullOrWhiteSpace(dealer))
            ImGui.TextColored(BjTheme.Muted, "No profile for current dealer: " + dealer);
        else
            ImGui.TextColored(BjTheme.Muted, "No dealer is currently selected or auto-locked.");

        // GetOrCreate returns the existing profile when one already matches the dealer.
        // activeBefore is taken first so the status can tell "already belongs" apart from
        // "created". With no dealer known, the new profile is created without a sender and stays
        // inactive until one is set.
        if (BjUi.GoldButton("New profile"))
        {
            int activeBefore = DealerProfileCatalog.FindBySender(configuration.DealerProfiles, dealer);
            var createdProfile = DealerProfileCatalog.GetOrCreate(configuration.DealerProfiles, dealer);
            selectedDealerProfile = configuration.DealerProfiles.IndexOf(createdProfile);
            deleteProfileArmed = -1;
            profileStatus = activeBefore >= 0
                ? ProfileLabel(createdProfile) + " already belongs to the current dealer."
                : string.IsNullOrWhiteSpace(dealer)
                    ? "Profile created. Set its exact sender before adding it to recognition."
                    : "Profile created for " + dealer + ".";
            configuration.Save();
        }
        if (activeIndex >= 0)
        {
            ImGui.SameLine();
            if (ImGui.Button("Edit active"))
            {
                selectedDealerProfile = activeIndex;
                deleteProfileArmed = -1;
            }
        }

        // When there are no profiles, the editor is skipped entirely. This is also how the frame
        // after deleting the last profile ends.
        if (configuration.DealerProfiles.Count == 0)
        {
            ImGui.Spacing();
            ImGui.TextWrapped("Create a profile while standing at a table, then use the current dealer. The profile becomes active immediately for future matching messages.");
            return;
        }

        // Repairs a selection left out of range by a deletion or a shortened list. For example, -1
        // with an active profile at index 2 becomes 2, and -1 with no active profile becomes 0.
        if (selectedDealerProfile < 0 || selectedDealerProfile >= configuration.DealerProfiles.Count)
            selectedDealerProfile = activeIndex >= 0 ? activeIndex : 0;

        ImGui.Spacing();
        ImGui.SetNextItemWidth(280f);
        string label = ProfileLabel(configuration.DealerProfiles[selectedDealerProfile]);
        if (ImGui.BeginCombo("Profile", label))
        {
            for (int i = 0; i < configuration.DealerProfiles.Count; i++)
            {
                bool selected = i == selectedDealerProfile;
                if (ImGui.Selectable($"{ProfileLabel(configuration.DealerProfiles[i])}##profile{i}", selected))
                {
                    selectedDealerProfile = i;
                    deleteProfileArmed = -1;
                    profileStatus = string.Empty;
                }
                if (selected)
                    ImGui.SetItemDefaultFocus();
            }
            ImGui.EndCombo();
        }

        // This is the stored profile object itself, so the edits below change
        // configuration.DealerProfiles directly before Save is called.
        var profile = configuration.DealerProfiles[selectedDealerProfile];
        ImGui.TextUnformatted("Profile name");
        string name = profile.Name;
        ImGui.SetNextItemWidth(280f);
        // The name is saved on every keystroke. ProfileLabel falls back to the sender when the
        // name is blank.
        if (ImGui.InputText("##profilename", ref name, 80))
        {
            profile.Name = name;
            configuration.Save();
        }

        ImGui.TextUnformatted("Exact dealer sender");
        string sender = profile.SenderName;
        ImGui.SetNextItemWidth(280f);
        // The buffer is reloaded from profile.SenderName on every frame. So when
        // TrySetProfileSender rejects a sender already used by another profile, the typed change
        // disappears on the next frame and the status explains why.
        if (ImGui.InputText("##profilesender", ref sender, 80))
            TrySetProfileSender(profile, sender);
        ImGui.SameLine();
        if (ImGui.SmallButton("Use current dealer##profile"))
        {
            if (string.IsNullOrWhiteSpace(dealer))
                profileStatus = "No dealer is selected or auto-locked right now.";
            else
                TrySetProfileSender(profile, dealer);
        }
        if (string.IsNullOrWhiteSpace(profile.SenderName))
            ImGui.TextColored(BjTheme.Waiting, "Inactive until an exact sender is set.");
        else if (DealerProfileCatalog.FindBySender(configuration.DealerProfiles, dealer) == selectedDealerProfile)
            ImGui.TextColored(BjTheme.Success, "This profile is active at the current table.");

        ImGui.Spacing();
        // Action phrases can be edited in both views. Event templates and the tester appear only
        // in Advanced view.
        DrawProfilePhrases(profile);
        if (configuration.AdvancedSettings)
        {
            DrawProfileEvents(profile);
            DrawProfileTester(profile);
        }
        else
        {
            ImGui.Spacing();
            ImGui.TextColored(BjTheme.Muted, "Advanced view adds full round-event templates and the profile tester.");
        }

        BjUi.DrawAccentDivider(BjTheme.Gold);
        // Deletion takes two clicks. The first click arms the current index. Changing the
        // selection resets the armed index to -1, so a confirm can never land on a different
        // profile.
        if (deleteProfileArmed != selectedDealerProfile)
        {
            if (BjUi.DangerButton("Delete profile"))
                deleteProfileArmed = selectedDealerProfile;
        }
        else
        {
            if (BjUi.DangerButton("Confirm delete"))
            {
                string deletedLabel = ProfileLabel(profile);
                configuration.DealerProfiles.RemoveAt(selectedDealerProfile);
                // Moves the selection to the previous slot when the last entry is removed, for
                // example deleting index 2 of 3 leaves 1. Removing the only profile gives -1, and
                // the next frame returns early on the empty list.
                selectedDealerProfile = System.Math.Min(selectedDealerProfile, configuration.DealerProfiles.Count - 1);
                deleteProfileArmed = -1;
                profileStatus = "Deleted " + deletedLabel + ".";
                configuration.Save();
            }
            ImGui.SameLine();
            if (ImGui.Button("Cancel##deleteprofile"))
                deleteProfileArmed = -1;
        }

        if (!string.IsNullOrWhiteSpace(profileStatus))
        {
            ImGui.Spacing();
            ImGui.TextColored(BjTheme.Muted, profileStatus);
        }
    }

    /// <summary>
    /// For each action in ProfileActions, lists that profile's phrases for the action, each with a
    /// remove button and any warning, followed by an input that adds a new phrase. Phrases are kept
    /// in one list, so each action's section scans the whole list and skips entries for other
    /// actions.
    /// </summary>
    private void DrawProfilePhrases(DealerProfile profile)
    {
        ImGui.TextColored(BjTheme.Muted, "Action wording");
        ImGui.TextWrapped("Add only the stable words that identify an action, for example \"risk it\" instead of a complete prompt containing names, cards or totals.");

        for (int actionIndex = 0; actionIndex < ProfileActions.Length; actionIndex++)
        {
            var action = ProfileActions[actionIndex];
            ImGui.Spacing();
            ImGui.TextColored(BjTheme.Gold, ActionLabel(action));

            bool hasPhrase = false;
            for (int i = 0; i < profile.Phrases.Count; i++)
            {
                var rule = profile.Phrases[i];
                if (rule.Action != action) continue;
                hasPhrase = true;
                ImGui.TextUnformatted("• " + rule.Phrase);
                ImGui.SameLine();
                // The ID holds both the action position and the list index, which keeps every
                // remove button in the window unique.
                if (ImGui.SmallButton($"Remove##profilephrase{actionIndex}_{i}"))
                {
                    profile.Phrases.RemoveAt(i);
                    profileStatus = "Removed phrase from " + ActionLabel(action) + ".";
                    configuration.Save();
                    // Breaks after removal because the phrase list has shifted; the remaining
                    // entries are drawn again on the next frame.
                    break;
                }
                // Warnings are advisory only; a phrase with a warning stays in the profile and is
                // still used.
                string warning = DealerProfileCatalog.GetPhraseWarning(rule.Phrase);
                if (!string.IsNullOrWhiteSpace(warning))
                    ImGui.TextColored(BjTheme.Waiting, "Warning: " + warning);
            }
            if (!hasPhrase)
                ImGui.TextColored(BjTheme.Muted, "No custom phrase; built-in wording still works.");

            ImGui.SetNextItemWidth(280f);
            // Passing the array element by ref lets ImGui edit each action's buffer in place, so
            // half-typed text survives switching between profiles.
            ImGui.InputText($"##newprofilephrase{actionIndex}", ref newProfilePhrases[actionIndex], 120);
            ImGui.SameLine();
            if (ImGui.SmallButton($"Add phrase##profile{actionIndex}"))
            {
                // TryAddPhrase decides whether the phrase is accepted. On failure its message
                // becomes the status and the buffer is kept so the text can be corrected.
                if (DealerProfileCatalog.TryAddPhrase(profile, action, newProfilePhrases[actionIndex], out string message))
                {
                    // The warning is taken before the buffer is cleared below, so it describes
                    // the phrase that was just added.
                    string warning = DealerProfileCatalog.GetPhraseWarning(newProfilePhrases[actionIndex]);
                    profileStatus = string.IsNullOrWhiteSpace(warning)
                        ? "Added phrase to " + ActionLabel(action) + "."
                        : "Added phrase to " + ActionLabel(action) + ". Warning: " + warning;
                    newProfilePhrases[actionIndex] = string.Empty;
                    configuration.Save();
                }
                else profileStatus = message;
            }
            // The warning is recomputed every frame from the buffer, so it updates as the user
            // types, before anything is added.
            string previewWarning = DealerProfileCatalog.GetPhraseWarning(newProfilePhrases[actionIndex]);
            if (!string.IsNullOrWhiteSpace(previewWarning))
                ImGui.TextColored(BjTheme.Waiting, "Warning: " + previewWarning);
        }
    }

    /// <summary>
    /// Lists the profile's whole-line event templates and builds a new one from an event type and
    /// an example line. The example can be turned into placeholders with Suggest placeholders. The
    /// template text must be complete; warnings come from DealerProfileCatalog and do not block an
    /// add.
    /// </summary>
    private void DrawProfileEvents(DealerProfile profile)
    {
        BjUi.DrawAccentDivider(BjTheme.Gold);
        BjUi.DrawSectionHeader("Round-event templates", "Use these only when the normal structural parser misses a dealer message. Templates match the complete line; replace changing values with {player}, {total}, {dealerTotal}, {handIndex}, {amount} or {bet}.", BjTheme.Gold);
        // Creates an empty template list when the profile has none, so the code below never meets
        // a null list.
        profile.Events ??= new List<DealerEventTemplate>();
        if (profile.Events.Count == 0)
            ImGui.TextColored(BjTheme.Muted, "No custom events; built-in round recognition remains active.");
        else
        {
            for (int i = 0; i < profile.Events.Count; i++)
            {
                var rule = profile.Events[i];
                ImGui.TextColored(BjTheme.Gold, EventLabel(rule.Event));
                ImGui.SameLine();
                ImGui.TextWrapped(rule.Template);
                ImGui.SameLine();
                if (ImGui.SmallButton($"Remove##profileevent{i}"))
                {
                    profile.Events.RemoveAt(i);
                    profileStatus = "Removed event template.";
                    configuration.Save();
                    break;
                }
                string warning = DealerProfileCatalog.GetEventTemplateWarning(rule.Event, rule.Template);
                if (!string.IsNullOrWhiteSpace(warning))
                    ImGui.TextColored(BjTheme.Waiting, "Warning: " + warning);
            }
        }

        ImGui.Spacing();
        ImGui.SetNextItemWidth(220f);
        // The index is clamped before indexing. newEvent is computed again after the combo,
        // because the combo may change the selection during this frame.
        var newEvent = ProfileEvents[System.Math.Clamp(newProfileEventIndex, 0, ProfileEvents.Length - 1)];
        if (ImGui.BeginCombo("Event type##newprofileevent", EventLabel(newEvent)))
        {
            for (int i = 0; i < ProfileEvents.Length; i++)
            {
                bool selected = i == newProfileEventIndex;
                if (ImGui.Selectable(EventLabel(ProfileEvents[i]) + "##eventtype" + i, selected))
                    newProfileEventIndex = i;
                if (selected) ImGui.SetItemDefaultFocus();
            }
            ImGui.EndCombo();
        }
        newEvent = ProfileEvents[System.Math.Clamp(newProfileEventIndex, 0, ProfileEvents.Length - 1)];
        // Shows the placeholder rules for the chosen event type, taken from EventHelp.
        ImGui.TextColored(BjTheme.Muted, EventHelp(newEvent));
        ImGui.SetNextItemWidth(-1f);
        ImGui.InputText("Example line or template##newprofileevent", ref newProfileEventTemplate, 400);
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Examples:\n{player}'s hand has a value of {total}\nVault balance: {amount} | stake: {bet}\nWager from {player}: {amount}\nLose: {player} ({amount})");
        // Rebuilds the template from the current input, using the logged-in character name and
        // both alias lists to decide which words to turn into placeholders.
        if (ImGui.SmallButton("Suggest placeholders##newprofileevent"))
        {
            newProfileEventTemplate = SuggestTemplate(newProfileEventTemplate, newEvent, CurrentPlayerName());
            profileStatus = "Suggested placeholders from the example. Review the template before saving.";
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("Replaces recognised player names, totals, hand numbers and gil amounts automatically.");
        // The warning is computed before the Add button runs, so the status after a successful add
        // describes the template that was just added and not the cleared buffer.
        string templateWarning = DealerProfileCatalog.GetEventTemplateWarning(newEvent, newProfileEventTemplate);
        if (!string.IsNullOrWhiteSpace(templateWarning))
            ImGui.TextColored(BjTheme.Waiting, "Warning: " + templateWarning);
        if (BjUi.GoldButton("Add event template"))
        {
            // On success the buffer is cleared and the profile saved. On failure the catalog's
            // message is shown and the text is kept.
            if (DealerProfileCatalog.TryAddEventTemplate(profile, newEvent, newProfileEventTemplate, out string message))
            {
                profileStatus = string.IsNullOrWhiteSpace(templateWarning)
                    ? "Added " + EventLabel(newEvent) + " template."
                    : "Added " + EventLabel(newEvent) + " template. Warning: " + templateWarning;
                newProfileEventTemplate = string.Empty;
                configuration.Save();
            }
            else profileStatus = message;
        }
    }

    /// <summary>
    /// Lets the user paste a dealer line, or pull the latest one from the chat reader, and see how
    /// this profile alone would classify it.
    /// </summary>
    private void DrawProfileTester(DealerProfile profile)
    {
        BjUi.DrawAccentDivider(BjTheme.Neon);
        BjUi.DrawSectionHeader("Test this profile", "Paste a complete dealer message. The test uses this profile's action phrases, event templates and the same safety checks as live chat.", BjTheme.Neon);
        ImGui.InputTextMultiline("##profiletestmessage", ref profileTestMessage, 700, new Vector2(-1f, 76f));
        if (BjUi.PrimaryButton("Test message"))
            RunProfileTest(profile);
        ImGui.SameLine();
        if (ImGui.Button("Use latest dealer line"))
            UseLatestDealerLine(profile);

        if (!string.IsNullOrWhiteSpace(profileTestResult))
        {
            ImGui.Spacing();
            ImGui.TextColored(profileTestPassed ? BjTheme.Success : BjTheme.Waiting,
                profileTestPassed ? "RECOGNISED" : "NOT RECOGNISED");
            ImGui.TextWrapped(profileTestResult);
        }
        ImGui.Spacing();
    }

    /// <summary>
    /// Builds action and event rules from this profile only, then runs both offered-action
    /// detection and the full parser on the pasted text. The test passes when the parse kind is
    /// anything but Unknown. The summary lists the parse kind, the detected actions, totals or
    /// cards, the player, amounts, whether a profile template matched, and the safety note.
    /// </summary>
    private void RunProfileTest(DealerProfile profile)
    {
        // With an empty or blank message the parser is not called; the test fails with a prompt to
        // paste a message first.
        if (string.IsNullOrWhiteSpace(profileTestMessage))
        {
            profileTestPassed = false;
            profileTestResult = "Paste a dealer message first.";
            return;
        }

        var rules = DealerProfileCatalog.BuildRules(profile);
        var eventRules = DealerProfileCatalog.BuildEventRules(profile);
        var offered = DealerChatParser.DetectOfferedActions(profileTestMessage, rules);
        var parsed = DealerChatParser.Parse(profileTestMessage, configuration.DealerAliases, rules, eventRules,
                                            false);

        profileTestPassed = parsed.Kind != DealerMessageKind.Unknown;
        var details = new List<string>
        {
            $"Parser result: {parsed.Kind}.",
            offered.Count == 0 ? "Detected actions: none." : "Detected actions: " + FormatActions(offered) + "."
        };
        // A total stated in the message is preferred. Otherwise any parsed cards are listed
        // together with the total HandMath.Best works out from them.
        if (parsed.PlayerTotal is int playerTotal) details.Add($"Player total: {playerTotal}.");
        else if (parsed.PlayerCards.Count > 0) details.Add($"Player cards: {string.Join(" ", parsed.PlayerCards)} (calculated {HandMath.Best(parsed.PlayerCards)}).");
        if (parsed.DealerTotal is int dealerTotal) details.Add($"Dealer total: {dealerTotal}.");
        else if (parsed.DealerCards.Count > 0) details.Add($"Dealer cards: {string.Join(" ", parsed.DealerCards)} (calculated {HandMath.Best(parsed.DealerCards)}).");
        // The subject name is preferred, and the entry name is used only when there is no subject.
        if (!string.IsNullOrWhiteSpace(parsed.SubjectName)) details.Add("Player: " + parsed.SubjectName + ".");
        else if (!string.IsNullOrWhiteSpace(parsed.EntryName)) details.Add("Player: " + parsed.EntryName + ".");
        if (parsed.Amount is long amount) details.Add($"Amount: {amount:N0} gil.");
        // The bet is listed only when it differs from the amount already shown, so a line with one
        // gil value is not reported twice.
        if (parsed.BetAmount is long bet && bet != parsed.Amount) details.Add($"Bet: {bet:N0} gil.");
        if (parsed.FromEventTemplate) details.Add("Matched by this dealer profile.");
        // This note is added only when the message is unrecognised and fewer than two distinct
        // actions were detected.
        if (parsed.Kind == DealerMessageKind.Unknown && offered.Count < 2)
            details.Add("Safety block: at least two distinct actions must be detected.");
        profileTestResult = string.Join(" ", details);
    }

    /// <summary>
    /// Scans the chat reader from newest to oldest under state.Gate and copies the first line whose
    /// sender matches the profile's sender. A profile without a sender takes the newest line from
    /// anyone. Returning from inside the lock statement still releases the lock.
    /// </summary>
    private void UseLatestDealerLine(DealerProfile profile)
    {
        lock (state.Gate)
            for (int i = state.Sniffer.Count - 1; i >= 0; i--)
            {
                var entry = state.Sniffer[i];
                if (!string.IsNullOrWhiteSpace(profile.SenderName) &&
                    !RecognitionText.IdentityEquals(profile.SenderName, entry.Sender))
                    continue;
                profileTestMessage = entry.Text;
                profileTestResult = string.Empty;
                return;
            }
        // These lines run only when no line matched, and the message says whether the reader is
        // empty or just has nothing from this sender.
        profileTestPassed = false;
        profileTestResult = string.IsNullOrWhiteSpace(profile.SenderName)
            ? "The chat reader does not contain a message yet."
            : "The chat reader has no message from " + profile.SenderName + " yet.";
    }

    /// <summary>
    /// Joins the display labels of the actions with commas, for example "Hit, Stand".
    /// </summary>
    private static string FormatActions(IReadOnlyList<PlayerAction> actions)
    {
        var labels = new List<string>();
        foreach (var action in actions) labels.Add(ActionLabel(action));
        return string.Join(", ", labels);
    }

    /// <summary>
    /// Collects a profile choice, dealer and player names and the input text, then replays it
    /// through RoundReplayRunner. The result is drawn below, together with the mapping editor when
    /// a step is being mapped.
    /// </summary>
    private void DrawRoundReplayTab()
    {
        BjUi.DrawPageHeader(
            "Round replay tester",
            "Replay a complete exported chat history through an isolated copy of the live watcher. It cannot send messages or change the live table, bank or statistics.",
            BjTheme.Neon,
            "Diagnostics");

        ImGui.SetNextItemWidth(260f);
        string profileLabel = ReplayProfileLabel();
        if (ImGui.BeginCombo("Dealer profile", profileLabel))
        {
            // Choosing automatic or a specific profile clears the previous result, so a result
            // never shows alongside a profile choice it was not run with.
            if (ImGui.Selectable("Auto by exact dealer##replayprofile", replayProfileIndex < 0))
            {
                replayProfileIndex = -1;
                replayResult = null;
            }
            for (int i = 0; i < configuration.DealerProfiles.Count; i++)
            {
                bool selected = i == replayProfileIndex;
                var profile = configuration.DealerProfiles[i];
                if (ImGui.Selectable($"{ProfileLabel(profile)}##replayprofile{i}", selected))
                {
                    replayProfileIndex = i;
                    // Selecting a profile that has a sender also copies that sender into the
                    // dealer field.
                    if (!string.IsNullOrWhiteSpace(profile.SenderName))
                        replayDealer = profile.SenderName;
                    replayResult = null;
                }
                if (selected) ImGui.SetItemDefaultFocus();
            }
            ImGui.EndCombo();
        }

        ImGui.SetNextItemWidth(260f);
        ImGui.InputText("Dealer sender##replay", ref replayDealer, 80);
        ImGui.SameLine();
        if (ImGui.SmallButton("Use current##replaydealer"))
            replayDealer = CurrentDealerSender();
        ImGui.SetNextItemWidth(260f);
        ImGui.InputText("Your player name##replay", ref replayPlayer, 80);

        ImGui.Spacing();
        ImGui.TextColored(BjTheme.Muted, "Paste a complete Chat reader export, or one dealer message per line.");
        // The input holds up to 60000 characters, enough for a long exported chat log.
        ImGui.InputTextMultiline("##roundreplayinput", ref replayInput, 60000, new Vector2(-1f, 155f));

        if (BjUi.PrimaryButton("Run pasted replay"))
        {
            // Names found by the parser replace the dealer and player fields only when the text
            // contains the chat log export header. Plain pasted lines keep the names already
            // typed.
            var parsed = RoundReplayInputParser.Parse(replayInput, replayDealer);
            if (replayInput.Contains("Blackjack Solver - chat log export", System.StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(parsed.DealerName))
                    replayDealer = parsed.DealerName;
                if (!string.IsNullOrWhiteSpace(parsed.PlayerName))
                    replayPlayer = parsed.PlayerName;
            }
            RunReplay(parsed);
        }
        ImGui.SameLine();
        if (ImGui.Button("Replay current chat reader"))
        {
            List<SniffEntry> entries;
            // Copies the chat reader while holding the lock, then replays the copy after the lock
            // is released.
            lock (state.Gate) entries = new List<SniffEntry>(state.Sniffer);
            // An empty dealer field falls back to the current configured or auto-locked dealer.
            string dealer = string.IsNullOrWhiteSpace(replayDealer) ? CurrentDealerSender() : replayDealer;
            RunReplay(RoundReplayInputParser.FromSniffer(entries, dealer, replayPlayer));
        }
        ImGui.SameLine();
        // Clear resets the input, the document, the result, the status and the mapping editor. The
        // dealer, player and profile choices are kept.
        if (ImGui.Button("Clear##roundreplay"))
        {
            replayInput = string.Empty;
            replayDocument = null;
            replayResult = null;
            replayStatus = string.Empty;
            replayMapStep = -1;
        }

        if (!string.IsNullOrWhiteSpace(replayStatus))
        {
            ImGui.Spacing();
            ImGui.TextColored(BjTheme.Muted, replayStatus);
        }

        if (replayResult is not null)
            DrawReplayResult(replayResult);
    }

    /// <summary>
    /// Keeps the document for later reruns, closes any open mapping editor, and runs the replay
    /// with the selected profile, or with none for automatic choice. Dealer and player names
    /// reported by the result then replace the fields when they are not blank.
    /// </summary>
    private void RunReplay(RoundReplayDocument document)
    {
        replayDocument = document;
        replayMapStep = -1;
        replayMapStatus = string.Empty;
        replayResult = RoundReplayRunner.Run(configuration, SelectedReplayProfile(), document,
                                             replayDealer, replayPlayer);
        if (!string.IsNullOrWhiteSpace(replayResult.DealerName)) replayDealer = replayResult.DealerName;
        if (!string.IsNullOrWhiteSpace(replayResult.PlayerName)) replayPlayer = replayResult.PlayerName;
        // HasInput decides between a count of processed lines and a "nothing replayable" message.
        replayStatus = replayResult.HasInput
            ? $"Processed {replayResult.Steps.Count} recorded line(s) in an isolated state."
            : "No replayable lines were found.";
    }

    /// <summary>
    /// Draws a summary card, then any notes, a scrolling timeline of the steps, and the mapping
    /// editor. The accent colours follow result.Passed.
    /// </summary>
    private void DrawReplayResult(RoundReplayResult result)
    {
        ImGui.Spacing();
        BjUi.DrawAccentDivider(result.Passed ? BjTheme.Success : BjTheme.Waiting);
        BjUi.DrawCard("##roundreplaysummary", 124f, () =>
        {
            // A failed replay always reads "found problems". A passed replay reads "completed"
            // only when the final phase is Results, and "Partial" otherwise.
            string title = !result.Passed ? "Replay found problems"
                : result.FinalPhase == TablePhase.Results ? "Replay completed"
                : "Partial replay processed";
            BjUi.DrawSectionHeader(title,
                $"Dealer: {result.DealerName}  |  Player: {(string.IsNullOrWhiteSpace(result.PlayerName) ? "not set" : result.PlayerName)}  |  " +
                $"Profile: {result.ProfileName}",
                result.Passed ? BjTheme.Success : BjTheme.Waiting);
            ImGui.TextColored(BjTheme.Text,
                $"{result.Steps.Count} lines  |  {result.ErrorCount} errors  |  {result.WarningCount} warnings  |  {result.IgnoredCount} ignored chatter  |  {result.DuplicateCount} duplicates");
            ImGui.TextWrapped("Final state: " + result.FinalState);
            // The outcome line is shown only once the replay has settled a result other than
            // Unknown.
            if (result.PlayerOutcome != RoundOutcome.Unknown)
                ImGui.TextColored(BjTheme.Gold, "Player result: " + result.PlayerOutcome);
        }, accent: result.Passed ? BjTheme.Success : BjTheme.Waiting);

        // Each note from the runner is shown on its own line, in the waiting colour, under the
        // card.
        foreach (string note in result.Notes)
            ImGui.TextColored(BjTheme.Waiting, "Note: " + note);

        ImGui.Spacing();
        BjUi.DrawSectionHeader("Timeline", "Every row shows the parser result and the live state after that message.", BjTheme.Gold);
        // EndChild is called whatever BeginChild returned, as ImGui requires; the matching End
        // calls for tabs in Draw run only when Begin returned true.
        if (ImGui.BeginChild("##roundreplaytimeline", new Vector2(0f, 330f), true))
        {
            // Every step is drawn inside the fixed-height child, so long replays scroll instead of
            // pushing the editor off the window.
            foreach (var step in result.Steps)
                DrawReplayStep(step);
        }
        ImGui.EndChild();

        DrawReplayMapEditor(result);
    }

    /// <summary>
    /// Draws one timeline row: number, kind, phase change, an "expected" note on a mismatch, the
    /// line, the state after it and any diagnostic. Dealer lines that were misread also get mapping
    /// buttons.
    /// </summary>
    private void DrawReplayStep(RoundReplayStep step)
    {
        Vector4 colour = ReplaySeverityColour(step.Severity);
        ImGui.TextColored(colour, $"#{step.Number}  [{step.ActualKind}]  {step.PhaseBefore} -> {step.PhaseAfter}");
        if (step.ExpectedKind.HasValue && step.ExpectedKind.Value != step.ActualKind)
        {
            ImGui.SameLine();
            ImGui.TextColored(BjTheme.Waiting, $"expected {step.ExpectedKind.Value}");
        }
        ImGui.TextWrapped((string.IsNullOrWhiteSpace(step.Sender) ? string.Empty : step.Sender + ": ") + step.Text);
        ImGui.TextColored(BjTheme.Muted, step.StateAfter);
        if (!string.IsNullOrWhiteSpace(step.Diagnostic))
            ImGui.TextWrapped(step.Diagnostic);
        // Because && binds tighter than ||, the kind test means the step was Unknown, or it had an
        // expected kind that differs from the actual one. SmallButton is the last operand, so the
        // Map phrase button is only drawn when every earlier condition holds.
        if (step.IsDealerLine && LooksLikeReplayPrompt(step) &&
            (step.ActualKind == DealerMessageKind.Unknown || step.ExpectedKind is { } expected && expected != step.ActualKind) &&
            ImGui.SmallButton($"Map phrase##replaystep{step.Number}"))
        {
            BeginReplayMapping(step);
        }
        // Map event needs only a misread dealer line and not a prompt look, so it can appear by
        // itself on lines where Map phrase is hidden.
        if (step.IsDealerLine &&
            (step.ActualKind == DealerMessageKind.Unknown || step.ExpectedKind is { } expectedEvent && expectedEvent != step.ActualKind))
        {
            ImGui.SameLine();
            if (ImGui.SmallButton($"Map event##replaystep{step.Number}"))
                BeginReplayEventMapping(step);
        }
        ImGui.Separator();
    }

    /// <summary>
    /// A line counts as a prompt when the runner expected a turn prompt or when the text contains a
    /// question mark.
    /// </summary>
    private static bool LooksLikeReplayPrompt(RoundReplayStep step) =>
        step.ExpectedKind == DealerMessageKind.TurnPrompt || step.Text.IndexOf('?') >= 0;

    private void BeginReplayMapping(RoundReplayStep step)
    {
        replayMapStep = step.Number;
        replayMapEventMode = false;
        replayMapSourceText = step.Text;
        // The phrase starts as the whole line. The user is expected to shorten it to the stable
        // wording before saving.
        replayMapPhrase = step.Text;
        // Pre-selects a combo index (0 Hit, 1 Stand, 3 Split) from what the parser thought the
        // line was. These are indices into the action combo of DrawReplayMapEditor, not
        // PlayerAction values.
        replayMapAction = step.ActualKind switch
        {
            DealerMessageKind.SplitAnnouncement => 3,
            DealerMessageKind.PlayerStand => 1,
            _ => 0,
        };
        replayMapStatus = string.Empty;
    }

    /// <summary>
    /// Opens the editor in event mode with a guessed event type and a suggested template. The guess
    /// uses the expected kind when there is one and the actual kind otherwise. An event type
    /// missing from ProfileEvents gives IndexOf -1, which Max turns into 0, the RoundStart entry.
    /// </summary>
    private void BeginReplayEventMapping(RoundReplayStep step)
    {
        replayMapStep = step.Number;
        replayMapEventMode = true;
        replayMapSourceText = step.Text;
        var eventType = EventTypeForMessage(step.ExpectedKind ?? step.ActualKind, step.Text);
        replayMapEventIndex = System.Math.Max(0, System.Array.IndexOf(ProfileEvents, eventType));
        // The template is built from the original line using the replay player name, not the
        // logged-in character.
        replayMapPhrase = SuggestTemplate(step.Text, eventType, replayPlayer);
        replayMapStatus = string.Empty;
    }

    /// <summary>
    /// Returns at once when no step is being mapped. Otherwise it draws a card, taller in event
    /// mode, that edits either an event template or an action phrase and saves it to the dealer's
    /// profile.
    /// </summary>
    private void DrawReplayMapEditor(RoundReplayResult result)
    {
        if (replayMapStep < 0) return;
        ImGui.Spacing();
        BjUi.DrawCard("##roundreplaymapper", replayMapEventMode ? 215 : 176, () =>
        {
            BjUi.DrawSectionHeader($"Map {(replayMapEventMode ? "event" : "wording")} from replay line #{replayMapStep}",
                replayMapEventMode
                    ? "Replace changing names and numbers with placeholders, then save the complete event template."
                    : "Shorten the copied line to the stable words for one action, then save it to the exact dealer profile.",
                BjTheme.Gold);
            string warning = string.Empty;
            if (replayMapEventMode)
            {
                // Clamped before indexing because the index may have been set while ProfileEvents
                // had a different shape, or left over from an earlier mapping.
                replayMapEventIndex = System.Math.Clamp(replayMapEventIndex, 0, ProfileEvents.Length - 1);
                var selectedEvent = ProfileEvents[replayMapEventIndex];
                ImGui.SetNextItemWidth(230f);
                if (ImGui.BeginCombo("Event##replaymap", EventLabel(selectedEvent)))
                {
                    for (int i = 0; i < ProfileEvents.Length; i++)
                    {
                        bool selected = i == replayMapEventIndex;
                        if (ImGui.Selectable(EventLabel(ProfileEvents[i]) + "##replayevent" + i, selected))
                        {
                            replayMapEventIndex = i;
                            // Picking another event type rebuilds the template from the original
                            // line and discards manual edits to the phrase.
                            replayMapPhrase = SuggestTemplate(replayMapSourceText, ProfileEvents[i], replayPlayer);
                        }
                        if (selected) ImGui.SetItemDefaultFocus();
                    }
                    ImGui.EndCombo();
                }
                // The warning is computed before the Save button is drawn and passed into the save
                // call, so the status reports it for the text being saved.
                warning = DealerProfileCatalog.GetEventTemplateWarning(ProfileEvents[replayMapEventIndex], replayMapPhrase);
            }
            else
            {
                ImGui.SetNextItemWidth(160f);
                // The order of these items must match the +1 mapping in SaveReplayMapping and the
                // preset indices in BeginReplayMapping.
                ImGui.Combo("Action##replaymap", ref replayMapAction, "Hit\0Stand\0Double Down\0Split\0Surrender\0");
                warning = DealerProfileCatalog.GetPhraseWarning(replayMapPhrase);
            }
            ImGui.SetNextItemWidth(-1f);
            ImGui.InputText(replayMapEventMode ? "Complete template##replaymap" : "Stable phrase##replaymap",
                            ref replayMapPhrase, 400);
            if (replayMapEventMode)
            {
                if (ImGui.SmallButton("Refresh suggestion##replaymap"))
                    replayMapPhrase = SuggestTemplate(replayMapSourceText, ProfileEvents[replayMapEventIndex], replayPlayer);
                if (ImGui.IsItemHovered())
                    ImGui.SetTooltip("Rebuilds the template from the original replay line.");
            }
            if (!string.IsNullOrWhiteSpace(warning))
                ImGui.TextColored(BjTheme.Waiting, "Warning: " + warning);
            // Saves against the dealer name from the replay result, not against the editable
            // dealer field.
            if (BjUi.GoldButton("Save mapping##replay"))
            {
                if (replayMapEventMode)
                    SaveReplayEventMapping(result.DealerName, warning);
                else
                    SaveReplayMapping(result.DealerName, warning);
            }
            ImGui.SameLine();
            if (ImGui.Button("Cancel##replaymap"))
                replayMapStep = -1;
            if (!string.IsNullOrWhiteSpace(replayMapStatus))
                ImGui.TextColored(BjTheme.Muted, replayMapStatus);
        }, accent: BjTheme.Gold);
    }

    /// <summary>
    /// Saves the edited phrase to the dealer's profile and reruns the replay with it. The selected
    /// profile is reused only when its sender is blank or matches this dealer, and a blank sender
    /// is filled with the dealer. Otherwise the dealer's own profile is found or created, and the
    /// replay selection moves to it. Nothing is saved or rerun if TryAddPhrase rejects the phrase.
    /// </summary>
    private void SaveReplayMapping(string dealer, string warning)
    {
        if (string.IsNullOrWhiteSpace(dealer))
        {
            replayMapStatus = "Set the exact dealer sender first.";
            return;
        }
        var profile = SelectedReplayProfile();
        if (profile is null || (!string.IsNullOrWhiteSpace(profile.SenderName) &&
                                !RecognitionText.IdentityEquals(profile.SenderName, dealer)))
        {
            profile = DealerProfileCatalog.GetOrCreate(configuration.DealerProfiles, dealer);
            replayProfileIndex = configuration.DealerProfiles.IndexOf(profile);
        }
        else if (string.IsNullOrWhiteSpace(profile.SenderName))
            profile.SenderName = dealer;

        // The combo index is shifted by one to get the action: index 0 (Hit) becomes PlayerAction
        // value 1, and so on. The combo order in DrawReplayMapEditor must match Hit, Stand, Double,
        // Split, Surrender as consecutive enum values starting at 1.
        var action = (PlayerAction)(replayMapAction + 1);
        if (!DealerProfileCatalog.TryAddPhrase(profile, action, replayMapPhrase, out string status))
        {
            replayMapStatus = status;
            return;
        }
        // The configuration is saved before the rerun, and the rerun uses the profile that now
        // holds the new phrase.
        configuration.Save();
        replayMapStatus = string.IsNullOrWhiteSpace(warning)
            ? "Saved to " + ProfileLabel(profile) + ". The replay was run again."
            : "Saved to " + ProfileLabel(profile) + ". Warning: " + warning;
        if (replayDocument is not null)
            replayResult = RoundReplayRunner.Run(configuration, profile, replayDocument, dealer, replayPlayer);
    }

    /// <summary>
    /// Same profile selection and rerun flow as SaveReplayMapping, but it adds an event template
    /// for the chosen event type.
    /// </summary>
    private void SaveReplayEventMapping(string dealer, string warning)
    {
        if (string.IsNullOrWhiteSpace(dealer))
        {
            replayMapStatus = "Set the exact dealer sender first.";
            return;
        }
        var profile = SelectedReplayProfile();
        if (profile is null || (!string.IsNullOrWhiteSpace(profile.SenderName) &&
                                !RecognitionText.IdentityEquals(profile.SenderName, dealer)))
        {
            profile = DealerProfileCatalog.GetOrCreate(configuration.DealerProfiles, dealer);
            replayProfileIndex = configuration.DealerProfiles.IndexOf(profile);
        }
        else if (string.IsNullOrWhiteSpace(profile.SenderName))
            profile.SenderName = dealer;

        // Clamped again because the index stayed editable between the draw and this call.
        replayMapEventIndex = System.Math.Clamp(replayMapEventIndex, 0, ProfileEvents.Length - 1);
        var eventType = ProfileEvents[replayMapEventIndex];
        if (!DealerProfileCatalog.TryAddEventTemplate(profile, eventType, replayMapPhrase, out string status))
        {
            replayMapStatus = status;
            return;
        }
        configuration.Save();
        replayMapStatus = string.IsNullOrWhiteSpace(warning)
            ? "Saved to " + ProfileLabel(profile) + ". The replay was run again."
            : "Saved to " + ProfileLabel(profile) + ". Warning: " + warning;
        if (replayDocument is not null)
            replayResult = RoundReplayRunner.Run(configuration, profile, replayDocument, dealer, replayPlayer);
    }

    /// <summary>
    /// Converts a parser kind into the event type with the same meaning; for example Bet and
    /// BetEntry both become BetPlaced. Kinds with no direct counterpart, such as result entries and
    /// summaries, fall through to keyword inference on the line's text.
    /// </summary>
    private static DealerEventType EventTypeForMessage(DealerMessageKind kind, string text) => kind switch
    {
        DealerMessageKind.RoundStart => DealerEventType.RoundStart,
        DealerMessageKind.DealingAnnouncement => DealerEventType.PlayerDeal,
        DealerMessageKind.TurnAnnouncement => DealerEventType.PlayerTurn,
        DealerMessageKind.PlayerHand => DealerEventType.PlayerHand,
        DealerMessageKind.DealerHand => DealerEventType.DealerHand,
        DealerMessageKind.HitAnnouncement => DealerEventType.PlayerHit,
        DealerMessageKind.PlayerStand => DealerEventType.PlayerStand,
        DealerMessageKind.SplitAnnouncement => DealerEventType.PlayerSplit,
        DealerMessageKind.DoubleAnnouncement => DealerEventType.PlayerDouble,
        DealerMessageKind.SurrenderAnnouncement => DealerEventType.PlayerSurrender,
        DealerMessageKind.DealerStand => DealerEventType.DealerStand,
        DealerMessageKind.Bust => DealerEventType.PlayerBust,
        DealerMessageKind.Blackjack => DealerEventType.PlayerBlackjack,
        DealerMessageKind.Bank => DealerEventType.BankBalance,
        DealerMessageKind.Bet or DealerMessageKind.BetEntry => DealerEventType.BetPlaced,
        DealerMessageKind.AllPlayersPush => DealerEventType.AllPlayersPush,
        DealerMessageKind.BetCarryOver => DealerEventType.BetCarryOver,
        DealerMessageKind.RoundEnd => DealerEventType.RoundEnd,
        _ => InferEventType(kind, text),
    };

    /// <summary>
    /// Guesses the event type from keywords in the normalised text. The checks run in a fixed order
    /// and the first match wins. For example, a line containing both "blackjack" and "win" becomes
    /// ResultBlackjack, and one with "push" and "lose" becomes ResultPush.
    /// </summary>
    private static DealerEventType InferEventType(DealerMessageKind kind, string text)
    {
        string normalised = RecognitionText.NormaliseWords(text);
        if (RecognitionText.ContainsPhrase(normalised, "blackjack") ||
            RecognitionText.ContainsPhrase(normalised, "black jack"))
            return DealerEventType.ResultBlackjack;
        if (RecognitionText.ContainsPhrase(normalised, "push") ||
            RecognitionText.ContainsPhrase(normalised, "tie"))
            return DealerEventType.ResultPush;
        if (RecognitionText.ContainsPhrase(normalised, "lose") ||
            RecognitionText.ContainsPhrase(normalised, "loss") ||
            RecognitionText.ContainsPhrase(normalised, "lost"))
            return DealerEventType.ResultLoss;
        if (RecognitionText.ContainsPhrase(normalised, "win") ||
            RecognitionText.ContainsPhrase(normalised, "won"))
            return DealerEventType.ResultWin;
        if (RecognitionText.ContainsPhrase(normalised, "my turn")) return DealerEventType.DealerTurn;
        // Spotlight wording is treated as the dealing of the player's opening cards.
        if (RecognitionText.ContainsPhrase(normalised, "spotlight") ||
            RecognitionText.ContainsPhrase(normalised, "time to shine")) return DealerEventType.PlayerDeal;
        // "bust" means a settled result only when the parser already classed the line as a result
        // entry or summary; otherwise it is treated as the player busting mid-round.
        if (RecognitionText.ContainsPhrase(normalised, "bust"))
            return kind is DealerMessageKind.ResultEntry or DealerMessageKind.ResultSummary
                ? DealerEventType.ResultBust : DealerEventType.PlayerBust;
        // Lines with no keyword default to RoundStart, which is also entry 0 of ProfileEvents and
        // the combo's fallback selection.
        return DealerEventType.RoundStart;
    }

    /// <summary>
    /// Gives null both for automatic choice (-1) and for an index left past the end after profiles
    /// were deleted.
    /// </summary>
    private DealerProfile? SelectedReplayProfile() =>
        replayProfileIndex >= 0 && replayProfileIndex < configuration.DealerProfiles.Count
            ? configuration.DealerProfiles[replayProfileIndex]
            : null;

    private string ReplayProfileLabel()
    {
        var selected = SelectedReplayProfile();
        return selected is null ? "Auto by exact dealer" : ProfileLabel(selected);
    }

    /// <summary>
    /// Maps replay severity to theme colours; any severity without its own case is drawn muted.
    /// </summary>
    private static Vector4 ReplaySeverityColour(RoundReplaySeverity severity) => severity switch
    {
        RoundReplaySeverity.Success => BjTheme.Success,
        RoundReplaySeverity.Warning => BjTheme.Waiting,
        RoundReplaySeverity.Error => BjTheme.Negative,
        _ => BjTheme.Muted,
    };

    /// <summary>
    /// Rejects a non-blank sender already held by a different profile, so each sender maps to at
    /// most one profile. Matching the profile being edited is allowed, checked by reference. A
    /// blank sender is always accepted and turns the profile off. The configuration is saved only
    /// when the sender is stored.
    /// </summary>
    private void TrySetProfileSender(DealerProfile profile, string candidate)
    {
        int conflict = DealerProfileCatalog.FindBySender(configuration.DealerProfiles, candidate);
        if (!string.IsNullOrWhiteSpace(candidate) && conflict >= 0 &&
            !ReferenceEquals(configuration.DealerProfiles[conflict], profile))
        {
            profileStatus = candidate + " already belongs to " + ProfileLabel(configuration.DealerProfiles[conflict]) + ".";
            return;
        }
        profile.SenderName = candidate;
        profileStatus = string.IsNullOrWhiteSpace(candidate)
            ? "Profile disabled until a sender is set."
            : "Profile now activates for " + candidate + ".";
        configuration.Save();
    }

    /// <summary>
    /// An exact configured filter always wins. The auto-locked session dealer is used only when the
    /// filter is blank.
    /// </summary>
    private string CurrentDealerSender() =>
        string.IsNullOrWhiteSpace(configuration.DealerNameFilter) ? state.DealerName : configuration.DealerNameFilter;

    /// <summary>
    /// Empty when no character is loaded, in which case template suggestions cannot replace the
    /// player's own name.
    /// </summary>
    private static string CurrentPlayerName() =>
        Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : string.Empty;

    /// <summary>
    /// Passes both alias lists along, so suggestions can replace the names the dealer uses for the
    /// player and for the dealer's own hand.
    /// </summary>
    private string SuggestTemplate(string source, DealerEventType eventType, string playerName) =>
        DealerProfileCatalog.SuggestEventTemplate(source, eventType, playerName,
                                                 configuration.Aliases, configuration.DealerAliases);

    /// <summary>
    /// Display name falls back in order: profile name, then sender, then "Unnamed dealer".
    /// </summary>
    private static string ProfileLabel(DealerProfile profile) =>
        !string.IsNullOrWhiteSpace(profile.Name) ? profile.Name :
        !string.IsNullOrWhiteSpace(profile.SenderName) ? profile.SenderName : "Unnamed dealer";

    /// <summary>
    /// Readable action names; any value without a case falls back to the enum's own name.
    /// </summary>
    private static string ActionLabel(PlayerAction action) => action switch
    {
        PlayerAction.Hit => "Hit",
        PlayerAction.Stand => "Stand",
        PlayerAction.Double => "Double Down",
        PlayerAction.Split => "Split",
        PlayerAction.Surrender => "Surrender",
        _ => action.ToString()
    };

    /// <summary>
    /// Readable name for each event type, used in combos, lists and status messages. Any value
    /// without a case falls back to the enum's own name.
    /// </summary>
    internal static string EventLabel(DealerEventType eventType) => eventType switch
    {
        DealerEventType.RoundStart => "Round starts",
        DealerEventType.PlayerDeal => "Deal player's opening cards",
        DealerEventType.DealerDeal => "Deal dealer's opening card",
        DealerEventType.PlayerTurn => "Player turn",
        DealerEventType.DealerTurn => "Dealer turn",
        DealerEventType.PlayerHand => "Player hand / total",
        DealerEventType.DealerHand => "Dealer hand / total",
        DealerEventType.PlayerHit => "Player hits",
        DealerEventType.PlayerStand => "Player stands",
        DealerEventType.PlayerDouble => "Player doubles down",
        DealerEventType.PlayerSplit => "Player splits",
        DealerEventType.PlayerSurrender => "Player surrenders",
        DealerEventType.DealerStand => "Dealer stands",
        DealerEventType.PlayerBust => "Player busts",
        DealerEventType.DealerBust => "Dealer busts",
        DealerEventType.PlayerBlackjack => "Player blackjack",
        DealerEventType.DealerBlackjack => "Dealer blackjack",
        DealerEventType.ResultWin => "Result: win",
        DealerEventType.ResultLoss => "Result: loss",
        DealerEventType.ResultPush => "Result: push",
        DealerEventType.ResultBlackjack => "Result: blackjack",
        DealerEventType.ResultBust => "Result: bust",
        DealerEventType.BankBalance => "Bank balance",
        DealerEventType.BetPlaced => "Bet placed / bet-list entry",
        DealerEventType.AllPlayersPush => "All players push",
        DealerEventType.BetCarryOver => "Bet carries to next hand",
        DealerEventType.RoundEnd => "Round ends",
        _ => eventType.ToString()
    };

    /// <summary>
    /// Placeholder guidance for the chosen event type. The five result kinds share one text, and
    /// every type without its own case gets the general advice.
    /// </summary>
    internal static string EventHelp(DealerEventType eventType) => eventType switch
    {
        DealerEventType.BankBalance => "Requires {amount}; optional {player} and {bet}. Updates the shown dealer balance and optional current wager.",
        DealerEventType.BetPlaced => "Requires {amount}; add {player} for named bets or bet-list rows. Stores the wager and table statistics.",
        DealerEventType.PlayerSplit => "Requires {player}; optional {handIndex}. Opens and tracks the additional hand.",
        DealerEventType.PlayerDouble => "Requires {player}; optional {handIndex} and {amount}. Doubles the wager and assigns exactly one final card.",
        DealerEventType.PlayerSurrender => "Requires {player}; optional {handIndex}. Closes that hand as surrendered.",
        DealerEventType.AllPlayersPush => "No player is required. Settles every unresolved bettor as a push.",
        DealerEventType.BetCarryOver => "Optional {player}. Carries the local wager into the next detected round.",
        DealerEventType.ResultWin or DealerEventType.ResultLoss or DealerEventType.ResultPush
            or DealerEventType.ResultBlackjack or DealerEventType.ResultBust =>
            "Requires {player}; optional {total}, {handIndex} and {amount}. An explicit amount is used for the recorded payout.",
        _ => "Use {player} and changing numeric placeholders where required; fixed words keep the whole-line match safe.",
    };

    /// <summary>
    /// Order of the action sections in the profile editor, and the index used by newProfilePhrases.
    /// It is separate from the replay combo, which maps combo index i to PlayerAction value i+1.
    /// </summary>
    private static readonly PlayerAction[] ProfileActions =
    {
        PlayerAction.Hit, PlayerAction.Stand, PlayerAction.Double,
        PlayerAction.Split, PlayerAction.Surrender,
    };

    /// <summary>
    /// Order of the event type combos. newProfileEventIndex and replayMapEventIndex index into it,
    /// and index 0, RoundStart, is where an IndexOf miss lands.
    /// </summary>
    internal static readonly DealerEventType[] ProfileEvents =
    {
        DealerEventType.RoundStart,
        DealerEventType.BankBalance,
        DealerEventType.BetPlaced,
        DealerEventType.PlayerDeal,
        DealerEventType.DealerDeal,
        DealerEventType.PlayerTurn,
        DealerEventType.DealerTurn,
        DealerEventType.PlayerHand,
        DealerEventType.DealerHand,
        DealerEventType.PlayerHit,
        DealerEventType.PlayerStand,
        DealerEventType.PlayerDouble,
        DealerEventType.PlayerSplit,
        DealerEventType.PlayerSurrender,
        DealerEventType.DealerStand,
        DealerEventType.PlayerBust,
        DealerEventType.DealerBust,
        DealerEventType.PlayerBlackjack,
        DealerEventType.DealerBlackjack,
        DealerEventType.ResultWin,
        DealerEventType.ResultLoss,
        DealerEventType.ResultPush,
        DealerEventType.ResultBlackjack,
        DealerEventType.ResultBust,
        DealerEventType.AllPlayersPush,
        DealerEventType.BetCarryOver,
        DealerEventType.RoundEnd,
    };

    /// <summary>
    /// Advanced rule editor. Dealer limit, Hands per player, payouts and Charlie count are each
    /// clamped before saving. It writes the same DealerDrawsUntil field as quick setup's "Dealer
    /// stands at".
    /// </summary>
    private void DrawRulesTab()
    {
        ImGui.TextWrapped("These must match how the dealer has their plugin set up. The solver plays the rules you enter here, so a wrong value gives wrong advice.");
        ImGui.Spacing();

        int drawsUntil = configuration.DealerDrawsUntil;
        ImGui.SetNextItemWidth(120f);
        if (ImGui.InputInt("Dealer draws until", ref drawsUntil, 1))
        {
            configuration.DealerDrawsUntil = System.Math.Clamp(drawsUntil, 2, 21);
            configuration.Save();
        }

        bool soft = configuration.DealerHitsSoftLimit;
        if (ImGui.Checkbox($"Dealer hits a soft {configuration.DealerDrawsUntil}", ref soft))
        {
            configuration.DealerHitsSoftLimit = soft;
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("In BlackJack Buttler this is the \"Dealer stands on: Soft\" tick, which is on by default.");

        ImGui.Spacing();
        Toggle("Double down allowed", () => configuration.RuleAllowDouble, v => configuration.RuleAllowDouble = v);
        ImGui.SameLine();
        Toggle("Split allowed", () => configuration.RuleAllowSplit, v => configuration.RuleAllowSplit = v);
        // Shown whether or not splitting is enabled, unlike in quick setup where it is hidden
        // while splitting is off.
        Toggle("Double down after split", () => configuration.DoubleAfterSplit, v => configuration.DoubleAfterSplit = v);

        int maxHands = configuration.MaxHands;
        ImGui.SetNextItemWidth(120f);
        if (ImGui.InputInt("Hands per player", ref maxHands, 1))
        {
            // Clamped to 2..10; for example 1 is stored as 2, which the tooltip describes as one
            // split.
            configuration.MaxHands = System.Math.Clamp(maxHands, 2, 10);
            configuration.Save();
        }
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip("2 means a pair can be split once and not again.");

        ImGui.Spacing();
        float natural = configuration.NaturalBlackjackMultiplier;
        ImGui.SetNextItemWidth(120f);
        if (ImGui.InputFloat("Blackjack pays", ref natural, 0.1f))
        {
            // Payout multiplier clamped to 0.1..5; the common default 1.5 stands for a 3:2 payout.
            configuration.NaturalBlackjackMultiplier = System.Math.Clamp(natural, 0.1f, 5f);
            configuration.Save();
        }

        float dirty = configuration.DirtyBlackjackMultiplier;
        ImGui.SetNextItemWidth(120f);
        if (ImGui.InputFloat("21 with 3+ cards pays", ref dirty, 0.1f))
        {
            // Same range as the natural blackjack payout, for a 21 made of three or more cards.
            configuration.DirtyBlackjackMultiplier = System.Math.Clamp(dirty, 0.1f, 5f);
            configuration.Save();
        }

        ImGui.Spacing();
        Toggle("Charlie hands enabled", () => configuration.CharlieEnabled, v => configuration.CharlieEnabled = v);
        if (configuration.CharlieEnabled)
        {
            // The count input is shown only while Charlie is on, and is clamped to 3..9 cards.
            int charlie = configuration.CharlieCards;
            ImGui.SetNextItemWidth(120f);
            if (ImGui.InputInt("Charlie card count", ref charlie, 1))
            {
                configuration.CharlieCards = System.Math.Clamp(charlie, 3, 9);
                configuration.Save();
            }
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped("Cards at these tables come from a /dice 13 roll, so every rank is equally likely on every draw no matter what has already been dealt. That is the same as an endless deck, which means counting cards cannot give you an edge here.");
    }

    /// <summary>
    /// Theme, window behaviour and the end-of-round overlay. A theme change is applied immediately
    /// through BjTheme.Apply before saving. The theme combo casts its index straight to
    /// BlackjackVisualTheme, so the item order must match that enum's values.
    /// </summary>
    private void DrawDisplayTab()
    {
        BjUi.DrawSectionHeader("Theme", "Matches the look of Zero Tweaks.", BjTheme.Neon);
        int theme = (int)configuration.Theme;
        ImGui.SetNextItemWidth(180f);
        if (ImGui.Combo("##theme", ref theme, "Crimson Neon\0Zero Loot\0"))
        {
            configuration.Theme = (BlackjackVisualTheme)theme;
            BjTheme.Apply(configuration.Theme);
            configuration.Save();
        }
        ImGui.Spacing();

        Toggle("Open the window when it is my turn", () => configuration.AutoOpenOnTurn, v => configuration.AutoOpenOnTurn = v);
        Toggle("Print a line in chat when it is my turn", () => configuration.EchoOnTurn, v => configuration.EchoOnTurn = v);
        Toggle("Show the expected value table", () => configuration.ShowEvNumbers, v => configuration.ShowEvNumbers = v);
        Toggle("Window can be moved", () => configuration.IsConfigWindowMovable, v => configuration.IsConfigWindowMovable = v);

        ImGui.Spacing();
        BjUi.DrawSectionHeader("End of round", "The dealer says how your round went in one line among everyone else's. This puts it over the window so it cannot be missed.", BjTheme.Gold);
        Toggle("Show the result over the window", () => configuration.ShowRoundFlourish, v => configuration.ShowRoundFlourish = v);
        // When the overlay is off, the duration, confetti and preview controls are not drawn.
        if (!configuration.ShowRoundFlourish) return;

        float seconds = configuration.RoundFlourishSeconds;
        ImGui.SetNextItemWidth(180f);
        if (ImGui.SliderFloat("How long it stays", ref seconds, 1.5f, 12f, "%.1f s"))
        {
            configuration.RoundFlourishSeconds = seconds;
            configuration.Save();
        }

        int confetti = configuration.RoundFlourishConfetti;
        ImGui.SetNextItemWidth(180f);
        // The confetti count is clamped to the slider's own 0..140 range before saving.
        if (ImGui.SliderInt("Confetti on a win", ref confetti, 0, 140))
        {
            configuration.RoundFlourishConfetti = System.Math.Clamp(confetti, 0, 140);
            configuration.Save();
        }
        ImGui.TextColored(BjTheme.Muted, "A click on the main window puts it away early.");

        ImGui.Spacing();
        // Each preview sends a fixed outcome, net gil and pair of totals; for example a win of
        // 150000 with 20 against the dealer's 18.
        if (BjUi.AccentButton("Try a win", BjTheme.Success)) Preview(RoundOutcome.Win, 150000, 20, 18);
        ImGui.SameLine();
        if (BjUi.AccentButton("Try a blackjack", BjTheme.Gold)) Preview(RoundOutcome.Blackjack, 225000, 21, 19);
        ImGui.SameLine();
        if (BjUi.AccentButton("Try a loss", BjTheme.Waiting)) Preview(RoundOutcome.Loss, -150000, 18, 20);
    }

    /// <summary>
    /// Writes the preview into the live table state under the lock, so the overlay shows exactly as
    /// it would after a real round.
    /// </summary>
    private void Preview(RoundOutcome outcome, long net, int mine, int dealer)
    {
        lock (state.Gate) state.NoteMyOutcome(outcome, net, mine, dealer);
    }

    /// <summary>
    /// Draws a checkbox bound to a configuration bool through the getter and setter, and saves
    /// after every change.
    /// </summary>
    private void Toggle(string label, System.Func<bool> get, System.Action<bool> set)
    {
        bool value = get();
        if (ImGui.Checkbox(label, ref value))
        {
            set(value);
            configuration.Save();
        }
    }

    /// <summary>
    /// Draws a caption and then a 200-character input bound through the getter and setter, saving
    /// on every edit. IDs start with ## so ImGui shows no second label beside the box.
    /// </summary>
    private void TextField(string label, string id, System.Func<string> get, System.Action<string> set)
    {
        ImGui.TextUnformatted(label);
        string value = get();
        ImGui.SetNextItemWidth(240f);
        if (ImGui.InputText(id, ref value, 200))
        {
            set(value);
            configuration.Save();
        }
    }
}
