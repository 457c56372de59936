using BlackjackSolver.Engine;
using BlackjackSolver.Windows;
using Dalamud.Game.Text;
using DalamudStandIn;
using Newtonsoft.Json;

namespace BlackjackSolver.Tests;

/// <summary>One test for each job the plug-in offers, driven through Plugin as the host drives it.</summary>
public class JobTests
{
    [Fact]
    public void Load_ReadsSettingsAndStatsBack_AppliesTheTheme_AndRegistersWindowsAndCommand()
    {
        var folder = Path.Combine(Path.GetTempPath(), "bjtests", Guid.NewGuid().ToString("N"));
        // Settings and statistics are written into the folder before the Harness loads the
        // plug-in, so the load has to read both back; the stats file goes where Harness.StatsFile
        // also points.
        new HostServices(folder, "BlackjackSolver").SavePluginConfig(new Configuration { Theme = BlackjackVisualTheme.ZeroLoot, DryRun = true });
        var book = new StatsBook();
        book.RecordBet("Kira Dawn", "", 1000);
        Directory.CreateDirectory(Path.Combine(folder, "BlackjackSolver"));
        File.WriteAllText(Path.Combine(folder, "BlackjackSolver", "stats.json"), JsonConvert.SerializeObject(book));

        using var h = new Harness(dataFolder: folder);

        Assert.True(h.Config.DryRun);
        // The saved ZeroLoot theme is expected to be applied globally at load, so the static flag
        // for the other theme reads false.
        Assert.False(BjTheme.IsCrimsonNeon);
        Assert.Equal(1000, h.Stats.Players.Values.Single().TotalBet);
        Assert.True(h.Host.RunCommand("/bjhelp"));
        h.Plugin.ToggleConfigUI();
        h.Plugin.ToggleStatsUI();
        var frame = h.Draw();
        Assert.Contains("=== Blackjack Solver settings ===", frame);
        Assert.Contains("=== Blackjack statistics ===", frame);
        Assert.Contains("=== Blackjack Solver ===", frame);
    }

    [Fact]
    public void Command_TogglesEachWindow_AndResetForgetsTheTableButKeepsStatistics()
    {
        using var h = new Harness();
        // The extra spaces and upper case are expected to be ignored, and "Statistics" opens the
        // same window as "stats".
        h.Host.RunCommand("/bjhelp  CONFIG ");
        h.Host.RunCommand("/bjhelp Statistics");
        Assert.Contains("=== Blackjack statistics ===", h.Draw());
        // A second Draw still shows the settings window, so toggled windows stay open across
        // frames until toggled again.
        Assert.Contains("=== Blackjack Solver settings ===", h.Draw());
        // "settings" and "stats" toggle the same two windows closed again, leaving no titled
        // window in the frame.
        h.Host.RunCommand("/bjhelp settings");
        h.Host.RunCommand("/bjhelp stats");
        Assert.DoesNotContain("===", h.Draw());

        h.PlayToPrompt();
        // Reset clears the hands and the locked dealer, but the 50,000 bet already booked from the
        // prompt round stays in the statistics.
        h.Host.RunCommand("/bjhelp reset");

        Assert.Empty(h.State.Hands);
        Assert.Equal(string.Empty, h.State.DealerName);
        Assert.Equal(50000, h.Stats.Players.Values.Single().TotalBet);
    }

    [Fact]
    public void InstallerButtons_ToggleTheMainAndSettingsWindows()
    {
        using var h = new Harness();
        // The main and settings buttons open their windows, and a second press of the main button
        // closes that window again.
        h.Host.PressOpenMainUi();
        h.Host.PressOpenConfigUi();
        var frame = h.Draw();
        Assert.Contains("=== Blackjack Solver ===", frame);
        Assert.Contains("=== Blackjack Solver settings ===", frame);
        h.Host.PressOpenMainUi();
        Assert.DoesNotContain("=== Blackjack Solver ===", h.Draw());
    }

