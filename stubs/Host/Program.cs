// Stand-in for the framework that loads plug-ins: loads BlackjackSolver.Plugin as the framework
// does and lets a person drive it with typed lines (see the README). Usage:
//   Host [--data DIR] [FILE]    (lines come from FILE, or from standard input)
using BlackjackSolver;
using Dalamud.Game.Text;
using DalamudStandIn;

// Drives the plug-in from typed lines read from a file or standard input: slash lines run its
// commands, channel words deliver chat, and words such as login, target, open, draw, click and set
// change the faked game or UI state. An error on one line is printed and reading goes on, and quit
// or the end of input disposes the plug-in.
var data = Path.Combine(Environment.CurrentDirectory, "bjdata");
string? file = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--data" && i + 1 < args.Length)
        data = args[++i];
    else
        file = args[i];
}

var channels = new Dictionary<string, XivChatType>(StringComparer.OrdinalIgnoreCase)
{
    ["say"] = XivChatType.Say, ["shout"] = XivChatType.Shout, ["yell"] = XivChatType.Yell,
    ["party"] = XivChatType.Party, ["crossparty"] = XivChatType.CrossParty, ["alliance"] = XivChatType.Alliance,
    ["tell"] = XivChatType.TellIncoming, ["tellout"] = XivChatType.TellOutgoing,
};

var services = new HostServices(data, typeof(Plugin).Assembly.GetName().Name!);
var plugin = PluginLoader.Load(typeof(Plugin), services);
using var input = file == null ? Console.In : new StreamReader(file);
while (input.ReadLine() is { } raw)
{
    var line = raw.Trim();
    if (line.Length == 0 || line.StartsWith('#'))
        continue;
    if (file != null)
        Console.WriteLine("> " + line);
    var space = line.IndexOf(' ');
    var word = space < 0 ? line : line[..space];
    var rest = space < 0 ? string.Empty : line[(space + 1)..].Trim();
    try
    {
        if (word == "quit")
            break;
        if (line.StartsWith('/'))
        {
            if (!services.RunCommand(line))
                Console.WriteLine($"(no command {word})");
        }
        else if (word == "login" && rest.Length > 0)
            services.CharacterName = rest;
        else if (word == "logout")
            services.CharacterName = string.Empty;
        else if (word == "target")
            services.Target = rest.Length > 0 ? new NamedObject(rest) : null;
        else if (word == "open" && rest is "main" or "config")
        {
            if (rest == "main")
                services.PressOpenMainUi();
            else
                services.PressOpenConfigUi();
        }
        else if (word == "draw")
            services.DrawFrame().ForEach(Console.WriteLine);
        else if (word == "click" && rest.Length > 0)
            HostUi.Click(rest);
        else if (word == "set" && rest.Contains(" = "))
        {
            var equals = rest.IndexOf(" = ", StringComparison.Ordinal);
            // \n and \t in a typed value stand for a line break and a tab (for pasted exports).
            HostUi.Set(rest[..equals], rest[(equals + 3)..].Replace("\\n", "\n").Replace("\\t", "\t"));
        }
        else if (word == "ctrl" && rest is "on" or "off")
            HostUi.Ctrl = rest == "on";
        else if (word == "mouse")
            HostUi.Mouse();
        else if (word == "wait" && double.TryParse(rest, out var seconds))
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        else if ((channels.TryGetValue(word, out var kind) || Enum.TryParse(word, out kind)) && rest.Length > 0)
        {
            // "<channel> <Sender>: <text>", or "<channel> <text>" / "<channel> : <text>" without a sender.
            var colon = rest.IndexOf(": ", StringComparison.Ordinal);
            var sender = colon > 0 ? rest[..colon].Trim() : string.Empty;
            services.ReceiveChat(kind, sender, colon >= 0 ? rest[(colon + 2)..] : rest);
        }
        else
            Console.WriteLine("(unknown line; try: login NAME, party SENDER: TEXT, /bjhelp, open main, draw, click LABEL, set LABEL = VALUE, ctrl on, mouse, wait SECONDS, quit)");
    }
    catch (Exception error)
    {
        Console.WriteLine("[error] " + error.Message);
    }
}

plugin.Dispose();
