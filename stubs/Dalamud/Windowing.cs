// Stand-in for the framework's window system (Dalamud.Interface.Windowing). There is no renderer:
// WindowSystem.Draw draws each open window as text through the ImGui stand-in.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Windowing
{
    public abstract class Window(string name)
    {
        internal string WindowName { get; } = name;

        public ImGuiWindowFlags Flags { get; set; }

        public WindowSizeConstraints? SizeConstraints { get; set; }

        public bool IsOpen { get; set; }

        public void Toggle() => IsOpen = !IsOpen;

        public virtual void PreDraw()
        {
        }

        public abstract void Draw();

        public virtual void PostDraw()
        {
        }

        public struct WindowSizeConstraints
        {
            public Vector2 MinimumSize { get; set; }

            public Vector2 MaximumSize { get; set; }
        }
    }

    public sealed class WindowSystem(string name)
    {
        private readonly List<Window> windows = [];

        internal string Name { get; } = name;

        public void AddWindow(Window window) => windows.Add(window);

        public void RemoveAllWindows() => windows.Clear();

        /// <summary>Draws every open window: PreDraw, its title (the name before "###"), Draw, PostDraw.</summary>
        public void Draw()
        {
            foreach (var window in windows.ToList())
            {
                if (!window.IsOpen)
                    continue;
                window.PreDraw();
                var hash = window.WindowName.IndexOf("###", StringComparison.Ordinal);
                ImGui.BeginWindow(hash >= 0 ? window.WindowName[..hash] : window.WindowName);
                window.Draw();
                ImGui.EndWindow();
                window.PostDraw();
            }
        }
    }
}
