/*
 * Manages per-dealer recognition profiles. It finds the profile whose sender matches a chat sender
 * and turns that profile's phrases and event templates into rule lists. It also validates and
 * deduplicates new entries, and suggests event templates by swapping names and numbers in a sample
 * message for placeholders. Lookup (FindBySender, then FindActive) feeds BuildActiveRules and
 * BuildActiveEventRules, so rules come from one profile at a time. The profile lists passed in are
 * changed in place by GetOrCreate, the Try methods and MigrateLegacyRules. The only shared static
 * state is the word set and the regular expressions.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace BlackjackSolver.Engine;

public static class DealerProfileCatalog
{
    /// <summary>
    /// Words that get the more specific single-word warning. They are compared ordinally against
    /// already-normalised lowercase words, so entries must stay lowercase.
    /// </summary>
    private static readonly HashSet<string> CommonSingleWords = new(StringComparer.Ordinal)
    {
        "again",
        "go",
        "ja",
        "karte",
        "machen",
        "mach",
        "more",
        "nein",
        "no",
        "noch",
        "okay",
        "ok",
        "play",
        "take",
        "weiter",
        "yes",
    };
    /// <summary>
    /// Returns the index of the first profile whose SenderName equals the sender after word
    /// normalisation, or -1. IdentityEquals rejects values that normalise to empty, so a profile
    /// with a blank SenderName is never found here.
    /// </summary>
    public static int FindBySender(IReadOnlyList<DealerProfile> profiles, string sender)
    {
        if (string.IsNullOrWhiteSpace(sender)) return -1;
        for (var index = 0; index < profiles.Count; index++)
            if (RecognitionText.IdentityEquals(profiles[index].SenderName, sender)) return index;
        return -1;
    }

    /// <summary>
    /// The preferred sender wins outright. Otherwise the alternative identities are tried in list
    /// order, and the first one matching any profile decides.
    /// </summary>
    public static int FindActive(IReadOnlyList<DealerProfile> profiles, string preferredSender,
        IReadOnlyList<string>? senderIdentities = null)
    {
        var preferred = FindBySender(profiles, preferredSender);
        if (preferred >= 0) return preferred;
        if (senderIdentities is null) return -1;
        foreach (var identity in senderIdentities)
        {
            var match = FindBySender(profiles, identity);
            if (match >= 0) return match;
        }

        return -1;
    }

    public static List<DealerPhraseRule> BuildActiveRules(IReadOnlyList<DealerProfile> profiles, string preferredSender,
        IReadOnlyList<string>? senderIdentities = null)
    {
        var active = FindActive(profiles, preferredSender, senderIdentities);
        // With no active profile the result is an empty list, so nothing is recognised rather than
        // falling back to other profiles' rules.
        return active < 0 ? [] : BuildRules(profiles[active]);
    }

    public static List<DealerEventRule> BuildActiveEventRules(IReadOnlyList<DealerProfile> profiles,
        string preferredSender, IReadOnlyList<string>? senderIdentities = null)
    {
        var active = FindActive(profiles, preferredSender, senderIdentities);
        return active < 0 ? [] : BuildEventRules(profiles[active]);
    }

    public static List<DealerPhraseRule> BuildRules(DealerProfile profile)
    {
        List<DealerPhraseRule> rules = [];
        if (profile.Phrases is null) return rules;
        foreach (var phrase in profile.Phrases)
        {
            // Null entries, entries with no action and blank phrases are skipped rather than
            // rejected, so a partly filled profile still yields its usable rules.
            if (phrase is null || phrase.Action == PlayerAction.None || string.IsNullOrWhiteSpace(phrase.Phrase))
                continue;

            // Rules are stamped with the profile's SenderName, not its display Name.
            rules.Add(new DealerPhraseRule
            {
                DealerName = profile.SenderName,
                Action = phrase.Action,
                Phrase = phrase.Phrase,
            });
        }

        return rules;
    }

    public static List<DealerEventRule> BuildEventRules(DealerProfile profile)
    {
        List<DealerEventRule> rules = [];
        if (profile.Events is null) return rules;
        foreach (var template in profile.Events)
        {
            // Same filtering as BuildRules: null, untyped or blank templates are skipped.
            if (template is null || template.Event == DealerEventType.None ||
                string.IsNullOrWhiteSpace(template.Template))
                continue;

            rules.Add(new DealerEventRule
            {
                DealerName = profile.SenderName,
                Event = template.Event,
                Template = template.Template,
            });
        }

        return rules;
    }

    /// <summary>
    /// Returns the first warning that applies, or an empty string. The checks are ordered, so a
    /// phrase caught by the length check never reaches the later checks.
    /// </summary>
    public static string GetPhraseWarning(string phrase)
    {
        var words = RecognitionText.NormaliseWords(phrase);
        if (words.Length == 0) return string.Empty;
        var wordList = words.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // This compares the character length of the normalised text, not the word count. "go" (2
        // characters) stops here, while "again" (5) falls through to the common-word check.
        if (words.Length <= 3) return "This phrase is very short and may match ordinary chat.";
        if (wordList.Length == 1 && CommonSingleWords.Contains(wordList[0]))
            return $"The single word \"{wordList[0]}\" is very common. Prefer two distinctive words.";
        if (wordList.Length == 1) return "A single word is easier to trigger accidentally. Prefer two distinctive words when possible.";
        // Digits are checked on the raw phrase. NormaliseWords keeps digits too, so either form
        // would show them.
        if (phrase.Any(char.IsDigit))
            return "This phrase contains a changing number. Remove cards, totals and bet amounts.";
        // Eleven or more words trigger this warning; exactly ten pass.
        if (wordList.Length > 10) return "This looks like a complete message. Keep only the stable action wording.";
        return string.Empty;
    }

    /// <summary>
    /// Returns the matching profile or appends a new one. The display Name is made unique, e.g. a
    /// second "Alpha" becomes "Alpha 2", while SenderName keeps the trimmed sender. A blank sender
    /// never matches, so each such call adds another "New dealer", "New dealer 2" and so on.
    /// </summary>
    public static DealerProfile GetOrCreate(List<DealerProfile> profiles, string sender)
    {
        var index = FindBySender(profiles, sender);
        if (index >= 0) return profiles[index];
        var requested = string.IsNullOrWhiteSpace(sender) ? "New dealer" : sender.Trim();
        var profile = new DealerProfile
        {
            Name = UniqueName(profiles, requested),
            SenderName = sender.Trim(),
        };
        profiles.Add(profile);
        return profile;
    }

    /// <summary>
    /// Stores the trimmed original text, not the normalised form. Phrases normalising to under two
    /// characters are rejected. A phrase equal after normalisation to any existing phrase is also
    /// rejected, whatever that phrase's action, so one wording maps to one action.
    /// </summary>
    public static bool TryAddPhrase(DealerProfile profile, PlayerAction action, string phrase, out string error)
    {
        profile.Phrases ??= [];
        var trimmed = phrase.Trim();
        var normalised = RecognitionText.NormaliseWords(trimmed);
        if (normalised.Length < 2)
        {
            error = "Enter a distinctive phrase.";
            return false;
        }

        foreach (var existing in profile.Phrases)
        {
            // Normalised comparison makes "Hit me!" and "hit  me" the same phrase.
            if (!string.Equals(RecognitionText.NormaliseWords(existing.Phrase), normalised, StringComparison.Ordinal))
                continue;

            error = existing.Action == action
                ? "That phrase is already in this action."
                : $"That phrase is already assigned to {existing.Action}.";
            return false;
        }

        profile.Phrases.Add(new DealerActionPhrase { Action = action, Phrase = trimmed });
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Follows the same flow as TryAddPhrase, but validation comes from ValidateEventTemplate.
    /// Duplicates are detected with NormaliseEventTemplate, which lowercases placeholder names and
    /// keeps them as tokens.
    /// </summary>
    public static bool TryAddEventTemplate(DealerProfile profile, DealerEventType eventType, string template,
        out string error)
    {
        profile.Events ??= [];
        var trimmed = template.Trim();
        if (!ValidateEventTemplate(eventType, trimmed, out error)) return false;
        var normalised = NormaliseEventTemplate(trimmed);
        foreach (var existing in profile.Events)
        {
            if (!string.Equals(NormaliseEventTemplate(existing.Template), normalised, StringComparison.Ordinal))
                continue;

            error = existing.Event == eventType
                ? "That event template is already saved."
                : $"That event template is already assigned to {existing.Event}.";
            return false;
        }

        profile.Events.Add(new DealerEventTemplate { Event = eventType, Template = trimmed });
        error = string.Empty;
        return true;
    }

    public static string GetEventTemplateWarning(DealerEventType eventType, string template)
    {
        // Blank input gives no warning rather than an error. For other input, hard validation
        // errors are reported before the softer checks below.
        if (string.IsNullOrWhiteSpace(template)) return string.Empty;
        if (!ValidateEventTemplate(eventType, template, out var error)) return error;
        // Placeholders become a space here so words beside a placeholder are not glued together
        // when counted. "a{player}b" yields two words here, but one word ("ab") with an empty
        // replacement.
        var fixedText = Placeholder.Replace(template, " ");
        // Result events are exempt, so a template such as "{player} wins {amount}" passes with its
        // single fixed word.
        if (RecognitionText.NormaliseWords(fixedText).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 1 &&
            eventType is not DealerEventType.ResultWin and not DealerEventType.ResultLoss and
            not DealerEventType.ResultPush and not DealerEventType.ResultBlackjack and
            not DealerEventType.ResultBust)
            return "Only one fixed word remains. Prefer a more distinctive complete template.";
        if (fixedText.Any(char.IsDigit))
            return "Replace changing numbers with {total}, {dealerTotal}, {handIndex}, {amount} or {bet}.";
        return string.Empty;
    }

    /// <summary>
    /// Builds a candidate template from a sample message. It strips "&lt;se." tags, parses the
    /// text, then replaces player names, money, the hand index and totals in that order. Each step
    /// only replaces values the parser reported or a single unambiguous number, so literal numbers
    /// can remain in the result.
    /// </summary>
    public static string SuggestEventTemplate(string message, DealerEventType eventType, string? playerName = null,
        IReadOnlyList<string>? playerAliases = null, IReadOnlyList<string>? dealerAliases = null)
    {
        var text = message.Trim();
        if (text.Length == 0) return string.Empty;
        // Removes tags made of "<se.", digits and ">" together with their surrounding whitespace,
        // leaving one space. The 50 ms timeout bounds regex time on long input.
        text = Regex.Replace(text, @"\s*<se\.\d+>\s*", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50)).Trim();
        var parsed = DealerChatParser.Parse(text, dealerAliases);
        if (UsesPlayer(eventType))
        {
            // Candidates come from the parsed subject, entry and result names, then the supplied
            // player name and aliases. AddPlayerCandidate may also add a shortened form of each.
            List<string> candidates = [];
            AddPlayerCandidate(candidates, parsed.SubjectName);
            AddPlayerCandidate(candidates, parsed.EntryName);
            foreach (var group in parsed.ResultGroups)
                foreach (var name in group.Names)
                    AddPlayerCandidate(candidates, name);
            AddPlayerCandidate(candidates, playerName);
            if (playerAliases is not null)
                foreach (var alias in playerAliases)
                    AddPlayerCandidate(candidates, alias);
            // Sorted longest first. ReplaceIdentity stops once {player} is present, so the longest
            // candidate found in the text is substituted (every occurrence) and shorter ones are
            // skipped. This keeps "Alpha Beta" from becoming "{player} Beta".
            candidates.Sort((left, right) => right.Length.CompareTo(left.Length));
            foreach (var identity in candidates)
                text = ReplaceIdentity(text, identity, "{player}");
        }

        // Amounts go first so the whole-number replacements below cannot split one. With hand
        // index 1, "1,200" would otherwise become "{handIndex},200".
        text = SuggestMoneyPlaceholders(text, eventType, parsed);
        if (parsed.HandIndex is { } handIndex)
            text = ReplaceNumber(text, handIndex, "{handIndex}");
        var total = parsed.PlayerTotal;
        var dealerTotal = parsed.DealerTotal;
        // When the parser found only one total, it is moved to the side the event concerns:
        // dealerTotal for dealer events, total for player events.
        if (IsDealerEvent(eventType) && dealerTotal is null && total is not null)
        {
            dealerTotal = total;
            total = null;
        }
        else if (IsPlayerEvent(eventType) && total is null && dealerTotal is not null)
        {
            total = dealerTotal;
            dealerTotal = null;
        }

        // With equal totals a replace-all would put {total} on both, so the first occurrence gets
        // {total} and the next gets {dealerTotal}. For example, "You 18, dealer 18" becomes "You
        // {total}, dealer {dealerTotal}".
        if (total is not null && dealerTotal is not null && total == dealerTotal)
        {
            text = ReplaceFirstNumber(text, total.Value, "{total}");
            text = ReplaceFirstNumber(text, dealerTotal.Value, "{dealerTotal}");
        }
        else
        {
            // With distinct values, every occurrence of each value is replaced.
            if (total is not null) text = ReplaceNumber(text, total.Value, "{total}");
            if (dealerTotal is not null) text = ReplaceNumber(text, dealerTotal.Value, "{dealerTotal}");
        }

        // Fallback when no total placeholder was placed: a lone number from 1 to 30 becomes the
        // dealer or player total, depending on the event type.
        if (!text.Contains("{total}", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("{dealerTotal}", StringComparison.OrdinalIgnoreCase))
        {
            if (IsDealerEvent(eventType)) text = ReplaceOnlyPlausibleNumber(text, "{dealerTotal}");
            else if (IsPlayerTotalEvent(eventType)) text = ReplaceOnlyPlausibleNumber(text, "{total}");
        }

        return text;
    }

    /// <summary>
    /// Checks run in order: an event type is chosen, the text is non-blank, placeholders are known
    /// and not repeated, no stray braces remain, required placeholders are present, and fixed text
    /// remains. The first failure sets error and returns false. Names match case-insensitively, so
    /// {Player} counts as {player}.
    /// </summary>
    private static bool ValidateEventTemplate(DealerEventType eventType, string template, out string error)
    {
        if (eventType == DealerEventType.None)
        {
            error = "Choose an event type.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(template))
        {
            error = "Enter a complete dealer message template.";
            return false;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Placeholder.Matches(template))
        {
            var placeholder = match.Groups["name"].Value;
            var normalised = placeholder.ToLowerInvariant();
            if (normalised is not ("player" or "total" or "dealertotal" or "handindex" or "amount" or "bet"))
            {
                error = $"Unknown placeholder {{{placeholder}}}.";
                return false;
            }

            if (!seen.Add(normalised))
            {
                error = $"Placeholder {{{placeholder}}} may only appear once.";
                return false;
            }
        }

        var fixedText = Placeholder.Replace(template, string.Empty);
        // After well-formed placeholders are removed, any remaining brace means a malformed one.
        // Examples are "{player" or "{hand_index}", since the pattern only accepts letters.
        if (fixedText.IndexOf('{') >= 0 || fixedText.IndexOf('}') >= 0)
        {
            error = "A placeholder has an invalid brace or spelling.";
            return false;
        }
        if (RequiresPlayer(eventType) && !seen.Contains("player"))
        {
            error = "This event needs the {player} placeholder so another player's line cannot be claimed.";
            return false;
        }
        if (eventType == DealerEventType.BankBalance && !seen.Contains("amount"))
        {
            error = "A bank balance event needs the {amount} placeholder.";
            return false;
        }

        if (eventType == DealerEventType.BetPlaced && !seen.Contains("amount"))
        {
            error = "A bet event needs the {amount} placeholder.";
            return false;
        }

        // {bet} is only for BankBalance, and {amount} only for the events in SupportsAmount.
        if (seen.Contains("bet") && eventType != DealerEventType.BankBalance)
        {
            error = "The {bet} placeholder is only used by a bank balance event.";
            return false;
        }

        if (seen.Contains("amount") && !SupportsAmount(eventType))
        {
            error = "This event does not use the {amount} placeholder.";
            return false;
        }

        // Placeholders were removed with no space, so "{player}{total}" leaves nothing and fails
        // here.
        if (RecognitionText.NormaliseWords(fixedText).Length < 2)
        {
            error = "Keep at least one distinctive fixed word beside the placeholders.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Event types whose templates must contain {player}.
    /// </summary>
    private static bool RequiresPlayer(DealerEventType eventType)
        => eventType is DealerEventType.PlayerDeal or DealerEventType.PlayerTurn or DealerEventType.PlayerHand
            or DealerEventType.PlayerHit or DealerEventType.PlayerStand or DealerEventType.PlayerBust
            or DealerEventType.PlayerBlackjack or DealerEventType.ResultWin or DealerEventType.ResultLoss
            or DealerEventType.ResultPush or DealerEventType.ResultBlackjack or DealerEventType.ResultBust
            or DealerEventType.PlayerSplit or DealerEventType.PlayerDouble or DealerEventType.PlayerSurrender;

    /// <summary>
    /// The set where suggestions replace player names. It adds bet and bank events, where {player}
    /// is substituted if found but not required.
    /// </summary>
    private static bool UsesPlayer(DealerEventType eventType)
        => RequiresPlayer(eventType) ||
           eventType is DealerEventType.BetPlaced or DealerEventType.BankBalance or DealerEventType.BetCarryOver;

    private static bool SupportsAmount(DealerEventType eventType)
        => eventType is DealerEventType.ResultWin or DealerEventType.ResultLoss or DealerEventType.ResultPush
            or DealerEventType.ResultBlackjack or DealerEventType.ResultBust or DealerEventType.BankBalance
            or DealerEventType.BetPlaced or DealerEventType.PlayerDouble;
    /// <summary>
    /// Same set as RequiresPlayer.
    /// </summary>
    private static bool IsPlayerEvent(DealerEventType eventType) => RequiresPlayer(eventType);

    private static bool IsPlayerTotalEvent(DealerEventType eventType)
        => eventType is DealerEventType.PlayerTurn or DealerEventType.PlayerHand or DealerEventType.PlayerHit
            or DealerEventType.PlayerStand or DealerEventType.PlayerBust or DealerEventType.PlayerBlackjack
            or DealerEventType.PlayerDouble;

    private static bool IsDealerEvent(DealerEventType eventType)
        => eventType is DealerEventType.DealerDeal or DealerEventType.DealerTurn or DealerEventType.DealerHand
            or DealerEventType.DealerStand or DealerEventType.DealerBust or DealerEventType.DealerBlackjack;

    private static void AddPlayerCandidate(List<string> candidates, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var cleaned = TrimOuterDecoration(value);
        AddUniqueCandidate(candidates, cleaned);
        var space = cleaned.IndexOf(' ');
        // Needs a first token of at least two characters and some text after the space.
        if (space <= 1 || space + 1 >= cleaned.Length) return;
        var firstToken = cleaned[..space];
        if (RecognitionText.NormaliseWords(firstToken) == "i m")
            AddUniqueCandidate(candidates, cleaned[(space + 1)..]);
        else AddUniqueCandidate(candidates, firstToken);
    }

    private static void AddUniqueCandidate(List<string> candidates, string value)
    {
        // Values normalising to under two characters are dropped, as are identity-equal
        // duplicates.
        if (RecognitionText.NormaliseWords(value).Length < 2) return;
        foreach (var existing in candidates)
            if (RecognitionText.IdentityEquals(existing, value)) return;
        candidates.Add(value);
    }

    /// <summary>
    /// Strips leading and trailing characters that are not letters or digits, e.g. "«Alpha Beta»"
    /// becomes "Alpha Beta".
    /// </summary>
    private static string TrimOuterDecoration(string value)
    {
        var start = 0;
        var end = value.Length;
        while (start < end && !char.IsLetterOrDigit(value[start])) start++;
        while (end > start && !char.IsLetterOrDigit(value[end - 1])) end--;
        return value[start..end].Trim();
    }

    private static string ReplaceIdentity(string source, string identity, string placeholder)
    {
        // Returns the text unchanged once the placeholder is present, so at most one identity is
        // substituted.
        if (identity.Length == 0 || source.Contains(placeholder, StringComparison.OrdinalIgnoreCase))
            return source;
        // The lookarounds forbid an adjacent letter, mark or digit, so "Al" is not replaced inside
        // "Alpha".
        var expression = @"(?<![\p{L}\p{M}\p{N}])" + Regex.Escape(identity) +
                         @"(?![\p{L}\p{M}\p{N}])";
        return Regex.Replace(source, expression, placeholder, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// Replaces every occurrence not touching other digits, so 18 does not hit "118" or "181".
    /// </summary>
    private static string ReplaceNumber(string source, int value, string placeholder)
    {
        var expression = $@"(?<!\d){value}(?!\d)";
        return Regex.Replace(source, expression, placeholder, RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
    }

    private static string ReplaceFirstNumber(string source, int value, string placeholder)
    {
        // Same boundary rule as ReplaceNumber, but only the first occurrence is replaced.
        var expression = new Regex(@"(?<!\d)" + value + @"(?!\d)", RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));
        return expression.Replace(source, placeholder, count: 1);
    }

    private static string SuggestMoneyPlaceholders(string source, DealerEventType eventType, ParsedMessage parsed)
    {
        // BankBalance gets {amount} and then {bet}. Result, bet and double events get only
        // {amount}. Other events keep their money text.
        switch (eventType)
        {
            case DealerEventType.BankBalance:
                source = ReplaceFirstMoney(source, parsed.Amount, "{amount}");
                return ReplaceFirstMoney(source, parsed.BetAmount, "{bet}");
            case DealerEventType.ResultWin:
            case DealerEventType.ResultLoss:
            case DealerEventType.ResultPush:
            case DealerEventType.ResultBlackjack:
            case DealerEventType.ResultBust:
            case DealerEventType.BetPlaced:
            case DealerEventType.PlayerDouble:
                return ReplaceFirstMoney(source, parsed.Amount, "{amount}");
            default:
                return source;
        }
    }

    /// <summary>
    /// Runs up to three passes, each replacing at most one match. Pass one looks for a number with
    /// a unit equal to the expected amount, or any amount when none is expected. Pass two, only
    /// when an amount is expected, takes any digit run reading as that amount. Pass three takes the
    /// first large unit-less number without a value check.
    /// </summary>
    private static string ReplaceFirstMoney(string source, long? expected, string placeholder)
    {
        if (source.Contains(placeholder, StringComparison.OrdinalIgnoreCase)) return source;
        // The absolute value is compared, so a negative parsed amount still matches its unsigned
        // text.
        long? target = expected.HasValue ? Math.Abs(expected.Value) : null;
        var result = ReplaceMoneyMatch(source, MoneyWithUnit.Matches(source), target, placeholder, hasUnit: true);
        // ReplaceMoneyMatch returns the same instance when nothing matched, so reference equality
        // detects "no replacement".
        if (!ReferenceEquals(result, source)) return result;
        if (target is not null)
        {
            var matches = Regex.Matches(source, @"(?<!\d)(?<digits>\d[\d.,]*)(?!\d)",
                RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            result = ReplaceMoneyMatch(source, matches, target, placeholder, hasUnit: false);
            if (!ReferenceEquals(result, source)) return result;
        }

        return ReplaceMoneyMatch(source, LargeMoneyWithoutUnit.Matches(source), null, placeholder, hasUnit: false);
    }

    /// <summary>
    /// Splices the placeholder over the first match whose digits and unit ReadAmount turns into a
    /// value (equal to expected when given). Matches ReadAmount cannot read are skipped.
    /// </summary>
    private static string ReplaceMoneyMatch(string source, MatchCollection matches, long? expected, string placeholder,
        bool hasUnit)
    {
        foreach (Match match in matches)
        {
            var digits = match.Groups["digits"].Value;
            var unit = hasUnit && match.Groups["unit"].Success ? match.Groups["unit"].Value : string.Empty;
            var value = DealerChatParser.ReadAmount(digits, unit);
            if (value is null || expected.HasValue && value.Value != expected.Value) continue;
            return source[..match.Index] + placeholder + source[(match.Index + match.Length)..];
        }

        return source;
    }

    private static string ReplaceOnlyPlausibleNumber(string source, string placeholder)
    {
        // Only one- or two-digit numbers not touching digits, dots or commas qualify, so parts of
        // "1,200" or "2.5" are excluded.
        var matches = Regex.Matches(source, @"(?<![\d.,])\d{1,2}(?![\d.,])",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
        Match? candidate = null;
        foreach (Match match in matches)
        {
            // Numbers inside a "<se." … ">" span are skipped.
            var tagStart = source.LastIndexOf("<se.", match.Index, StringComparison.OrdinalIgnoreCase);
            if (tagStart >= 0 && source.IndexOf('>', tagStart) >= match.Index) continue;
            if (!int.TryParse(match.Value, out var number) || number is < 1 or > 30) continue;
            // A second plausible number makes the choice ambiguous, so nothing is replaced.
            // "Dealer has 19" gets a placeholder, while "19 vs 17" stays unchanged.
            if (candidate is not null) return source;
            candidate = match;
        }

        if (candidate is null) return source;
        return source[..candidate.Index] + placeholder + source[(candidate.Index + candidate.Length)..];
    }

    /// <summary>
    /// Builds the duplicate-detection key. Fixed text is normalised and placeholders are kept as
    /// lowercase {name} tokens, with single spaces between parts. "{Player} Hits!" and "{player}
    /// hits" both give "{player} hits".
    /// </summary>
    private static string NormaliseEventTemplate(string template)
    {
        var builder = new StringBuilder();
        var last = 0;
        foreach (Match match in Placeholder.Matches(template))
        {
            AppendTemplatePart(builder, template[last..match.Index]);
            if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
            builder.Append('{').Append(match.Groups["name"].Value.ToLowerInvariant()).Append('}');
            last = match.Index + match.Length;
        }

        AppendTemplatePart(builder, template[last..]);
        return builder.ToString().Trim();
    }

    private static void AppendTemplatePart(StringBuilder builder, string value)
    {
        var normalised = RecognitionText.NormaliseWords(value);
        // Parts that normalise to empty are skipped, so no double spaces appear.
        if (normalised.Length == 0) return;
        if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
        builder.Append(normalised);
    }

    /// <summary>
    /// Moves flat legacy rules into profiles. Named dealers go through GetOrCreate, and unnamed
    /// rules share one imported profile, found or created. Invalid rules are skipped, duplicates
    /// are dropped by TryAddPhrase, and the legacy list is cleared. Returns true whenever the list
    /// had entries, even if nothing was added.
    /// </summary>
    public static bool MigrateLegacyRules(List<DealerProfile> profiles, List<DealerPhraseRule> legacy)
    {
        if (legacy.Count == 0) return false;
        foreach (var rule in legacy)
        {
            if (string.IsNullOrWhiteSpace(rule.Phrase) || rule.Action == PlayerAction.None) continue;
            DealerProfile profile;
            if (string.IsNullOrWhiteSpace(rule.DealerName))
            {
                // A created profile is found again on later iterations, since it has a blank
                // sender and the prefix name, so all unnamed rules share it.
                profile = FindGlobalMigrationProfile(profiles) ?? new DealerProfile
                {
                    Name = UniqueName(profiles, "Imported global wording"),
                    SenderName = string.Empty,
                };
                // The Contains check stops an already-listed profile from being added again.
                if (!profiles.Contains(profile)) profiles.Add(profile);
            }
            else profile = GetOrCreate(profiles, rule.DealerName);

            TryAddPhrase(profile, rule.Action, rule.Phrase, out _);
        }

        legacy.Clear();
        return true;
    }

    /// <summary>
    /// Prefix matching also accepts a uniquified name such as "Imported global wording 2".
    /// </summary>
    private static DealerProfile? FindGlobalMigrationProfile(IReadOnlyList<DealerProfile> profiles)
        => profiles.FirstOrDefault(profile => string.IsNullOrWhiteSpace(profile.SenderName) &&
                                               profile.Name.StartsWith("Imported global wording",
                                                   StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appends " 2", " 3", … to the requested name until no profile name is identity-equal. Because
    /// comparison is normalised, "Alpha" clashes with "alpha!".
    /// </summary>
    private static string UniqueName(IReadOnlyList<DealerProfile> profiles, string requested)
    {
        var name = requested;
        var suffix = 2;
        while (HasName(profiles, name)) name = $"{requested} {suffix++}";
        return name;
    }

    private static bool HasName(IReadOnlyList<DealerProfile> profiles, string name)
    {
        foreach (var profile in profiles)
            if (RecognitionText.IdentityEquals(profile.Name, name)) return true;
        return false;
    }
    /// <summary>
    /// Braces around ASCII letters only. Validation, warnings and template normalisation share this
    /// pattern.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(?<name>[A-Za-z]+)\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// A digit run that may contain dots or commas, optional whitespace, then one of the listed
    /// units, case-insensitive and ending at a word boundary.
    /// </summary>
    private static readonly Regex MoneyWithUnit = new(@"(?<!\d)(?<digits>\d[\d.,]*)\s*(?<unit>gil|mio|mil|k|m)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

    /// <summary>
    /// Three or more plain digits, or one to three digits followed by separator-and-three-digit
    /// groups, not touching other digits or separators. "1500" and "1,200" match; "12" does not.
    /// </summary>
    private static readonly Regex LargeMoneyWithoutUnit = new(
        @"(?<![\d.,])(?<digits>(?:\d{3,}|\d{1,3}(?:[.,]\d{3})+))(?![\d.,])",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
}
