// Part of the game stand-in: keyboard and pad input. Keys are held or released by the host's
// commands; they drive the controls they are bound to, the key events scripts receive and the key
// state that the user32 stand-in reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GTA;

namespace StandIn
{
    public static class Input
    {
        private static readonly HashSet<Keys> HeldKeys = new HashSet<Keys>();
        private static readonly HashSet<int> HeldControls = new HashSet<int>();
        private static HashSet<int> _pressed = new HashSet<int>();
        private static HashSet<int> _pressedLastFrame = new HashSet<int>();
        private static readonly HashSet<int> Disabled = new HashSet<int>();
        private static readonly List<Tuple<KeyEventArgs, bool>> KeyEvents = new List<Tuple<KeyEventArgs, bool>>();
        private static bool _user32Missing;

        public static InputMethod LastInputMethod { get; private set; } = InputMethod.MouseAndKeyboard;

        [DllImport("user32.dll")]
        private static extern void SetAsyncKeyState(int virtualKeyCode, int down);

        public static bool IsKeyDown(Keys key) => HeldKeys.Contains(key);

        public static void SetKey(Keys key, bool down)
        {
            if (down ? !HeldKeys.Add(key) : !HeldKeys.Remove(key)) return;
            KeyEvents.Add(Tuple.Create(new KeyEventArgs(key), down));
            LastInputMethod = InputMethod.MouseAndKeyboard;
            if (_user32Missing) return;
            try { SetAsyncKeyState((int)key & 0xFF, down ? 1 : 0); }
            catch (DllNotFoundException) { _user32Missing = true; }
            catch (EntryPointNotFoundException) { _user32Missing = true; }
        }

        public static void SetControl(int control, bool down)
        {
            if (down) HeldControls.Add(control); else HeldControls.Remove(control);
            LastInputMethod = InputMethod.GamePad;
        }

        /// <summary>
        /// IS_CONTROL_PRESSED is false for a control disabled this frame; the IS_DISABLED_ variants
        /// (and Game.IsControlPressed) report it either way.
        /// </summary>
        public static bool IsPressed(int control, bool evenIfDisabled) =>
            _pressed.Contains(control) && (evenIfDisabled || !Disabled.Contains(control));

        public static bool IsJustPressed(int control, bool evenIfDisabled) =>
            IsPressed(control, evenIfDisabled) && !_pressedLastFrame.Contains(control);

        public static void Disable(int control) => Disabled.Add(control);

        public static void Enable(int control) => Disabled.Remove(control);

        internal static void BeginFrame()
        {
            Commands.Process();
            _pressed = new HashSet<int>(HeldControls);
            foreach (Keys key in HeldKeys) _pressed.UnionWith(Bound(key));
        }

        internal static void EndFrame()
        {
            _pressedLastFrame = _pressed;
            Disabled.Clear();
        }

        internal static List<Tuple<KeyEventArgs, bool>> TakeKeyEvents()
        {
            var events = KeyEvents.ToList();
            KeyEvents.Clear();
            return events;
        }

        /// <summary>E is Context on foot and the horn in a vehicle; Enter, Back and the arrows drive the menus.</summary>
        private static IEnumerable<int> Bound(Keys key)
        {
            switch (key)
            {
                case Keys.E: return new[] { (int)(Sim.PlayerPed.IsInVehicle() ? GTA.Control.VehicleHorn : GTA.Control.Context) };
                case Keys.Enter: return new[] { (int)GTA.Control.FrontendAccept };
                case Keys.Back:
                case Keys.Escape: return new[] { (int)GTA.Control.FrontendCancel };
                case Keys.Up: return new[] { (int)GTA.Control.FrontendUp };
                case Keys.Down: return new[] { (int)GTA.Control.FrontendDown };
                case Keys.Left: return new[] { (int)GTA.Control.FrontendLeft };
                case Keys.Right: return new[] { (int)GTA.Control.FrontendRight };
                default: return new int[0];
            }
        }
    }
}
