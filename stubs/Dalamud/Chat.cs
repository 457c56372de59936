// Stand-in for the game client's chat box: the client posts the line as if the player had typed
// it. No framework service does that; MainWindow reaches this through its BlackjackSolver.Helper
// import. The host prints each posted line.
using DalamudStandIn;

namespace BlackjackSolver.Helper
{
    public static class Chat
    {
        public static void SendMessage(string message) => HostOutput.Write("[sent] " + message);
    }
}