    [Fact]
    public void DealerChat_FillsTheTable_LocksOnThePrompt_ReplaysHeldLines_AndRoutesDice()
    {
        using var h = new Harness();
        // A round start from another sender comes first, yet the lock goes to the dealer whose
        // prompt names the player, and the earlier lines from that dealer are expected to fill the
        // hand.
        h.Chat(XivChatType.Party, "Kira Dawn", "New round! Place your bets.");
        h.PlayToPrompt();
        // Once the table is locked, a bet from another sender and a line from the dealer on
        // another channel (shout) are both ignored, so the bet stays at 50,000.
        h.Chat(XivChatType.Party, "Kira Dawn", "Aeris Vale: 90k");
        h.Chat(XivChatType.Shout, Harness.Dealer, "Aeris Vale: 70k");

        var state = h.State;
        Assert.Equal(Harness.Dealer, state.DealerName);
        Assert.Equal(50000, state.Bet);
        Assert.Equal(TablePhase.PlayerTurns, state.Phase);
        Assert.True(state.IsMyTurn);
        Assert.Equal([10, 6], state.Hands.Single().Cards.Select(card => card.Rank));
        Assert.Equal(9, state.DealerUpcard);

        h.Deal("Aeris Vale chooses to hit.");
        // A zone dice line with no sender, right after the hit, is taken as the drawn card: 10 + 6
        // + 5 gives 21.
        h.Chat(Harness.ZoneDice, string.Empty, "Random! (1-13) 5");
        Assert.Equal(21, state.Hands.Single().Best);
    }

