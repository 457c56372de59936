/*
 * Draws the main solver window every frame while holding the shared round state's lock. It shows a
 * status header, a readiness grid, the dealer and player cards, the solver's recommendation with
 * optional expected values, action buttons that answer in chat, and a bank strip. In advanced mode
 * it also shows manual entry, a round log and a chat reader with teachers for dealer wording.
 * Advice starts from DealerUpcardValue and CurrentHandCards, which prefer manual entry over chat
 * state, and flows into Solve or SolveFromTotal. Those two reuse one engine per rules key and
 * remember only the last result under a string key. Sending an action clears the turn flag and the
 * offers on the state, so buttons and advice change on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BlackjackSolver.Engine;
using BlackjackSolver.Helper;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Text;
using Dalamud.Interface;
using Dalamud.Interface.Utility.Raii;
using Dalamud.Interface.Windowing;
using Dalamud.Plugin.Services;

namespace BlackjackSolver.Windows;

public class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Pixel size shared by DrawPlayingCard and DrawHiddenCard, so face-up cards and placeholders
    /// sit on the same row with the same footprint.
    /// </summary>
    private const float CardWidth = 40f;
    private const float CardHeight = 56f;

    private readonly Plugin plugin;
    private readonly Configuration configuration;
    private readonly TableState state;
    private readonly StatsBook stats;
    private readonly ITargetManager targets;
    private readonly SendMessageHelper sendMessageHelper;

    /// <summary>
    /// Created lazily by GetEngine and replaced whenever the rules key built from the configuration
    /// changes.
    /// </summary>
    private BlackjackSolverEngine? engine;
    /// <summary>
    /// A single-entry cache holding only the most recent solve, matched against cacheKey. Solve and
    /// SolveFromTotal both write here, and the leading "T" in the total-based key keeps their keys
    /// from colliding.
    /// </summary>
    private SolverResult? cachedResult;
    private string cacheKey = string.Empty;

    private string betInput;
    /// <summary>
    /// Mirrors DealerNameFilter for the header input box; DrawHeader copies the saved value back
    /// whenever the two differ, so edits made in other windows show up here.
    /// </summary>
    private string dealerInput;
    /// <summary>
    /// Manual entry buffers. When the player field parses to at least one card, it replaces the
    /// chat hand. When the dealer field parses, its first card replaces the chat upcard.
    /// </summary>
    private string manualPlayerCards = string.Empty;
    private string manualDealerCard = string.Empty;
    private string aliasInput = string.Empty;
    /// <summary>
    /// A non-empty path after an export means a file was written, and an empty one means the text
    /// went to the clipboard. MinValue keeps the confirmation hidden until the first export.
    /// </summary>
    private string exportPath = string.Empty;
    private DateTime exportedAt = DateTime.MinValue;
    /// <summary>
    /// Phrase teacher state. Each Begin method opens one teacher and closes the other, so at most
    /// one is shown at a time.
    /// </summary>
    private bool showPhraseTeacher;
    private string phraseTeacherDealer = string.Empty;
    private string phraseTeacherText = string.Empty;
    private string phraseTeacherStatus = string.Empty;
    /// <summary>
    /// Index into the combo list Hit, Stand, Double Down, Split, Surrender. Saving converts it to a
    /// PlayerAction by adding one, so index 0 becomes enum value 1 and index 3 becomes enum value
    /// 4.
    /// </summary>
    private int phraseTeacherAction;
    private bool showEventTeacher;
    private string eventTeacherDealer = string.Empty;
    private string eventTeacherTemplate = string.Empty;
    private string eventTeacherSourceText = string.Empty;
    private string eventTeacherStatus = string.Empty;
    /// <summary>
    /// Position in MappableEvents, not a DealerEventType value; it is clamped before every lookup.
    /// </summary>
    private int eventTeacherType;
    /// <summary>
    /// The same event list the settings window uses, so indices chosen here line up with its labels
    /// and help texts.
    /// </summary>
    private static readonly DealerEventType[] MappableEvents = ConfigWindow.ProfileEvents;

    /// <summary>
    /// The part after ### is the ImGui window ID, so the visible title can change without losing
    /// the window's saved position and size.
    /// </summary>
    public MainWindow(Plugin plugin, TableState state, StatsBook stats, IChatGui chatGui, ITargetManager targets)
        : base("Blackjack Solver###BlackjackSolverMain")
    {
        // The minimum size keeps the two side-by-side cards and the action row usable. The maximum
        // is effectively unlimited.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(600, 500),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };

        this.plugin = plugin;
        this.state = state;
        this.stats = stats;
        this.targets = targets;
        configuration = plugin.Configuration;
        // Prints to the local chat log only. It is used for dry-run echoes and for reporting a
        // failed send.
        sendMessageHelper = new SendMessageHelper(chatGui);

        // The bet number is stored as a number in the configuration but edited as text here.
        betInput = configuration.InputNumber.ToString();
        dealerInput = configuration.DealerNameFilter;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The style pushed here is popped in PostDraw. The two calls must stay paired, or the ImGui
    /// style stack becomes unbalanced for every later window.
    /// </summary>
    public override void PreDraw() => BjUi.PushWindowStyle();

    public override void PostDraw() => BjUi.PopWindowStyle();

    /// <summary>
    /// Sections are drawn top to bottom in this order, and every one reads the shared state, so all
    /// of them stay inside the lock.
    /// </summary>
    public override void Draw()
    {
        // The round state is shared with the chat handler, so hold its lock for the whole draw.
        lock (state.Gate)
        {
            DrawHeader();
            DrawSafetyStatus();

            // The identity helper appears only after at least two prompts were seen, none
            // addressed to this player, and at least one name was collected to offer as a claim.
            if (state.PromptsSeen >= 2 && state.PromptsForMe == 0 && state.SeenNames.Count > 0)
            {
                DrawIdentityHelp();
            }

            DrawTableRow();

            ImGui.Spacing();
            DrawAdviceCard();

            ImGui.Spacing();
            DrawActionRow();

            ImGui.Spacing();
            DrawBankStrip();

            // The log and chat reader lists belong to the state, so these advanced sections also
            // need the lock.
            if (configuration.AdvancedSettings)
            {
                ImGui.Spacing();
                DrawManualEntry();
                DrawRoundLog();
                DrawSniffer();
            }

            // Runs last, still under the lock, so it is drawn after every other section of the
            // window.
            RoundFlourish.Draw(state, configuration);
        }
    }

    /// <summary>
    /// Draws the status badge, round counters, Settings, Statistics and Reset buttons, the dealer
    /// name editor, and hints about your identity and the active profile. The buttons move up
    /// beside the badge only when they fit there; otherwise they flow onto their own line below it.
    /// </summary>
    private void DrawHeader()
    {
        // Settings can change the filter while this box holds older text. The ordinal comparison
        // means a change that only differs in letter case is still copied back.
        if (!string.Equals(dealerInput, configuration.DealerNameFilter, StringComparison.Ordinal))
        {
            dealerInput = configuration.DealerNameFilter;
        }

        // A dealer message within the last 90 seconds counts as an active table for the "watching"
        // status.
        var recent = (DateTime.Now - state.LastDealerMessage).TotalSeconds < 90;
        // Precedence is listening off, then your turn, then dealer drawing, then recent activity.
        // The colour chain below must test the same conditions in the same order, or text and
        // colour will disagree.
        var status = !configuration.ListenEnabled ? "listening off"
            : state.IsMyTurn ? "your turn"
            : state.DealerIsPlaying ? "dealer draws"
            : recent ? "watching"
            : "waiting";
        var statusColour = !configuration.ListenEnabled ? BjTheme.Muted
            : state.IsMyTurn ? BjTheme.Neon
            : state.DealerIsPlaying ? BjTheme.Gold
            : recent ? BjTheme.Success
            : BjTheme.Muted;

        var roundLine = $"ROUND {state.Round}  ·  {state.Phase}";
        var watcherLine = $"{state.PromptsSeen} prompts, {state.PromptsForMe} yours";
        var style = ImGui.GetStyle();
        var itemSpacingX = style.ItemSpacing.X;
        // Remembered so the buttons can return to the badge's row and the dealer line can start at
        // the left edge again.
        var contentStart = ImGui.GetCursorPos();

        BjUi.DrawBadge(status, statusColour);
        ImGui.SameLine();

        ImGui.BeginGroup();
        ImGui.TextColored(BjTheme.Muted, roundLine);
        ImGui.TextColored(BjTheme.Muted, watcherLine);
        ImGui.EndGroup();

        // The Y position after the two text lines; the buttons may be placed higher, so the lower
        // of the two is picked later.
        var buttonsStart = ImGui.GetCursorPosY();
        var settingsWidth = ButtonWidth("Settings");
        var statisticsWidth = ButtonWidth("Statistics");
        var resetWidth = ButtonWidth("Reset");
        // Three buttons have two gaps between them.
        var actionsWidth = settingsWidth + statisticsWidth + resetWidth + (itemSpacingX * 2f);
        var statusWidth = BjUi.GetBadgeSize(status).X + itemSpacingX +
            MathF.Max(ImGui.CalcTextSize(roundLine).X, ImGui.CalcTextSize(watcherLine).X);
        // For example, a 600-wide window with padding 8 and 200 of buttons puts them at X 392.
        // They move up only if the badge and text end before 392 minus one spacing.
        var actionsX = ImGui.GetWindowWidth() - style.WindowPadding.X - actionsWidth;
        if (actionsX > contentStart.X + statusWidth + itemSpacingX)
        {
            ImGui.SetCursorPos(new Vector2(actionsX, contentStart.Y));
        }

        if (ImGui.Button("Settings##hdr", new Vector2(settingsWidth, 0)))
        {
            plugin.ToggleConfigUI();
        }

        ImGui.SameLine();

        if (BjUi.GoldButton("Statistics##hdr", new Vector2(statisticsWidth, 0)))
        {
            plugin.ToggleStatsUI();
        }

        ImGui.SameLine();

        if (BjUi.DangerButton("Reset##hdr", new Vector2(resetWidth, 0)))
        {
            plugin.ResetTable();
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Forgets the current table. Statistics are kept.");
        }

        // Continue below whichever ended lower, the text group or the buttons, so the dealer row
        // overlaps neither.
        ImGui.SetCursorPos(new Vector2(contentStart.X, MathF.Max(buttonsStart, ImGui.GetCursorPosY())));

        ImGui.TextColored(BjTheme.Muted, "DEALER");
        ImGui.SameLine();
        // Width is 34% of the remaining space, held between 90 and 180 pixels; for example, 400
        // available gives 136.
        ImGui.SetNextItemWidth(MathF.Min(180f, MathF.Max(90f, ImGui.GetContentRegionAvail().X * 0.34f)));
        if (ImGui.InputText("##dealername", ref dealerInput, 64))
        {
            // Trimmed before saving so stray spaces cannot spoil the exact-name match. The box
            // itself is replaced by the trimmed value on the next frame's sync.
            configuration.DealerNameFilter = dealerInput.Trim();
            configuration.Save();

            // A blank name clears the state's dealer, leaving the table to the automatic lock the
            // tooltip describes.
            if (!string.IsNullOrWhiteSpace(configuration.DealerNameFilter))
            {
                state.SelectDealer(configuration.DealerNameFilter);
            }
            else
            {
                state.ForgetDealer();
            }
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Exact dealer name. If empty, the first complete blackjack prompt locks the table to that sender until Reset.");
        }

        ImGui.SameLine();
        if (ImGui.SmallButton("Use target"))
        {
            // With nothing targeted the click does nothing. The target's name is saved exactly as
            // read, without trimming.
            var target = targets.Target;
            if (target != null)
            {
                dealerInput = target.Name.TextValue;
                configuration.DealerNameFilter = dealerInput;
                configuration.Save();
                state.SelectDealer(dealerInput);
            }
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Takes the name from whoever you have targeted.");
        }

        ImGui.SameLine();
        if (ImGui.SmallButton("Clear##dealer"))
        {
            dealerInput = string.Empty;
            configuration.DealerNameFilter = string.Empty;
            configuration.Save();
            state.ForgetDealer();
        }

        ImGui.SameLine();
        // The auto label appears only when no explicit filter is set and the state has already
        // settled on a dealer by itself.
        if (string.IsNullOrWhiteSpace(configuration.DealerNameFilter) && !string.IsNullOrWhiteSpace(state.DealerName))
        {
            ImGui.TextColored(BjTheme.Success, $"auto: {state.DealerName}");
            ImGui.SameLine();
        }

        // A placeholder text when the character is not loaded. It is only shown in the header and
        // is not used for matching here.
        var me = Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : "not logged in";
        ImGui.TextColored(BjTheme.Muted, $"|  you are {me}");
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Read from your character. Aliases live in Settings if the dealer calls you something else.");
        }

        // Looked up by the effective sender, which is the explicit filter or else the auto-locked
        // name.
        var profile = ActiveDealerProfile();
        if (profile != null)
        {
            ImGui.SameLine();
            ImGui.TextColored(BjTheme.Gold, $"|  profile: {ProfileLabel(profile)}");
            if (ImGui.IsItemHovered())
            {
                ImGui.SetTooltip("Custom action wording for this exact dealer is active.");
            }
        }

        BjUi.DrawAccentDivider(BjTheme.Neon);
    }

    /// <summary>
    /// Width of a button that fits its label: text width, frame padding on both sides and 4 pixels
    /// of slack. It is used both for layout sums and for the buttons themselves, so the two stay in
    /// agreement.
    /// </summary>
    private static float ButtonWidth(string label)
    {
        var style = ImGui.GetStyle();
        return ImGui.CalcTextSize(label).X + (style.FramePadding.X * 2f) + 4f;
    }

    /// <summary>
    /// Shows a two-row grid of six readiness checks inside a card whose accent sums them up. The
    /// accent uses the waiting colour when setup is unconfirmed, when prompts seem meant for
    /// someone else, or when it is your turn and the hand, upcard or advice is missing. It is green
    /// when a dealer and your identity are both known, and muted otherwise.
    /// </summary>
    private void DrawSafetyStatus()
    {
        var dealer = CurrentDealerSender();
        var hasDealer = !string.IsNullOrWhiteSpace(dealer);
        var identityLoaded = Plugin.PlayerState.IsLoaded;
        // The same test Draw uses to open the identity helper, without the check for collected
        // names.
        var identityMismatch = state.PromptsSeen >= 2 && state.PromptsForMe == 0;
        var activeHand = state.ActiveHandView;
        // && binds tighter than ||, so a manual hand alone is enough. Otherwise the active hand
        // needs either cards or an announced total.
        var handKnown = UsingManualHand() ||
            activeHand != null && (activeHand.HasCards || activeHand.AnnouncedTotal.HasValue);
        var upcard = DealerUpcardValue();
        // Valid upcards run from 1, meaning an Ace, to 10. Any other value counts as unknown.
        var cardKnown = upcard >= 1 && upcard <= 10;
        // This can run the solver, but Solve and SolveFromTotal return the cached result while
        // their key is unchanged. The repeated calls from this grid, the advice card and the
        // action row therefore cost one solve per change.
        var advice = CurrentAdvice();
        var hasAdvice = advice != null && advice.Best != PlayerAction.None;
        var needsLiveInputs = state.IsMyTurn;
        var accent = !configuration.QuickSetupCompleted ||
            ((needsLiveInputs && (!handKnown || !cardKnown || !hasAdvice)) || identityMismatch)
                ? BjTheme.Waiting
                : hasDealer && identityLoaded
                    ? BjTheme.Success
                    : BjTheme.Muted;

        BjUi.DrawCard("##safetystatus", 88, () =>
        {
            ImGui.TextColored(accent, "LIVE SAFETY");
            ImGui.SameLine();
            ImGui.TextColored(BjTheme.Muted,
                needsLiveInputs
                    ? "All required inputs are checked before advice is shown."
                    : "Waiting values are normal until your turn.");

            // BeginTable returns false when the table is not visible, and EndTable must then not
            // be called, hence the early return inside the card.
            if (!ImGui.BeginTable("##safetygrid", 3, ImGuiTableFlags.SizingStretchSame))
            {
                return;
            }

            ImGui.TableNextRow();

            ImGui.TableNextColumn();
            DrawSafetyCell("Dealer", hasDealer ? "ready" : "waiting",
                hasDealer ? BjTheme.Success : BjTheme.Muted,
                hasDealer ? $"Messages are restricted to {dealer}." : "No dealer has been selected or auto-locked yet.");

            ImGui.TableNextColumn();
            DrawSafetyCell("Your name", identityMismatch ? "check alias" : identityLoaded ? "ready" : "waiting",
                identityMismatch ? BjTheme.Waiting : identityLoaded ? BjTheme.Success : BjTheme.Muted,
                identityMismatch ? "Dealer prompts were seen, but none matched your character or aliases."
                    : identityLoaded ? "Your character identity is available."
                    : "Your character identity is not available yet.");

            ImGui.TableNextColumn();
            DrawSafetyCell("Your hand",
                handKnown ? activeHand?.HasCards == true || UsingManualHand() ? "cards" : "total"
                    : needsLiveInputs ? "missing" : "waiting",
                handKnown ? BjTheme.Success : needsLiveInputs ? BjTheme.Waiting : BjTheme.Muted,
                handKnown ? "A card list or announced total is available."
                    : needsLiveInputs ? "No hand or total was recognised for this turn."
                    : "The hand is expected when your turn begins.");

            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            DrawSafetyCell("Dealer card",
                cardKnown ? upcard == 1 ? "Ace" : upcard.ToString()
                    : needsLiveInputs ? "missing" : "waiting",
                cardKnown ? BjTheme.Success : needsLiveInputs ? BjTheme.Waiting : BjTheme.Muted,
                cardKnown ? "The dealer upcard is available to the solver."
                    : needsLiveInputs ? "No dealer upcard was recognised for this turn."
                    : "The upcard is expected during the deal.");

            ImGui.TableNextColumn();
            DrawSafetyCell("Rules",
                configuration.QuickSetupCompleted ? "confirmed" : "review",
                configuration.QuickSetupCompleted ? BjTheme.Success : BjTheme.Waiting,
                configuration.QuickSetupCompleted
                    ? "Core table rules were confirmed in Quick Setup."
                    : "Open Settings > Quick setup and confirm the table rules.");

            ImGui.TableNextColumn();
            DrawSafetyCell("Advice",
                hasAdvice ? LabelFor(advice!.Best) : needsLiveInputs ? "blocked" : "waiting",
                hasAdvice ? ColourFor(advice!.Best) : needsLiveInputs ? BjTheme.Waiting : BjTheme.Muted,
                hasAdvice ? "Every required value is present; advice is available."
                    : needsLiveInputs ? "Advice stays blocked until the missing hand or dealer card is known."
                    : "A recommendation appears when enough live values are available.");

            ImGui.EndTable();
        }, accent: accent);
        ImGui.Spacing();
    }

    /// <summary>
    /// The tooltip is attached to the coloured value, which is the last item drawn, not to the
    /// label.
    /// </summary>
    private static void DrawSafetyCell(string label, string value, Vector4 colour, string tooltip)
    {
        ImGui.TextColored(BjTheme.Muted, label.ToUpperInvariant());
        ImGui.SameLine();
        ImGui.TextColored(colour, $"● {value}");
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(tooltip);
        }
    }

    /// <summary>
    /// Lists each name seen in prompts as a claim button, plus a free-text alias box. Both append
    /// to the configured aliases and save at once, so a claim affects matching from the next prompt
    /// onward.
    /// </summary>
    private void DrawIdentityHelp()
    {
        BjUi.DrawCard("##identity", 92, () =>
        {
            BjUi.DrawSectionHeader("Which one are you?", color: BjTheme.Gold);
            ImGui.TextWrapped("No prompt has matched your name yet. Claim the name this dealer uses for you:");

            for (var i = 0; i < state.SeenNames.Count; i++)
            {
                // Indices 0, 3, 6 and so on start a new row; the rest stay on the same line,
                // giving three buttons per row.
                if (i > 0 && i % 3 != 0)
                {
                    ImGui.SameLine();
                }

                // The "##claim" index suffix gives each button its own ID, even when two seen
                // names read the same.
                if (ImGui.SmallButton("I am " + state.SeenNames[i] + "##claim" + i))
                {
                    configuration.Aliases.Add(state.SeenNames[i]);
                    configuration.Save();
                }
            }

            ImGui.SetNextItemWidth(160f);
            ImGui.InputText("##aliasquick", ref aliasInput, 64);
            ImGui.SameLine();
            // The click is checked first. Input that is blank or only spaces is ignored and stays
            // in the box.
            if (ImGui.SmallButton("Add alias") && !string.IsNullOrWhiteSpace(aliasInput))
            {
                configuration.Aliases.Add(aliasInput.Trim());
                aliasInput = string.Empty;
                configuration.Save();
            }
        }, accent: BjTheme.Gold);

        ImGui.Spacing();
    }

    /// <summary>
    /// Two equal cards share the row. Each is half the width minus one spacing, but never narrower
    /// than 180 pixels; for example, 600 available with spacing 8 gives 296 each.
    /// </summary>
    private void DrawTableRow()
    {
        var spacing = ImGui.GetStyle().ItemSpacing.X;
        var available = ImGui.GetContentRegionAvail().X;
        var cardWidth = MathF.Max(180f, (available - spacing) * 0.5f);
        var size = new Vector2(cardWidth, 128f);
        BjUi.DrawSizedCard("##dealercard", size, DrawDealerBody, accent: BjTheme.Gold);
        ImGui.SameLine();
        BjUi.DrawSizedCard("##handcard", size, DrawHandBody, accent: BjTheme.Neon);
    }

    /// <summary>
    /// Draws up to six dealer cards, then either the whole hand's description while the dealer
    /// draws or just the upcard. Bust odds follow when the upcard is valid. With no card at all,
    /// one face-down placeholder is drawn instead.
    /// </summary>
    private void DrawDealerBody()
    {
        BjUi.DrawSectionHeader("Dealer", color: BjTheme.Gold);

        var cards = GetDealerCards();
        if (cards.Count == 0)
        {
            DrawHiddenCard();
            ImGui.SameLine(0, 10f);
            ImGui.TextColored(BjTheme.Muted, "no card read yet");
            return;
        }

        for (var i = 0; i < cards.Count && i < 6; i++)
        {
            if (i > 0)
            {
                ImGui.SameLine(0, 5f);
            }

            DrawPlayingCard(cards[i]);
        }

        // May come from manual entry even when the cards above came from chat, because both read
        // the manual field first.
        var upcard = DealerUpcardValue();

        if (state.DealerIsPlaying)
        {
            ImGui.TextColored(BjTheme.Text, $"drawing - {HandMath.Describe(cards)}");
        }
        else
        {
            ImGui.TextColored(BjTheme.Text, $"showing {(upcard == 1 ? "an Ace" : upcard.ToString())}");
        }

        // The engine is only asked for upcards 1 to 10, so anything else skips the bust line and
        // meter.
        if (upcard is < 1 or > 10)
        {
            return;
        }

        // The chance is a fraction. It is shown as a percentage with one decimal and also used
        // directly as the meter's fill.
        var bust = GetEngine().DealerBustChance(upcard);
        ImGui.TextColored(BjTheme.Muted, $"busts {bust:P1} of the time");
        BjUi.DrawMeter(bust, BjTheme.Success, height: 6f);
    }

    /// <summary>
    /// With no hands it shows two placeholders. With several split hands only the active one is
    /// drawn in full; the others follow on one muted summary line.
    /// </summary>
    private void DrawHandBody()
    {
        var hands = CurrentHands();
        if (hands.Count == 0)
        {
            BjUi.DrawSectionHeader("Your hand", color: BjTheme.Neon);
            DrawHiddenCard();
            ImGui.SameLine(0, 5f);
            DrawHiddenCard();
            ImGui.SameLine(0, 10f);
            ImGui.TextColored(BjTheme.Muted, "waiting for the dealer");
            return;
        }

        BjUi.DrawSectionHeader(hands.Count > 1 ? $"Your hand {state.ActiveHand} of {hands.Count}" : "Your hand", color: BjTheme.Neon);

        foreach (var view in hands)
        {
            // A lone hand is always drawn even if its Index differs from state.ActiveHand, which
            // the manual view relies on, since it always uses Index 1.
            if (hands.Count > 1 && view.Index != state.ActiveHand)
            {
                continue;
            }

            if (view.HasCards)
            {
                // At most seven cards are drawn; longer hands still count fully in the totals
                // text.
                for (var i = 0; i < view.Cards.Count && i < 7; i++)
                {
                    if (i > 0)
                    {
                        ImGui.SameLine(0, 5f);
                    }

                    DrawPlayingCard(view.Cards[i]);
                }
            }
            else
            {
                DrawHiddenCard();
                ImGui.SameLine(0, 5f);
                DrawHiddenCard();
            }

            // Red for busted or surrendered hands and gold for blackjack. Any other hand is red
            // only when its best total is over 21.
            Vector4 totalsColour = view.Outcome switch
            {
                HandOutcome.Busted or HandOutcome.Surrendered => BjTheme.Negative,
                HandOutcome.Blackjack => BjTheme.Gold,
                _ => view.Best > 21 ? BjTheme.Negative : BjTheme.Text,
            };
            ImGui.TextColored(totalsColour, view.Totals);

            ImGui.SameLine();
            var details = new List<string>();
            if (view.HasCards)
            {
                // Soft or hard is computed from real cards. A total-only hand gets "total only"
                // instead, because an Ace cannot be told apart there.
                var (total, soft) = HandMath.Sum(view.Cards);
                if (view.IsPair)
                {
                    details.Add("pair");
                }

                details.Add(HandMath.IsSoft(total, soft) ? "soft" : "hard");
            }
            else if (view.AnnouncedTotal.HasValue)
            {
                details.Add("total only");
            }
            else
            {
                details.Add("waiting");
            }

            if (view.Outcome != HandOutcome.Open)
            {
                details.Add(view.Outcome.ToString().ToLowerInvariant());
            }

            if (view.DoubledDown)
            {
                // A doubled hand reads "waiting for card" until its one extra card arrives.
                details.Add(view.AwaitingDoubleCard ? "double: waiting for card" : "doubled down");
            }

            ImGui.TextColored(BjTheme.Muted, string.Join(", ", details));
        }

        if (hands.Count <= 1)
        {
            return;
        }

        // Show the hands that are not being advised on, in a quieter line underneath.
        foreach (var view in hands)
        {
            if (view.Index == state.ActiveHand)
            {
                continue;
            }

            // SameLine after each entry chains all other hands on one line.
            ImGui.TextColored(BjTheme.Muted, $"hand {view.Index}: {view.Totals}");
            ImGui.SameLine();
        }
    }

    /// <summary>
    /// Explains which input is missing when there is no usable advice, preferring the solver's own
    /// explanation when it ran but chose nothing. Otherwise it shows the action in large letters,
    /// the explanation, any warnings about how the hand was read, and optionally the expected-value
    /// table.
    /// </summary>
    private void DrawAdviceCard()
    {
        BjUi.DrawCard("##advice", 96, () =>
        {
            var upcard = DealerUpcardValue();
            var result = CurrentAdvice();

            if (result is null || result.Best == PlayerAction.None)
            {
                BjUi.DrawSectionHeader("Recommendation", color: BjTheme.Muted);
                // CurrentAdvice returns null either for a bad upcard or for a missing hand. A
                // valid upcard here therefore means the hand is what is missing.
                ImGui.TextColored(BjTheme.Muted, result != null
                    ? result.Explanation
                    : (upcard is < 1 or > 10
                        ? "The dealer's card has not been read from chat yet."
                        : "Your hand has not been read from chat yet."));
                return;
            }

            var accent = ColourFor(result.Best);
            BjUi.DrawSectionHeader("Recommendation", color: accent);

            // Doubled only for the label and reset right after. Left at 2, every later item in
            // this window would be drawn twice as large.
            ImGui.SetWindowFontScale(2.0f);
            ImGui.TextColored(accent, LabelFor(result.Best).ToUpperInvariant());
            ImGui.SetWindowFontScale(1.0f);

            using (ImRaii.PushColor(ImGuiCol.Text, BjTheme.Muted))
            {
                ImGui.TextWrapped(result.Explanation);
            }

            // Manual hands do not come from chat, so the reconstruction warning would not apply to
            // them.
            if (state.CardsUncertain && !UsingManualHand())
            {
                ImGui.TextColored(BjTheme.Gold, "A dice reconstruction disagreed with the announced total; the verified total is being used instead.");
            }

            // No cards but an announced total means the solver was fed a total, which this text
            // calls hard.
            if (CurrentHandCards().Count == 0 && CurrentAnnouncedTotal().HasValue)
            {
                ImGui.TextColored(BjTheme.Gold, "This dealer only announces totals, so the hand is treated as hard.");
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip("An Ace counted as 11 would change the advice. Use Manual entry to enter the cards if you know them.");
                }
            }

            if (!configuration.ShowEvNumbers)
            {
                return;
            }

            ImGui.Spacing();
            DrawEvTable(result, accent);
        }, accent: ColourFor(CurrentBest()));
    }

    /// <summary>
    /// One row per option. The recommended action uses the accent colour, available actions normal
    /// text, and unavailable ones muted. Values are still listed for unavailable options but muted.
    /// </summary>
    private void DrawEvTable(SolverResult result, Vector4 accent)
    {
        if (!ImGui.BeginTable("##evtable", 3,
                ImGuiTableFlags.RowBg | ImGuiTableFlags.SizingFixedFit))
        {
            return;
        }

        ImGui.TableSetupColumn("Action", ImGuiTableColumnFlags.WidthFixed, 108f);
        ImGui.TableSetupColumn("Expected", ImGuiTableColumnFlags.WidthFixed, 140f);
        ImGui.TableSetupColumn("Note", ImGuiTableColumnFlags.WidthStretch, 1f);

        foreach (var option in result.Options)
        {
            ImGui.TableNextRow();

            ImGui.TableNextColumn();
            if (option.Action == result.Best)
            {
                ImGui.TextColored(accent, LabelFor(option.Action));
            }
            else if (option.Available)
            {
                ImGui.TextColored(BjTheme.Text, LabelFor(option.Action));
            }
            else
            {
                ImGui.TextColored(BjTheme.Muted, LabelFor(option.Action));
            }

            ImGui.TableNextColumn();
            // EV is per unit bet, scaled by 100. The three format sections force a sign; for
            // example, 0.0423 gives "+4.2", -0.5 gives "-50.0", and exactly 0 gives "0.0".
            var ev = $"{option.Ev * 100:+0.0;-0.0;0.0} per 100 bet";
            if (option.Available)
            {
                ImGui.TextColored(option.Ev >= 0 ? BjTheme.Positive : BjTheme.Negative, ev);
            }
            else
            {
                ImGui.TextColored(BjTheme.Muted, ev);
            }

            ImGui.TableNextColumn();
            if (!string.IsNullOrWhiteSpace(option.Note))
            {
                ImGui.TextColored(BjTheme.Muted, option.Note);
            }
        }

        ImGui.EndTable();
    }

    private void DrawActionRow()
    {
        // Buttons can be forced on by the always-clickable setting, or just for this frame by
        // holding Ctrl.
        var free = configuration.isClickable || ImGui.GetIO().KeyCtrl;
        var best = CurrentBest();
        // Surrender is not always on the table. Show the button only when the dealer
        // offered it, or when it is the recommendation; otherwise it is dead space.
        var needsSurrender = state.OffersSurrender || best == PlayerAction.Surrender;
        var buttonCount = needsSurrender ? 5 : 4;
        var spacing = ImGui.GetStyle().ItemSpacing.X;
        // Width is split evenly after the gaps, with at least 84 pixels each; for example, 600
        // available, spacing 8 and four buttons give (600 - 24) / 4 = 144.
        var buttonWidth = MathF.Max(84f, (ImGui.GetContentRegionAvail().X - spacing * (buttonCount - 1)) / buttonCount);
        var size = new Vector2(buttonWidth, 36f);

        DrawActionButton(PlayerAction.Hit, state.OffersHit, free, best, size);
        ImGui.SameLine();
        DrawActionButton(PlayerAction.Stand, state.OffersStand, free, best, size);
        ImGui.SameLine();
        DrawActionButton(PlayerAction.Double, state.OffersDouble, free, best, size);
        ImGui.SameLine();
        DrawActionButton(PlayerAction.Split, state.OffersSplit, free, best, size);
        if (needsSurrender)
        {
            ImGui.SameLine();
            DrawActionButton(PlayerAction.Surrender, state.OffersSurrender, free, best, size);
        }

        // The dry-run notice takes priority over the not-your-turn hint, so only one line shows.
        if (configuration.DryRun)
        {
            ImGui.TextColored(BjTheme.Gold, "Test mode: answers only go to your own chat log.");
        }
        else if (!state.IsMyTurn)
        {
            ImGui.TextColored(BjTheme.Muted, "The dealer has not asked you yet - hold CTRL to answer anyway.");
        }
    }

    /// <summary>
    /// A button is usable when the dealer offered the action or forcing is on. The recommendation
    /// glow only appears on a usable button.
    /// </summary>
    private void DrawActionButton(PlayerAction action, bool offered, bool free, PlayerAction best, Vector2 size)
    {
        var enabled = offered || free;
        var recommended = best == action && enabled;

        if (!enabled)
        {
            ImGui.BeginDisabled();
        }

        // Sending also requires enabled, in addition to the disabled block around the button.
        if (BjUi.AccentButton($"{LabelFor(action)}##act{action}", ColourFor(action), recommended, size) && enabled)
        {
            SendAction(action);
        }

        // Must mirror the BeginDisabled above exactly, or ImGui's disabled stack is left
        // unbalanced.
        if (!enabled)
        {
            ImGui.EndDisabled();
        }

        // Offered actions show the exact chat line that would be sent: the prefix, a space and the
        // configured wording.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem))
        {
            ImGui.SetTooltip(offered
                ? $"Sends \"{configuration.ChannelPrefix} {configuration.MessageFor(action)}\"."
                : "The dealer did not offer this. Hold CTRL to send it anyway.");
        }
    }

    /// <summary>
    /// Builds the chat line from the channel prefix and the configured wording; blank wording sends
    /// nothing and leaves the state untouched. Dry run only echoes to the local debug channel. A
    /// failure is logged and reported locally, then returns before the state is cleared, so the
    /// buttons stay up for another try.
    /// </summary>
    private void SendAction(PlayerAction action)
    {
        var message = configuration.MessageFor(action);
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var full = configuration.ChannelPrefix + " " + message;

        try
        {
            if (configuration.DryRun)
            {
                sendMessageHelper.SendMessage(XivChatType.Debug, "would send: " + full);
            }
            else
            {
                Chat.SendMessage(full);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.Error(ex, "Could not send the chat answer.");
            sendMessageHelper.SendMessage(XivChatType.SystemError, "could not send \"" + full + "\"");
            return;
        }

        // Our answer is in chat now. Stop waiting on it and stop showing the action row.
        state.IsMyTurn = false;
        state.ClearOffers();
    }

    private void DrawBankStrip()
    {
        // Read once, outside the card body, so the strip's contents and its accent come from the
        // same bank object.
        var bank = stats.Bank;

        BjUi.DrawCard("##bankstrip", 74, () =>
        {
            BjUi.DrawStat("your bank", bank.HasBaseline ? $"{bank.OwnBalance:N0} gil" : "not started",
                bank.HasBaseline ? BjTheme.Text : BjTheme.Muted);
            if (ImGui.IsItemHovered())
            {
                ImGui.SetTooltip("Counted by this plugin from your trades and the rounds it saw settle.");
            }

            ImGui.SameLine(0, 24f);
            BjUi.DrawStat("bet on table", state.Bet.HasValue ? $"{state.Bet.Value:N0} gil" : "-",
                state.Bet.HasValue ? BjTheme.Text : BjTheme.Muted);

            if (bank.DealerBalance.HasValue)
            {
                ImGui.SameLine(0, 24f);
                BjUi.DrawStat("dealer says", $"{bank.DealerBalance.Value:N0} gil", bank.Mismatch ? BjTheme.Gold : BjTheme.Muted);
            }

            // Binds only a non-null, non-zero difference. A positive value reads "more" and a
            // negative one "less", using its absolute value; for example, -1500 shows 1,500 with
            // "less".
            if (bank.Difference is { } difference && difference != 0)
            {
                ImGui.SameLine(0, 24f);
                ImGui.BeginGroup();
                BjUi.DrawBadge("check this", BjTheme.Waiting);
                ImGui.TextColored(BjTheme.Waiting, $"{Math.Abs(difference):N0} gil {(difference > 0 ? "more" : "less")} than counted");
                ImGui.EndGroup();
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip("The dealer's figure does not match what this plugin added up.\nOpen Statistics > My bank to see every step.");
                }
            }
        }, accent: bank.Mismatch ? BjTheme.Waiting : BjTheme.Success);
    }

    /// <summary>
    /// Only edits the two buffers. CurrentHands, GetDealerCards and DealerUpcardValue parse them
    /// every frame, so typed cards take effect at once, and clearing both fields returns advice to
    /// chat.
    /// </summary>
    private void DrawManualEntry()
    {
        if (!ImGui.CollapsingHeader("Manual entry"))
        {
            return;
        }

        ImGui.TextColored(BjTheme.Muted, "Type cards to solve a hand yourself. Clear the fields to follow chat again.");

        ImGui.SetNextItemWidth(150f);
        ImGui.InputText("Your cards##manualp", ref manualPlayerCards, 32);
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("For example: 8 8   |   A 7   |   K 6 3");
        }

        ImGui.SameLine();
        ImGui.SetNextItemWidth(70f);
        ImGui.InputText("Dealer##manuald", ref manualDealerCard, 8);
        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("The dealer's single card, for example 10 or A.");
        }

        ImGui.SameLine();
        if (ImGui.SmallButton("Clear##manual"))
        {
            manualPlayerCards = string.Empty;
            manualDealerCard = string.Empty;
        }
    }

    private void DrawRoundLog()
    {
        if (!ImGui.CollapsingHeader("Round log"))
        {
            return;
        }

        if (ImGui.BeginChild("##roundlog", new Vector2(0, 150), true))
        {
            // Walks the log backwards so the newest entry is at the top.
            for (var i = state.Log.Count - 1; i >= 0; i--)
            {
                var entry = state.Log[i];
                var time = entry.Time.ToString("HH:mm:ss");
                ImGui.TextColored(entry.AboutMe ? BjTheme.Neon : BjTheme.Muted, $"{time}  {entry.Text}");
            }
        }

        // Called outside the if, because ImGui expects EndChild after every BeginChild, whatever
        // it returned.
        ImGui.EndChild();
    }

    private void DrawSniffer()
    {
        if (!ImGui.CollapsingHeader("Chat reader (debug)"))
        {
            return;
        }

        ImGui.TextColored(BjTheme.Muted, $"The last {TableState.MaxSniffer} lines the plugin looked at and what it read out of each.");

        if (BjUi.GoldButton("Export to file"))
        {
            // A null path from Write is stored as empty.
            exportPath = ChatLogExport.Write(state, configuration, stats) ?? string.Empty;
            exportedAt = DateTime.Now;
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip(
                "Writes the chat, the settings and the current table to a text file\n" +
                "next to the plugin configuration. Send that file on to get a table looked at.");
        }

        ImGui.SameLine();
        if (ImGui.Button("Copy to clipboard"))
        {
            ImGui.SetClipboardText(ChatLogExport.Build(state, configuration, stats));
            exportPath = string.Empty;
            exportedAt = DateTime.Now;
        }

        if (ImGui.IsItemHovered())
        {
            ImGui.SetTooltip("Same content, straight onto the clipboard.");
        }

        // The confirmation stays for 30 seconds after either export. An empty path is read as a
        // clipboard copy and shows "Copied.".
        if ((DateTime.Now - exportedAt).TotalSeconds < 30)
        {
            if (string.IsNullOrWhiteSpace(exportPath))
            {
                ImGui.TextColored(BjTheme.Success, "Copied.");
            }
            else
            {
                ImGui.TextColored(BjTheme.Success, "Saved:");
                ImGui.SameLine();
                ImGui.TextWrapped(exportPath);
                if (ImGui.SmallButton("Copy path"))
                {
                    ImGui.SetClipboardText(exportPath);
                }
            }
        }

        if (ImGui.BeginChild("##sniffer", new Vector2(0, 200), true))
        {
            // Newest line first. The i suffix on both buttons gives every row its own ImGui IDs.
            for (var i = state.Sniffer.Count - 1; i >= 0; i--)
            {
                var entry = state.Sniffer[i];
                var colour = entry.Kind == DealerMessageKind.Unknown ? BjTheme.Muted : BjTheme.Text;
                ImGui.TextColored(colour, $"{entry.Time:HH:mm:ss} [{entry.Kind}]");
                ImGui.SameLine();
                if (ImGui.SmallButton($"Map phrase##sniffer{i}"))
                {
                    BeginPhraseTeaching(entry);
                }
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip("Assign a stable part of this dealer line to a blackjack action.");
                }

                ImGui.SameLine();
                if (ImGui.SmallButton($"Map event##sniffer{i}"))
                {
                    BeginEventTeaching(entry);
                }
                if (ImGui.IsItemHovered())
                {
                    ImGui.SetTooltip("Teach what this complete line means in the dealer's round.");
                }

                ImGui.SameLine();
                // The sender is prefixed only when the line has one.
                ImGui.TextWrapped((string.IsNullOrWhiteSpace(entry.Sender) ? string.Empty : $"{entry.Sender}: ") + entry.Text);
                if (!string.IsNullOrWhiteSpace(entry.Detail))
                {
                    ImGui.TextColored(BjTheme.Neon, "    " + entry.Detail);
                }
            }
        }

        ImGui.EndChild();
        // Drawn after EndChild, so the teachers sit below the scrolling list and not inside it.
        DrawPhraseTeacher();
        DrawEventTeacher();
    }

    /// <summary>
    /// Fills the phrase teacher from a chat line. The dealer defaults to the effective sender,
    /// falling back to the line's own sender. The action is preselected from the line's kind: split
    /// gives index 3 (Split), player stand gives 1 (Stand), and anything else 0 (Hit).
    /// </summary>
    private void BeginPhraseTeaching(SniffEntry entry)
    {
        phraseTeacherDealer = CurrentDealerSender();
        if (string.IsNullOrWhiteSpace(phraseTeacherDealer))
        {
            phraseTeacherDealer = entry.Sender;
        }

        phraseTeacherText = entry.Text;
        phraseTeacherAction = entry.Kind switch
        {
            DealerMessageKind.SplitAnnouncement => 3,
            DealerMessageKind.PlayerStand => 1,
            _ => 0,
        };
        phraseTeacherStatus = string.Empty;
        showPhraseTeacher = true;
        showEventTeacher = false;
    }

    private void DrawPhraseTeacher()
    {
        if (!showPhraseTeacher)
        {
            return;
        }

        ImGui.Spacing();
        BjUi.DrawCard("##phraseteacher", 190, () =>
        {
            BjUi.DrawSectionHeader("Map dealer wording", "Shorten the copied line to stable, distinctive words. Remove names, cards, totals and decoration before saving.", BjTheme.Gold);

            ImGui.SetNextItemWidth(220f);
            ImGui.InputText("Dealer sender##teach", ref phraseTeacherDealer, 80);
            ImGui.SetNextItemWidth(150f);
            // The combo items are one string separated by null characters, in the same order as
            // the index conversion below.
            ImGui.Combo("Action##teach", ref phraseTeacherAction, "Hit\0Stand\0Double Down\0Split\0Surrender\0");
            ImGui.SetNextItemWidth(-1f);
            ImGui.InputText("Stable phrase##teach", ref phraseTeacherText, 240);

            // Checked live on every frame. A warning is shown but does not block saving.
            var validation = DealerProfileCatalog.GetPhraseWarning(phraseTeacherText);
            if (!string.IsNullOrWhiteSpace(validation))
            {
                ImGui.TextColored(BjTheme.Waiting, $"Warning: {validation}");
            }

            if (BjUi.GoldButton("Save mapping"))
            {
                var dealer = phraseTeacherDealer.Trim();
                if (string.IsNullOrWhiteSpace(dealer))
                {
                    phraseTeacherStatus = "Select or enter the exact dealer sender first.";
                }
                else
                {
                    // GetOrCreate finds or adds the profile for this sender. The configuration is
                    // saved only when TryAddPhrase accepts the phrase; otherwise its error becomes
                    // the status line.
                    var profile = DealerProfileCatalog.GetOrCreate(configuration.DealerProfiles, dealer);
                    var action = (PlayerAction)(phraseTeacherAction + 1);
                    if (DealerProfileCatalog.TryAddPhrase(profile, action, phraseTeacherText, out var error))
                    {
                        configuration.Save();
                        phraseTeacherStatus = string.IsNullOrWhiteSpace(validation)
                            ? $"Saved to {ProfileLabel(profile)}. It is active immediately."
                            : $"Saved to {ProfileLabel(profile)}. Warning: {validation}";
                    }
                    else
                    {
                        phraseTeacherStatus = error;
                    }
                }
            }

            ImGui.SameLine();
            if (ImGui.Button("Close##teach"))
            {
                showPhraseTeacher = false;
            }

            if (!string.IsNullOrWhiteSpace(phraseTeacherStatus))
            {
                ImGui.Spacing();
                ImGui.TextColored(BjTheme.Muted, phraseTeacherStatus);
            }
        }, accent: BjTheme.Gold, drawBackground: false);
    }

    /// <summary>
    /// Fills the event teacher from a chat line. The guessed event becomes an index into
    /// MappableEvents; when the guess is not in that list, IndexOf returns -1, which Math.Max turns
    /// into 0, the first event. The template is suggested from the original line, which is kept so
    /// it can be suggested again later.
    /// </summary>
    private void BeginEventTeaching(SniffEntry entry)
    {
        eventTeacherDealer = CurrentDealerSender();
        if (string.IsNullOrWhiteSpace(eventTeacherDealer))
        {
            eventTeacherDealer = entry.Sender;
        }

        var eventType = GuessEventType(entry);
        eventTeacherType = Math.Max(0, Array.IndexOf(MappableEvents, eventType));
        eventTeacherSourceText = entry.Text;
        eventTeacherTemplate = SuggestEventTemplate(entry.Text, eventType);
        eventTeacherStatus = string.Empty;
        showEventTeacher = true;
        showPhraseTeacher = false;
    }

    private void DrawEventTeacher()
    {
        if (!showEventTeacher)
        {
            return;
        }

        ImGui.Spacing();
        BjUi.DrawCard("##eventteacher", 282, () =>
        {
            BjUi.DrawSectionHeader("Map dealer event", "Keep the stable complete sentence and replace changing values with {player}, {total}, {dealerTotal}, {handIndex}, {amount} or {bet}. The mapping only applies to this exact dealer.", BjTheme.Gold);

            ImGui.SetNextItemWidth(220f);
            ImGui.InputText("Dealer sender##eventteach", ref eventTeacherDealer, 80);

            // Clamped in case the stored index no longer fits the list.
            var selectedIndex = Math.Clamp(eventTeacherType, 0, MappableEvents.Length - 1);
            var selectedEvent = MappableEvents[selectedIndex];
            ImGui.SetNextItemWidth(240f);
            if (ImGui.BeginCombo("Event##eventteach", ConfigWindow.EventLabel(selectedEvent)))
            {
                for (var i = 0; i < MappableEvents.Length; i++)
                {
                    var selected = i == selectedIndex;
                    if (ImGui.Selectable(ConfigWindow.EventLabel(MappableEvents[i]) + $"##teach{i}", selected))
                    {
                        eventTeacherType = i;
                        // Picking another event rebuilds the template from the original line,
                        // replacing any hand edits to the template.
                        eventTeacherTemplate = SuggestEventTemplate(eventTeacherSourceText, MappableEvents[i]);
                    }

                    if (selected)
                    {
                        ImGui.SetItemDefaultFocus();
                    }
                }

                ImGui.EndCombo();
            }

            ImGui.SetNextItemWidth(-1f);
            ImGui.InputText("Complete template##eventteach", ref eventTeacherTemplate, 400);

            // Read after the combo, so a selection made this frame is already used for the help
            // text, warning and save.
            var eventType = MappableEvents[Math.Clamp(eventTeacherType, 0, MappableEvents.Length - 1)];
            ImGui.TextColored(BjTheme.Muted, ConfigWindow.EventHelp(eventType));
            if (ImGui.SmallButton("Refresh suggestion##eventteach"))
            {
                eventTeacherTemplate = SuggestEventTemplate(eventTeacherSourceText, eventType);
            }

            if (ImGui.IsItemHovered())
            {
                ImGui.SetTooltip("Replaces recognised player names, totals, hand numbers and gil amounts automatically.");
            }

            // Like the phrase warning, this is advisory only and does not stop a save.
            var warning = DealerProfileCatalog.GetEventTemplateWarning(eventType, eventTeacherTemplate);
            if (!string.IsNullOrWhiteSpace(warning))
            {
                ImGui.TextColored(BjTheme.Waiting, $"Warning: {warning}");
            }

            if (BjUi.GoldButton("Save event mapping"))
            {
                var dealer = eventTeacherDealer.Trim();
                if (string.IsNullOrWhiteSpace(dealer))
                {
                    eventTeacherStatus = "Select or enter the exact dealer sender first.";
                }
                else
                {
                    var profile = DealerProfileCatalog.GetOrCreate(configuration.DealerProfiles, dealer);
                    if (DealerProfileCatalog.TryAddEventTemplate(profile, eventType, eventTeacherTemplate, out var error))
                    {
                        configuration.Save();
                        eventTeacherStatus = string.IsNullOrWhiteSpace(warning)
                            ? $"Saved to {ProfileLabel(profile)}. It is active immediately."
                            : $"Saved to {ProfileLabel(profile)}. Warning: {warning}";
                    }
                    else
                    {
                        eventTeacherStatus = error;
                    }
                }
            }

            ImGui.SameLine();
            if (ImGui.Button("Close##eventteach"))
            {
                showEventTeacher = false;
            }

            if (!string.IsNullOrWhiteSpace(eventTeacherStatus))
            {
                ImGui.Spacing();
                ImGui.TextColored(BjTheme.Muted, eventTeacherStatus);
            }
        }, accent: BjTheme.Gold, drawBackground: false);
    }

    /// <summary>
    /// Maps the parser's message kind straight to an event. Bet and BetEntry both become BetPlaced,
    /// and unmatched kinds fall back to keyword checks on the text.
    /// </summary>
    private static DealerEventType GuessEventType(SniffEntry entry)
    {
        return entry.Kind switch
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
            _ => GuessEventTypeFromText(entry),
        };
    }

    /// <summary>
    /// Keywords are tested in a fixed order and the first match wins. "You win with blackjack"
    /// becomes ResultBlackjack because blackjack is tested before win, and a line with both "lost"
    /// and "win" becomes ResultLoss. With no match at all the guess is RoundStart.
    /// </summary>
    private static DealerEventType GuessEventTypeFromText(SniffEntry entry)
    {
        var words = RecognitionText.NormaliseWords(entry.Text);
        if (RecognitionText.ContainsPhrase(words, "blackjack") || RecognitionText.ContainsPhrase(words, "black jack"))
        {
            return DealerEventType.ResultBlackjack;
        }

        if (RecognitionText.ContainsPhrase(words, "push") || RecognitionText.ContainsPhrase(words, "tie"))
        {
            return DealerEventType.ResultPush;
        }

        if (RecognitionText.ContainsPhrase(words, "lose") || RecognitionText.ContainsPhrase(words, "loss") || RecognitionText.ContainsPhrase(words, "lost"))
        {
            return DealerEventType.ResultLoss;
        }

        if (RecognitionText.ContainsPhrase(words, "win") || RecognitionText.ContainsPhrase(words, "won"))
        {
            return DealerEventType.ResultWin;
        }

        if (RecognitionText.ContainsPhrase(words, "my turn"))
        {
            return DealerEventType.DealerTurn;
        }

        if (RecognitionText.ContainsPhrase(words, "spotlight") || RecognitionText.ContainsPhrase(words, "time to shine"))
        {
            return DealerEventType.PlayerDeal;
        }

        if (RecognitionText.ContainsPhrase(words, "bust"))
        {
            return entry.Kind is DealerMessageKind.TurnAnnouncement or DealerMessageKind.HitAnnouncement
                ? DealerEventType.ResultBust
                : DealerEventType.PlayerBust;
        }

        return DealerEventType.RoundStart;
    }

    /// <summary>
    /// Passes your character name, or an empty name when not loaded, plus both alias lists, so
    /// those names can be replaced with placeholders in the suggestion.
    /// </summary>
    private string SuggestEventTemplate(string source, DealerEventType eventType)
    {
        var player = Plugin.PlayerState.IsLoaded ? Plugin.PlayerState.CharacterName : string.Empty;
        return DealerProfileCatalog.SuggestEventTemplate(source, eventType, player, configuration.Aliases, configuration.DealerAliases);
    }

    /// <summary>
    /// An explicit filter wins over the name the state locked on by itself.
    /// </summary>
    private string CurrentDealerSender()
    {
        return string.IsNullOrWhiteSpace(configuration.DealerNameFilter)
            ? state.DealerName
            : configuration.DealerNameFilter;
    }

    /// <summary>
    /// FindBySender reports no match as a negative index, which becomes null here.
    /// </summary>
    private DealerProfile? ActiveDealerProfile()
    {
        var index = DealerProfileCatalog.FindBySender(configuration.DealerProfiles, CurrentDealerSender());
        return index < 0 ? null : configuration.DealerProfiles[index];
    }

    /// <summary>
    /// Prefers the profile's name, then its sender, and then a fixed label.
    /// </summary>
    private static string ProfileLabel(DealerProfile profile)
    {
        if (!string.IsNullOrWhiteSpace(profile.Name))
        {
            return profile.Name;
        }

        return string.IsNullOrWhiteSpace(profile.SenderName) ? "Unnamed dealer" : profile.SenderName;
    }

    // The hand as the table sees it. A hand typed into manual entry wins over chat.
    private List<HandView> CurrentHands()
    {
        // Any parsed manual card replaces all chat hands with one active view at Index 1.
        // Otherwise it returns a new list, so callers iterate a copy rather than state.Hands
        // itself.
        var manual = DealerChatParser.ReadManualCards(manualPlayerCards);
        if (manual.Count > 0)
        {
            var view = new HandView { Index = 1, IsActive = true };
            view.Replace(manual);
            return new List<HandView> { view };
        }

        return new List<HandView>(state.Hands);
    }

    private List<Card> CurrentHandCards()
    {
        // The same precedence as CurrentHands, but only for the active hand's cards, also returned
        // as a new list.
        var manual = DealerChatParser.ReadManualCards(manualPlayerCards);
        if (manual.Count > 0)
        {
            return manual;
        }

        var active = state.ActiveHandView;
        return active is null ? new List<Card>() : new List<Card>(active.Cards);
    }

    private List<Card> GetDealerCards()
    {
        // Precedence is manual text, then the dealer cards read from chat, then announced points.
        // Points from 2 to 11 become one card of unknown suit, with 11 stored as value 1 for an
        // Ace; for example, 11 becomes an Ace and 7 stays 7.
        var manual = DealerChatParser.ReadManualCards(manualDealerCard);
        if (manual.Count > 0)
        {
            return manual;
        }

        if (state.DealerCards.Count > 0)
        {
            return new List<Card>(state.DealerCards);
        }

        if (state.DealerAnnouncedPoints is { } points and >= 2 and <= 11)
        {
            return new List<Card> { new(points == 11 ? 1 : points, CardSuit.Unknown) };
        }

        return new List<Card>();
    }

    /// <summary>
    /// A manual hand counts as in use whenever the player field parses to at least one card.
    /// </summary>
    private bool UsingManualHand() => DealerChatParser.ReadManualCards(manualPlayerCards).Count > 0;

    private int DealerUpcardValue()
    {
        var manual = DealerChatParser.ReadManualCards(manualDealerCard);
        // Only the first manual dealer card is the upcard; otherwise the state's recorded upcard
        // is used.
        return manual.Count > 0 ? manual[0].Value : state.DealerUpcard;
    }

    /// <summary>
    /// None when there is no advice, which also gives muted colours and no highlighted button.
    /// </summary>
    private PlayerAction CurrentBest() => CurrentAdvice()?.Best ?? PlayerAction.None;

    private BlackjackSolverEngine GetEngine()
    {
        // Rules are rebuilt from the configuration on every call, so a settings change is picked
        // up on the next frame. A new engine also clears the cache, dropping the result made under
        // the old rules.
        var rules = configuration.BuildRules();
        if (engine is null || engine.RulesKey != rules.Key)
        {
            engine = new BlackjackSolverEngine(rules);
            cachedResult = null;
            cacheKey = string.Empty;
        }

        return engine;
    }

    /// <summary>
    /// Solves a hand given as cards, returning the cached result when the key matches. Manual hands
    /// may always double and split, never surrender, and are never treated as split hands. Chat
    /// hands follow the dealer's offers on your turn, but outside your turn double and split are
    /// assumed allowed so a preview can still show them.
    /// </summary>
    private SolverResult Solve(List<Card> hand, int upcard)
    {
        var engine = GetEngine();

        // Whether the hand may split, double and surrender is decided from the dealer's
        // own prompt when we have one, because that prompt is the authority.
        var manual = UsingManualHand();
        var canDouble = manual || !state.IsMyTurn || state.OffersDouble;
        var canSplit = manual || !state.IsMyTurn || state.OffersSplit;
        var canSurrender = !manual && state.OffersSurrender;
        var isSplitHand = !manual && state.Hands.Count > 1;

        // The key joins the rules key, upcard, the four flags and each card's Rank followed by a
        // comma. Suits are not part of it, so hands that differ only in suit reuse the same
        // result.
        var key = $"{engine.RulesKey}#{upcard}#{canDouble}{canSplit}{canSurrender}{isSplitHand}#";
        for (var i = 0; i < hand.Count; i++)
        {
            key += hand[i].Rank + ",";
        }

        if (cachedResult != null && cacheKey == key)
        {
            return cachedResult;
        }

        cachedResult = engine.Solve(hand, upcard, canDouble, canSplit, canSurrender, isSplitHand);
        cacheKey = key;
        return cachedResult;
    }

    /// <summary>
    /// Solves from an announced total when no cards could be read, using the same flag rules as
    /// chat hands. The card count and pair shape are inferred from the dealer's offers, and the
    /// result is cached under a separate "T" key.
    /// </summary>
    private SolverResult SolveFromTotal(int total, bool hasAce, int upcard)
    {
        var engine = GetEngine();
        var canDouble = !state.IsMyTurn || state.OffersDouble;
        var canSplit = !state.IsMyTurn || state.OffersSplit;
        var canSurrender = state.OffersSurrender;
        var isSplitHand = state.Hands.Count > 1;

        // An announced total does not say how many cards it takes, so assume the shape
        // the dealer's offers imply: two initial cards, or a hand that has already drawn.
        var cards = state.OffersDouble || state.OffersSplit ? 2 : 3;
        // Only an offered split with an even total of 20 or less counts as a pair, valued at half
        // the total; for example, 16 becomes a pair of 8s and 12 a pair of 6s.
        var isPair = state.OffersSplit && total % 2 == 0 && total <= 20;
        var pairValue = isPair ? total / 2 : 0;

        // Includes the inferred card count and pair values, since the same total can be solved
        // differently under each.
        var key = $"T{engine.RulesKey}#{upcard}#{total}{hasAce}#{cards}{isPair}{pairValue}#{canDouble}{canSplit}{canSurrender}{isSplitHand}";

        if (cachedResult != null && cacheKey == key)
        {
            return cachedResult;
        }

        cachedResult = engine.Solve(total, hasAce, cards, isPair, pairValue, upcard, canDouble, canSplit, canSurrender, isSplitHand);
        cacheKey = key;
        return cachedResult;
    }

    /// <summary>
    /// Returns null when the upcard is outside 1 to 10. Otherwise it solves from cards when any are
    /// known, then from a positive announced total with its soft flag, and returns null if neither
    /// exists.
    /// </summary>
    private SolverResult? CurrentAdvice()
    {
        var upcard = DealerUpcardValue();
        if (upcard is < 1 or > 10)
        {
            return null;
        }

        // The cards are the advice's basis whenever they can be identified. An announced
        // total is only a fallback, because an unresolved Ace makes soft and hard totals
        // ambiguous.
        var cards = CurrentHandCards();
        if (cards.Count > 0)
        {
            return Solve(cards, upcard);
        }

        // The pattern requires a total above zero; a null or zero total falls through to null.
        if (CurrentAnnouncedTotal() is > 0 and var total)
        {
            return SolveFromTotal(total, CurrentAnnouncedSoft(), upcard);
        }

        return null;
    }

    // An announced total only matters when the hand cannot be read. Manual entry is
    // always cards, so it never counts.
    private int? CurrentAnnouncedTotal() => UsingManualHand() ? null : state.ActiveHandView?.AnnouncedTotal;

    /// <summary>
    /// False when a manual hand is used or there is no active hand.
    /// </summary>
    private bool CurrentAnnouncedSoft() => !UsingManualHand() && (state.ActiveHandView?.AnnouncedSoft ?? false);

    /// <summary>
    /// None and any other value fall back to the muted colour.
    /// </summary>
    private static Vector4 ColourFor(PlayerAction action) => action switch
    {
        PlayerAction.Hit => BjTheme.ActionHit,
        PlayerAction.Stand => BjTheme.ActionStand,
        PlayerAction.Double => BjTheme.ActionDouble,
        PlayerAction.Split => BjTheme.ActionSplit,
        PlayerAction.Surrender => BjTheme.Pass,
        _ => BjTheme.Muted,
    };

    /// <summary>
    /// None and any other value show a dash.
    /// </summary>
    private static string LabelFor(PlayerAction action) => action switch
    {
        PlayerAction.Hit => "Hit",
        PlayerAction.Stand => "Stand",
        PlayerAction.Double => "Double Down",
        PlayerAction.Split => "Split",
        PlayerAction.Surrender => "Surrender",
        _ => "-",
    };

    // One card taken from the chat: a rounded panel with the rank in the top corner,
    // the suit symbol in the opposite corner and faintly in the middle.
    private static void DrawPlayingCard(Card card)
    {
        // Draws directly on the window's draw list at the cursor. The Dummy at the end reserves
        // the same space so the layout moves past the card; without it the next item would
        // overlap.
        var origin = ImGui.GetCursorScreenPos();
        var end = new Vector2(origin.X + CardWidth, origin.Y + CardHeight);
        var draw = ImGui.GetWindowDrawList();

        // Red suits use the light neon colour, and every other suit uses the normal text colour.
        var text = card.IsRedSuit ? BjTheme.NeonLight : BjTheme.Text;

        draw.AddRectFilled(origin, end, ImGui.ColorConvertFloat4ToU32(BjTheme.CardElevated), 6f);
        // The border is the ink colour at 55% opacity; the centre watermark below uses 22%.
        draw.AddRect(origin, end, ImGui.ColorConvertFloat4ToU32(text with { W = 0.55f }), 6f, ImDrawFlags.None, 1.4f);

        var ink = ImGui.ColorConvertFloat4ToU32(text);
        draw.AddText(new Vector2(origin.X + 5f, origin.Y + 4f), ink, card.Label);

        // When SuitGlyph is empty, only the rank in the top-left corner is drawn.
        var glyph = card.SuitGlyph;
        if (!string.IsNullOrEmpty(glyph))
        {
            var glyphSize = ImGui.CalcTextSize(glyph);
            draw.AddText(new Vector2(end.X - glyphSize.X - 5f, end.Y - glyphSize.Y - 4f), ink, glyph);

            // A watermark centre mark only; the rank stays in the leading corner.
            var pip = new Vector2(origin.X + ((CardWidth - glyphSize.X) * 0.5f), origin.Y + ((CardHeight - glyphSize.Y) * 0.5f));
            // Centred within the card: for a glyph 10 by 14 pixels the offset is (40 - 10) / 2 =
            // 15 across and (56 - 14) / 2 = 21 down.
            draw.AddText(pip, ImGui.ColorConvertFloat4ToU32(text with { W = 0.22f }), glyph);
        }

        ImGui.Dummy(new Vector2(CardWidth, CardHeight));
    }

    /// <summary>
    /// A card back with the same footprint as a face-up card, filled with the input colour and
    /// carrying no text.
    /// </summary>
    private static void DrawHiddenCard()
    {
        var origin = ImGui.GetCursorScreenPos();
        var end = new Vector2(origin.X + CardWidth, origin.Y + CardHeight);
        var draw = ImGui.GetWindowDrawList();

        draw.AddRectFilled(origin, end, ImGui.ColorConvertFloat4ToU32(BjTheme.Input), 6f);
        draw.AddRect(origin, end, ImGui.ColorConvertFloat4ToU32(BjTheme.Border), 6f, ImDrawFlags.None, 1.4f);

        ImGui.Dummy(new Vector2(CardWidth, CardHeight));
    }
}
