using System;
using System.Collections.Generic;

namespace BlackjackSolver.Engine;

/// <summary>
/// One dealer phrase under an action, with the dealer who says it.
/// </summary>
[Serializable]
public sealed class DealerPhraseRule
{
    /// <summary>
    /// Like DealerActionPhrase, but it also names the dealer who says the phrase.
    /// </summary>
    public PlayerAction Action { get; set; }
    public string DealerName { get; set; } = string.Empty;
    public string Phrase { get; set; } = string.Empty;
}

/// <summary>
/// One dealer phrase under an action.
/// </summary>
[Serializable]
public sealed class DealerActionPhrase
{
    public PlayerAction Action { get; set; }
    public string Phrase { get; set; } = string.Empty;
}

/// <summary>
/// One line of the dealer's working voice: an event type and the chat line he writes
/// for it.
/// </summary>
[Serializable]
public sealed class DealerEventTemplate
{
    public DealerEventType Event { get; set; }
    public string Template { get; set; } = string.Empty;
}

/// <summary>
/// An event type, the dealer who says it, and the line.
/// </summary>
public sealed class DealerEventRule
{
    /// <summary>
    /// Like DealerEventTemplate, but it also names the dealer who says the line.
    /// </summary>
    public DealerEventType Event { get; set; }
    public string DealerName { get; set; } = string.Empty;
    public string Template { get; set; } = string.Empty;
}

/// <summary>
/// The profile the dealer speaks in: its name, the sender the lines are
/// attributed to, the phrases under each action and the lines for each event.
/// </summary>
[Serializable]
public sealed class DealerProfile
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The name the phrases are attributed to.
    /// </summary>
    public string SenderName { get; set; } = string.Empty;

    /// <summary>
    /// Nothing here stops several phrases from sharing one action. The list starts empty, not null.
    /// </summary>
    public List<DealerActionPhrase> Phrases { get; set; } = new();

    /// <summary>
    /// The dealer's working voice, each line under its own event.
    /// </summary>
    public List<DealerEventTemplate> Events { get; set; } = new();
}
