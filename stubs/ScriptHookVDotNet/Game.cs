// Stand-in for ScriptHookVDotNet v3's Game and Player: input and the player read from the game
// stand-in (StandIn.Input, StandIn.Sim).
using System.Text;
using System.Windows.Forms;

namespace GTA
{
    public static class Game
    {
        public static Player Player => StandIn.Sim.Player;

        /// <summary>Real seconds since the previous frame.</summary>
        public static float LastFrameTime => StandIn.Host.LastFrameTime;

        public static InputMethod LastInputMethod => StandIn.Input.LastInputMethod;

        public static bool IsKeyPressed(Keys key) => StandIn.Input.IsKeyDown(key);

        /// <summary>Reads the control whether or not a script disabled it this frame.</summary>
        public static bool IsControlPressed(Control control) => StandIn.Input.IsPressed((int)control, true);

        public static bool IsControlJustPressed(Control control) => StandIn.Input.IsJustPressed((int)control, true);

        /// <summary>The game's joaat hash of the lower-cased text.</summary>
        public static int GenerateHash(string input)
        {
            uint hash = 0;
            foreach (byte c in Encoding.UTF8.GetBytes(input.ToLowerInvariant()))
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }

    public sealed class Player
    {
        internal Player(Ped character) { Character = character; }

        public Ped Character { get; }

        public int Handle => 0;

        public int WantedLevel
        {
            get => StandIn.Sim.WantedLevel;
            set => StandIn.Sim.SetWantedLevel(value);
        }

        public int Money { get; set; } = 5000;
    }
}
