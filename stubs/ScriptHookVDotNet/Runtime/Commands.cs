// Part of the game stand-in: the commands GameHost reads from stdin (one a line, # starts a
// comment). Tests queue the same commands, so both drive the game the same way.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace StandIn
{
    public static class Commands
    {
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly List<Release> Releases = new List<Release>();
        private static double _resumeAtMs;
        private static long _resumeFrame;

        private sealed class Release
        {
            public Keys? Key;
            public int Control;
            public bool Blocks;
            public long Frame;
            public double AtMs;
        }

        public static void Enqueue(string line)
        {
            lock (Pending) Pending.Enqueue(line);
        }

        /// <summary>True once every queued command has run and its waits and presses are over (a hold may go on).</summary>
        public static bool Idle
        {
            get { lock (Pending) return Pending.Count == 0 && !Releases.Any(r => r.Blocks) && Host.NowMs >= _resumeAtMs && Host.FrameCount >= _resumeFrame; }
        }

        /// <summary>Called at the start of every frame: releases what is due, then runs the commands whose turn has come.</summary>
        internal static void Process()
        {
            foreach (Release release in Releases.ToArray())
            {
                if (Host.FrameCount < release.Frame || Host.NowMs < release.AtMs) continue;
                if (release.Key.HasValue) Input.SetKey(release.Key.Value, false); else Input.SetControl(release.Control, false);
                Releases.Remove(release);
                if (release.Blocks) _resumeFrame = Host.FrameCount + 1;
            }
            while (!Releases.Any(r => r.Blocks) && Host.NowMs >= _resumeAtMs && Host.FrameCount >= _resumeFrame)
            {
                string line;
                lock (Pending)
                {
                    if (Pending.Count == 0) return;
                    line = Pending.Dequeue();
                }
                try
                {
                    Execute(line);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
                {
                    Host.Print($"[host] cannot run '{line.Trim()}': {e.Message}");
                }
            }
        }

        private static void Execute(string line)
        {
            int hash = line.IndexOf('#');
            string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            Host.Print("> " + string.Join(" ", words));
            Ped player = Sim.PlayerPed;
            switch (words[0].ToLowerInvariant())
            {
                // Several keys or controls in one command go down together, in the same frame. A press
                // holds the next command back until it is released; a hold does not.
                case "press":
                    foreach (string key in words.Skip(1)) Hold(ParseKey(key), 0);
                    break;
                case "hold":
                    foreach (string key in words.Skip(1).Take(words.Length - 2)) Hold(ParseKey(key), Number(words.Last()));
                    break;
                case "control":
                    foreach (string control in words.Skip(1)) HoldControl(control, 0);
                    break;
                case "holdcontrol":
                    foreach (string control in words.Skip(1).Take(words.Length - 2)) HoldControl(control, Number(words.Last()));
                    break;
                case "wait":
                    _resumeAtMs = Host.NowMs + Number(words[1]);
                    break;
                case "wanted":
                    Sim.SetWantedLevel((int)Number(words[1]));
                    break;
                case "money":
                    Sim.Player.Money = (int)Number(words[1]);
                    break;
                case "teleport":
                    player.Position = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    break;
                case "weapon":
                    var weapon = (WeaponHash)Enum.Parse(typeof(WeaponHash), words[1], true);
                    player.Weapons.Give(weapon, words.Length > 2 ? (int)Number(words[2]) : 100, true, true);
                    break;
                case "spawn":
                    if (!string.Equals(words[1], "cop", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("only cops spawn");
                    Ped cop = SpawnInFront("s_m_y_cop_01", Number(words[2]));
                    cop.RelationshipGroup = Game.GenerateHash("COP");
                    cop.Weapons.Give(WeaponHash.Pistol, 100, true, true);
                    Host.Print($"[host] cop {cop.Handle}");
                    break;
                case "companion":
                    Ped companion = SpawnInFront("a_m_y_business_01", Number(words[1]));
                    companion.GroupIndex = player.GroupIndex;
                    companion.RelationshipGroup = player.RelationshipGroup;
                    Host.Print($"[host] companion {companion.Handle}");
                    break;
                case "kill":
                    if (!(Sim.Find((int)Number(words[1])) is Ped victim)) throw new ArgumentException("no ped " + words[1]);
                    Sim.Kill(victim, player);
                    break;
                case "warrant":
                    if (BetterChasesMember("ArrestWarrants", "Warrants", null) is IList warrants) warrants.Add("Warrant " + (warrants.Count + 1));
                    break;
                case "crime":
                    object chase = BetterChasesMember("BetterChases", "ActiveChase", null);
                    object crimes = chase?.GetType().GetField("Crimes").GetValue(chase);
                    crimes?.GetType().GetField(words[1]).SetValue(crimes, true);
                    break;
                case "screen":
                    Report.Screen();
                    break;
                case "state":
                    Report.State();
                    break;
                case "peds":
                    Report.Peds();
                    break;
                case "quit":
                    Host.QuitRequested = true;
                    break;
                default:
                    Host.Print("[host] unknown command: " + words[0]);
                    break;
            }
        }

        private static void Hold(Keys key, float ms)
        {
            Input.SetKey(key, true);
            Releases.Add(new Release { Key = key, Frame = Host.FrameCount + 1, AtMs = Host.NowMs + ms, Blocks = ms <= 0 });
        }

        private static void HoldControl(string name, float ms)
        {
            int control = (int)(GTA.Control)Enum.Parse(typeof(GTA.Control), name, true);
            Input.SetControl(control, true);
            Releases.Add(new Release { Control = control, Frame = Host.FrameCount + 1, AtMs = Host.NowMs + ms, Blocks = ms <= 0 });
        }

        private static Keys ParseKey(string name) => (Keys)Enum.Parse(typeof(Keys), name, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static Ped SpawnInFront(string model, float distance)
        {
            Ped player = Sim.PlayerPed;
            Vector3 position = player.Position + player.ForwardVector * distance;
            return World.CreatePed(new Model(model), position, (player.Position - position).ToHeading());
        }

        /// <summary>Reads a static field of the Better Chases+ stand-in, which the host only loads when asked to.</summary>
        internal static object BetterChasesMember(string type, string field, object owner)
        {
            if (Host.BetterChases == null)
            {
                Host.Print("[host] Better Chases+ is not loaded (start GameHost with --bcplus)");
                return null;
            }
            return Host.BetterChases.GetType("BetterChasesPlus." + type).GetField(field).GetValue(owner);
        }
    }
}
