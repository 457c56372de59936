// Stand-in for the framework's chat text types (Dalamud.Game.Text, its SeString handling and
// Dalamud.Game.Chat): a chat kind, an entry to print, and a string made of text and player payloads.
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;

namespace Dalamud.Game.Text
{
    /// <summary>The game's numbers for the chat kinds the plug-in names.</summary>
    public enum XivChatType : ushort
    {
        Debug = 1,
        Say = 10,
        Shout = 11,
        TellOutgoing = 12,
        TellIncoming = 13,
        Party = 14,
        Alliance = 15,
        Yell = 30,
        CrossParty = 32,
        SystemError = 58,
    }

    public sealed class XivChatEntry
    {
        public XivChatType Type { get; set; }

        public SeString Message { get; set; } = new();
    }
}

namespace Dalamud.Game.Text.SeStringHandling
{
    public abstract class Payload
    {
        /// <summary>The text this payload shows in the line, if any.</summary>
        internal virtual string Text => string.Empty;
    }

    public sealed class SeString
    {
        public List<Payload> Payloads { get; } = [];

        public string TextValue => string.Concat(Payloads.Select(payload => payload.Text));
    }

    public sealed class SeStringBuilder
    {
        public SeString BuiltString { get; } = new();

        public SeStringBuilder AddText(string text)
        {
            BuiltString.Payloads.Add(new Payloads.TextPayload(text));
            return this;
        }
    }
}

namespace Dalamud.Game.Text.SeStringHandling.Payloads
{
    public sealed class TextPayload(string text) : Payload
    {
        internal override string Text => text;
    }

    /// <summary>A link to a player; the game shows the name as a text payload after it.</summary>
    public sealed class PlayerPayload(string playerName) : Payload
    {
        public string PlayerName { get; } = playerName;

        public string DisplayedName => PlayerName;
    }
}

namespace Dalamud.Game.Chat
{
    public interface IHandleableChatMessage
    {
        XivChatType LogKind { get; }

        SeString Sender { get; }

        SeString Message { get; }
    }
}