    [Fact]
    public void TurnPrompt_OpensTheMainWindow_AndEchoesInChat()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        Assert.Contains("[chat Debug] Blackjack Solver: it is your turn.", h.Output);
        Assert.Contains("=== Blackjack Solver ===", h.Draw());
    }

    [Fact]
    public void Advice_ShowsTheBestMoveWithEvsPer100_FromCardsOrFromAnAnnouncedTotal()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        var frame = h.Draw();
        // The frame puts the heading and the chosen move on consecutive lines, and each action
        // gets an expected value per 100 staked.
        Assert.Contains("RECOMMENDATION\nHIT", frame);
        Assert.Contains("Stand | -54.3 per 100 bet", frame);
        Assert.Contains("Hit | -50.9 per 100 bet", frame);
        Assert.Contains("busts", frame);

        h.Host.RunCommand("/bjhelp reset");
        // With no cards shown, only the announced 12 against a 4, the advice is worked out from
        // the total alone and a note says so.
        h.Deal("Aeris Vale, your turn! You have 12, dealer shows 4. Would you like to hit or stand?");
        frame = h.Draw();
        Assert.Contains("RECOMMENDATION\nSTAND", frame);
        Assert.Contains("This dealer only announces totals", frame);
    }

    [Fact]
    public void ActionButton_PostsTheMoveOnTheChannel_AndEndsTheTurn()
    {
        using var h = new Harness();
        // The channel is set before the prompt; a Party channel makes the button post through
        // "/party".
        h.Config.SelectedChatType = Helper.ChatType.Party;
        h.PlayToPrompt();
        h.Draw("Stand");
        // The button click sends the move once and ends the player's turn, so the button is drawn
        // disabled afterwards.
        Assert.Contains("[sent] /party Stand", h.Output);
        Assert.False(h.State.IsMyTurn);
        Assert.Contains("[Stand] (disabled)", h.Draw());
    }

    [Fact]
    public void Statistics_BookBetsResultsAndTrades_SavingAtOnceThenThrottledThenOnUnload()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        // The first booked bet is saved to disk at once.
        Assert.Contains("\"TotalBet\": 50000", File.ReadAllText(h.StatsFile));

        // A trade partner line, then a hand-over of 100,000 and a completed trade, count as a
        // 100,000 deposit to the dealer.
        h.Chat(Harness.System, string.Empty, "Lyra Moonfall wishes to trade with you.");
        h.Chat(Harness.System, string.Empty, "You hand over 100,000 gil.");
        h.Chat(Harness.System, string.Empty, "Trade complete.");
        h.FinishLostRound();
        h.Deal("Aeris Vale, your bank: 60,000 gil");

        var me = h.Stats.Players.Values.Single();
        Assert.Equal((1, 1, -50000), (me.Rounds, me.Losses, me.NetGil));
        var bank = h.Stats.Bank;
        // Own balance is deposited minus round net: 100,000 - 50,000 = 50,000. The expected
        // difference fits dealer figure minus own balance: 60,000 - 50,000 = 10,000.
        Assert.Equal((50000L, 100000L, -50000L), (bank.OwnBalance, bank.TotalDeposited, bank.TotalRoundNet));
        Assert.Equal(10000, bank.Difference);
        // Written less than 20 seconds after the first save: pending until unload.
        Assert.Contains("\"Rounds\": 0", File.ReadAllText(h.StatsFile));
        // Reload disposes the plug-in, which writes the pending statistics, and the new load reads
        // them back.
        h.Reload();
        Assert.Equal(1, h.Stats.Players.Values.Single().Rounds);
        Assert.Equal(60000, h.Stats.Bank.DealerBalance);
    }

    [Fact]
    public void StatisticsWindow_ShowsPlayersMeAndBank_AndItsButtonsChangeAndSave()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        h.FinishLostRound();
        h.Deal("Aeris Vale, your bank: 60,000 gil");
        h.Host.RunCommand("/bjhelp stats");

        // A plain Draw shows the players tab; clicking "Me" and "My bank" switches tabs in the
        // same frame.
        Assert.Contains("Aeris Vale (you) | 1 rounds: 0 won, 0 blackjack, 0 push, 1 lost (0 bust)", h.Draw());
        var me = h.Draw("Me");
        Assert.Contains("COUNTED AS YOU  Aeris Vale, Aeris", me);
        Assert.Contains("you 16 vs dealer 19 | Loss | bet 50,000 | -50,000", me);
        var bankTab = h.Draw("My bank");
        // With no trade this time, own balance is -50,000, and the expected difference fits 60,000
        // - (-50,000) = 110,000.
        Assert.Contains("DIFFERENCE  +110,000 gil", bankTab);
        Assert.Contains("RoundResult | -50,000 | round result: Loss", bankTab);

        // The field is set before the button is clicked, so the typed baseline is what gets stored
        // and saved to disk at once.
        h.Draw("##bankbaseline = 200000", "Start the count here");
        Assert.Equal(200000, h.Stats.Bank.OwnBalance);
        Assert.Contains("\"OwnBalance\": 200000", File.ReadAllText(h.StatsFile));
        h.Draw("Take the dealer's figure");
        Assert.Equal(60000, h.Stats.Bank.OwnBalance);

        // Reset takes two clicks: the first only asks, and the players stay until "Confirm reset".
        h.Draw("Reset statistics");
        Assert.NotEmpty(h.Stats.Players);
        h.Draw("Confirm reset");
        Assert.Empty(h.Stats.Players);
        Assert.DoesNotContain("Aeris Vale", File.ReadAllText(h.StatsFile));
    }

    [Fact]
    public void DealerPicking_FiltersTheSender_UsesTheTarget_Clears_AndClaimsANameAsAnAlias()
    {
        using var h = new Harness();
        h.Host.PressOpenMainUi();
        // The trailing space in the typed name is dropped, so the filter equals the dealer's name
        // exactly.
        h.Draw("##dealername = Lyra Moonfall ");
        Assert.Equal(Harness.Dealer, h.Config.DealerNameFilter);
        // A prompt from a sender other than the filter is ignored, so no hand is created.
        h.Chat(XivChatType.Party, "Kira Dawn", "Aeris Vale, your turn! You have 16, dealer shows 9. Would you like to hit or stand?");
        Assert.Empty(h.State.Hands);

        h.Host.Target = new NamedObject("Kira Dawn");
        // "Use target" copies the host's current target into both the filter and the locked
        // dealer, and "Clear" empties both.
        h.Draw("Use target");
        Assert.Equal(("Kira Dawn", "Kira Dawn"), (h.Config.DealerNameFilter, h.State.DealerName));
        h.Draw("Clear");
        Assert.Equal(string.Empty, h.Config.DealerNameFilter);
        Assert.Equal(string.Empty, h.State.DealerName);

        // Prompts addressed to a name that is neither the character nor an alias don't count as
        // the player's turn.
        h.Deal("Ari, your turn! You have 16, dealer shows 9. Would you like to hit or stand?");
        h.Deal("Ari, your turn! You have 16, dealer shows 9. Would you like to hit or stand? Quick!");
        Assert.False(h.State.IsMyTurn);
        // After those prompts, claiming "Ari" stores it as an alias, and the next prompt to Ari
        // counts as the player's turn.
        h.Draw("I am Ari");
        Assert.Contains("Ari", h.Config.Aliases);
        h.Deal("Ari, your turn! You have 17, dealer shows 9. Would you like to hit or stand?");
        Assert.True(h.State.IsMyTurn);
    }

    [Fact]
    public void ManualEntry_GivesAdviceFromTypedCards()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Host.PressOpenMainUi();
        // Selecting the tab and filling both fields happen in the same frame.
        h.Draw("Manual entry", "Your cards##manualp = 8 8", "Dealer##manuald = 6");
        // The advice is drawn above the fields, so it shows from the next frame on.
        var frame = h.Draw();
        Assert.Contains("RECOMMENDATION\nSPLIT", frame);
        Assert.Contains("[8]  [8]", frame);
    }

    [Fact]
    public void ChatReader_ShowsTheLog_ExportsToAFile_AndCopiesTheSameTextToTheClipboard()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.PlayToPrompt();
        // The round log tab records the moment the table locked onto the dealer.
        Assert.Contains("locked onto dealer Lyra Moonfall", h.Draw("Round log"));

        var frame = h.Draw("Chat reader (debug)", "Export to file");
        // The export writes exactly one chatlog-*.txt file into an exports folder under the
        // plug-in's data folder.
        var file = Directory.GetFiles(Path.Combine(h.DataFolder, "BlackjackSolver", "exports"), "chatlog-*.txt").Single();
        var text = File.ReadAllText(file);
        Assert.Contains("Saved:", frame);
        Assert.Contains("TurnPrompt           Lyra Moonfall: Aeris Vale, your turn!", text);
        Assert.Contains("BJREPLAY1\t", text);

        h.Draw("Copy to clipboard");
        // Only the text after the first "-- identity" marker is compared; from there, the
        // clipboard copy and the file are expected to match.
        Assert.Equal(text.Split("-- identity")[1], HostUi.Clipboard.Split("-- identity")[1]);
    }

    [Fact]
    public void ReaderLine_TeachesAPhraseAndAnEventToTheDealersProfile()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Config.DealerNameFilter = Harness.Dealer;
        h.Host.PressOpenMainUi();
        // This wording isn't known by default, so it doesn't make a turn until a phrase is taught.
        h.Deal("Aeris Vale, what now? Risk it or stay?");
        Assert.False(h.State.IsMyTurn);
        h.Draw("Chat reader (debug)");
        // The newest reader entry is the line just received; its index is part of the mapping
        // button's id.
        var last = h.State.Sniffer.Count - 1;

        h.Draw($"Map phrase##sniffer{last}");
        h.Draw("Stable phrase##teach = risk it", "Save mapping");
        Assert.Equal("risk it", h.Config.DealerProfiles.Single().Phrases.Single().Phrase);
        // The taught phrase "risk it" is matched in a new line without regard to case, and "stay"
        // also counts as a stand offer.
        h.Deal("Aeris Vale, what now? Risk it or stay? Decide!");
        Assert.True(h.State.IsMyTurn && h.State.OffersHit && h.State.OffersStand);

        h.Deal("The vault now holds 75,000 gil for Aeris Vale");
        h.Draw($"Map event##sniffer{h.State.Sniffer.Count - 1}");
        // The template's placeholders are filled from the next matching line, so 80,000 becomes
        // the dealer's bank figure.
        h.Draw("Event##eventteach = Bank balance", "Complete template##eventteach = The vault now holds {amount} for {player}");
        h.Draw("Save event mapping");
        Assert.Equal(DealerEventType.BankBalance, h.Config.DealerProfiles.Single().Events.Single().Event);
        h.Deal("The vault now holds 80,000 gil for Aeris Vale");
        Assert.Equal(80000, h.Stats.Bank.DealerBalance);
    }

    [Fact]
    public void QuickSetup_FinishIsDisabledWhileSomethingIsMissing()
    {
        // With no character name, the button is disabled and shows the reason, and clicking it
        // changes nothing.
        using var h = new Harness(character: null);
        h.Plugin.ToggleConfigUI();
        var frame = h.Draw("Finish setup");
        Assert.Contains("[Finish setup] (disabled)  Character name is unavailable.", frame);
        Assert.False(h.Config.QuickSetupCompleted);

        h.Host.CharacterName = Harness.Me;
        // Once the host reports a name and a channel and sender are chosen, Finish writes both
        // into the configuration.
        h.Draw("Table channel##quick = Party", "Exact dealer sender##quick = Lyra Moonfall");
        h.Draw("Finish setup");
        Assert.True(h.Config.QuickSetupCompleted);
        Assert.Equal((Helper.ChatType.Party, Harness.Dealer), (h.Config.SelectedChatType, h.Config.DealerNameFilter));
    }

    [Fact]
    public void AnswersTab_SetsChannelTextsTestModeAndAlwaysClickable()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Plugin.ToggleConfigUI();
        h.Draw("Answers");
        // These four choices all land in one frame; both check boxes are toggled by their labels.
        h.Draw("Answer in = Alliance", "##msgStand = I stay", "Test mode - do not really send", "Buttons always clickable");
        h.Plugin.ToggleConfigUI();
        h.Host.PressOpenMainUi();

        // With buttons always clickable, Double Down and Split are drawn enabled even before any
        // prompt.
        Assert.Contains("[Double Down]  [Split]\n", h.Draw());
        h.PlayToPrompt();
        h.Draw("Stand");
        // Test mode only echoes the answer with the chosen channel and text, and nothing is sent.
        Assert.Contains("[chat Debug] would send: /alliance I stay", h.Output);
        Assert.DoesNotContain(h.Output, line => line.StartsWith("[sent]"));
    }

    [Fact]
    public void ReadingTab_ChannelToggles_UnnamedPrompts_AndAliases()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Plugin.ToggleConfigUI();
        h.Draw("Reading chat");
        // Clicking "Party" turns off reading party chat, so the prompt round that follows creates
        // no hands.
        h.Draw("Party", "Accept prompts with no name at all", "Only from this sender##dealerfilter = Lyra Moonfall");
        h.PlayToPrompt();
        Assert.Empty(h.State.Hands);

        // "Party" is clicked again to turn party chat back on, and the alias is typed and added in
        // the same frame.
        h.Draw("Party", "##newalias = Ari", "Add alias");
        Assert.Equal(["Ari"], h.Config.Aliases);
        // The prompt has no name at all, and it is accepted because that option was turned on.
        h.Deal("Your turn! You have 15, dealer shows 10. Would you like to hit or stand?");
        Assert.True(h.State.IsMyTurn);
    }

    [Fact]
    public void DealerProfilesTab_CreatesRenamesTeachesTestsAndDeletesAProfile()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Config.DealerNameFilter = Harness.Dealer;
        h.Plugin.ToggleConfigUI();
        h.Draw("Dealer profiles");
        h.Draw("New profile");
        // The new profile gets the current dealer filter as its sender, and its first phrase is
        // typed under index 0.
        h.Draw("##profilename = Lyra's table", "##newprofilephrase0 = risk it", "Add phrase##profile0");
        var profile = h.Config.DealerProfiles.Single();
        Assert.Equal(("Lyra's table", Harness.Dealer, "risk it"), (profile.Name, profile.SenderName, profile.Phrases.Single().Phrase));

        // Testing a message runs it through the profile and reports the parsed kind and the
        // offered actions.
        var frame = h.Draw("##profiletestmessage = Aeris Vale, what now? Risk it or stay?", "Test message");
        Assert.Contains("RECOGNISED\nParser result: TurnPrompt. Detected actions: Hit, Stand.", frame);

        // Deleting takes two clicks, like resetting statistics.
        h.Draw("Delete profile");
        Assert.Single(h.Config.DealerProfiles);
        h.Draw("Confirm delete");
        Assert.Empty(h.Config.DealerProfiles);
    }

    [Fact]
    public void RulesTab_DealerStandingOnSoft17_ChangesTheEvs()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Host.PressOpenMainUi();
        // Hard 17 against an ace is the hand whose stand value is compared under both rules.
        h.Draw("Manual entry", "Your cards##manualp = 10 7", "Dealer##manuald = A");
        var hits = h.Draw();
        h.Plugin.ToggleConfigUI();
        h.Draw("Table rules");
        // The check box starts on, so this click sets the dealer to stand on soft 17, and the
        // stand value rises from -66.5 to -63.9.
        h.Draw("Dealer hits a soft 17");
        var stands = h.Draw();

        Assert.False(h.Config.DealerHitsSoftLimit);
        Assert.Contains("Stand | -66.5 per 100 bet", hits);
        Assert.Contains("Stand | -63.9 per 100 bet", stands);
    }

    [Fact]
    public void DisplayTab_SwitchesTheThemeAtOnce_AndPreviewsTheOverlay()
    {
        using var h = new Harness();
        h.Plugin.ToggleConfigUI();
        h.Host.PressOpenMainUi();
        h.Draw("Display");
        // Changing the theme applies it at once, and clicking the check box turns the auto-open
        // option off.
        h.Draw("##theme = Zero Loot", "Open the window when it is my turn");
        Assert.False(BjTheme.IsCrimsonNeon);
        Assert.Equal(BlackjackVisualTheme.ZeroLoot, h.Config.Theme);
        Assert.False(h.Config.AutoOpenOnTurn);

        h.Draw("Try a win");
        // The overlay fades in over its first 0.16 seconds.
        Thread.Sleep(250);
        Assert.Contains("[YOU WIN +150,000 you 20   vs   dealer 18]", h.Draw());
    }

    [Fact]
    public void RoundReplay_RunsPastedTextInIsolation_AndMapsAStepIntoTheDealersProfile()
    {
        using var h = new Harness();
        h.Config.AdvancedSettings = true;
        h.Plugin.ToggleConfigUI();
        h.Draw("Round replay");
        // Seven pasted lines play one full round with a lost 16 against a 19.
        var pasted = string.Join("\n",
            "New round! Place your bets.", "Aeris Vale: 50k",
            "Aeris Vale, your turn! Your hand: ♠10 ♥6, dealer shows ♣9. Would you like to hit or stand?",
            "Aeris Vale stands on 16.", "Dealer stands on 19.", "Aeris Vale: 16 - Loss (lost 50k)", "Round over!");
        h.Draw("##roundreplayinput = " + pasted, "Dealer sender##replay = Lyra Moonfall", "Your player name##replay = Aeris Vale");
        var frame = h.Draw("Run pasted replay");

        Assert.Contains("REPLAY COMPLETED", frame);
        Assert.Contains("7 lines  |  0 errors", frame);
        Assert.Contains("Player result: Loss", frame);
        // Step 6 is the result line, and it moves the replay's phase from DealerTurn to Results.
        Assert.Contains("#6  [ResultEntry]  DealerTurn -> Results", frame);
        // The replay runs apart from the live table and statistics, which both stay empty.
        Assert.Empty(h.State.Hands);
        Assert.Empty(h.Stats.Players);

        // Step 2 is a wording the parser doesn't know, so it can be mapped.
        h.Draw("##roundreplayinput = New round!\nAeris Vale, what now? Risk it or stay?", "Run pasted replay");
        Assert.Contains("#2  [Unknown]", h.Draw("Map phrase##replaystep2"));
        h.Draw("Stable phrase##replaymap = risk it", "Save mapping##replay");
        // Saving the mapping reruns the replay, and the same step now reads as a turn prompt.
        Assert.Contains("#2  [TurnPrompt]", h.Draw());
        Assert.Equal("risk it", h.Config.DealerProfiles.Single().Phrases.Single().Phrase);
    }

    [Fact]
    public void ResultOverlay_ShowsASettledRound_AndAClickDismissesIt()
    {
        using var h = new Harness();
        h.PlayToPrompt();
        h.FinishLostRound();
        // The wait lets the overlay fade in before its text is read.
        Thread.Sleep(250);
        Assert.Contains("[YOU LOSE -50,000 you 16   vs   dealer 19]", h.Draw());
        // A mouse click dismisses the overlay and clears the last outcome.
        HostUi.Mouse();
        Assert.DoesNotContain("YOU LOSE", h.Draw());
        Assert.Equal(RoundOutcome.Unknown, h.State.LastOutcome);
    }

    [Fact]
    public void Settings_AreReadBackOnTheNextLoad()
    {
        using var h = new Harness();
        h.Plugin.ToggleConfigUI();
        // The view is switched to Advanced and test mode turned on, and only "Save and close"
        // persists them for the reload.
        h.Draw("Settings view = Advanced", "Test mode - show answers without sending");
        h.Draw("Save and close");
        h.Reload();
        Assert.True(h.Config.AdvancedSettings);
        Assert.True(h.Config.DryRun);
    }
}
