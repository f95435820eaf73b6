// Stand-in for ScriptHookVDotNet v3's GTA.UI: notifications and subtitles become lines of the host's
// screen output.
namespace GTA.UI
{
    public static class Notification
    {
        private static int _handle;

        public static int Show(string message, bool blinking = false)
        {
            StandIn.Host.Print("[notify] " + message);
            return ++_handle;
        }
    }

    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500) => StandIn.Sim.ShowSubtitle(message, duration);
    }
}
