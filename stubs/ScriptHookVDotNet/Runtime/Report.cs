// Part of the game stand-in: the screen, state and peds commands, which print what a player would
// see or could find out in the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA;
using GTA.Math;

namespace StandIn
{
    /// <summary>
    /// Prints what the screen, state and peds commands report through Host.Print, each with its own
    /// prefix. Relationship group hashes are turned back into names. These names come from the
    /// static constructor and from ADD_RELATIONSHIP_GROUP through NameGroup; an unknown hash is
    /// printed as a number. Peds are listed if they are within 500 m of the player, nearest first.
    /// Better Chases+ values are read by reflection, and only when the host has loaded it.
    /// </summary>
    public static class Report
    {
        private static readonly Dictionary<int, string> GroupNames = new Dictionary<int, string>();

        static Report()
        {
            foreach (string name in new[] { "PLAYER", "COP", "CIVMALE", "CIVFEMALE", "SECURITY_GUARD", "ARMY" }) NameGroup(name);
        }

        public static void NameGroup(string name) => GroupNames[Game.GenerateHash(name)] = name;

        public static string Format(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.X, v.Y, v.Z);

        public static void Screen()
        {
            foreach (string line in Host.Drawn) Host.Print("[screen] " + line);
            if (Sim.Help != null) Host.Print("[screen] help: " + Sim.Help);
            Host.Print("[screen] fade: " + (Sim.Fade == Fade.FadingOut ? "fading out" : Sim.Fade == Fade.FadingIn ? "fading in" : Sim.Fade.ToString().ToLowerInvariant()));
            foreach (Blip blip in Sim.Blips)
                Host.Print($"[screen] blip: {blip.Name} ({blip.Sprite}, {blip.Color}) at {Format(blip.Position)}" +
                           (blip.Entity != null ? $" on {blip.Entity.Handle}" : "") + (blip.IsFlashing ? " flashing" : ""));
            Camera camera = Sim.RenderingCamera;
            Host.Print("[screen] camera: " + (camera == null ? "gameplay" : "script camera at " + Format(camera.Position)));
            Host.Print(string.Format(CultureInfo.InvariantCulture, "[screen] hud: {0} radar: {1} time scale: {2:0.00} filter: {3}",
                Sim.HudShown ? "on" : "off", Sim.RadarShown ? "on" : "off", Sim.TimeScale, Sim.Timecycle ?? "none"));
        }

        public static void State()
        {
            Ped p = Sim.PlayerPed;
            Host.Print(string.Format(CultureInfo.InvariantCulture, "[state] position {0} heading {1:0}", Format(p.Position), p.Heading));
            Host.Print($"[state] health {p.Health}/{p.MaxHealth}{(p.IsDead ? " dead" : "")}");
            Host.Print($"[state] wanted {Sim.WantedLevel}/{Sim.MaxWantedLevel}");
            Host.Print($"[state] money ${Sim.Player.Money:N0}");
            Host.Print("[state] weapons " + (p.Inventory.Count == 0 ? "none" :
                string.Join(" ", p.Inventory.Select(w => $"{w.Key}({w.Value})"))) + $" holding {p.CurrentWeapon}");
            Vehicle vehicle = p.CurrentVehicle;
            Host.Print("[state] vehicle " + (vehicle == null ? "none" :
                $"{vehicle.Handle} {vehicle.Model} seat {p.Seat} doors locked {vehicle.LockStatus}{(vehicle.LockedForPlayer ? " for the player" : "")}"));
            Host.Print("[state] clothes " + string.Join(" ", Enumerable.Range(0, 12).Select(i => $"{i}:{p.Components[i, 0]}/{p.Components[i, 1]}")) +
                       " props " + string.Join(" ", Enumerable.Range(0, 10).Where(i => p.Props[i, 0] >= 0).Select(i => $"{i}:{p.Props[i, 0]}/{p.Props[i, 1]}")));
            Host.Print($"[state] clock {(int)(Sim.ClockMinutes / 60):00}:{(int)Sim.ClockMinutes % 60:00}");
            Host.Print($"[state] frozen {YesNo(p.IsPositionFrozen)} invincible {YesNo(p.IsInvincible)} police ignore {YesNo(Sim.PoliceIgnorePlayer)}" +
                       $" ragdoll {YesNo(DateTime.UtcNow < p.RagdollUntil)} anim {(p.AnimDict == null ? "none" : p.AnimDict + "/" + p.AnimName)} task {p.CurrentTask?.ToString() ?? "none"}");
            foreach (Door door in Sim.Doors)
                Host.Print($"[state] door {door.Hash} at {Format(door.Position)} {(door.Locked ? "locked" : "unlocked")}");
            if (Host.BetterChases != null) BetterChasesState();
        }

        public static void Peds()
        {
            Ped player = Sim.PlayerPed;
            foreach (Ped ped in Sim.All.OfType<Ped>().Where(p => p != player && p.Position.DistanceTo(player.Position) <= 500f)
                                                      .OrderBy(p => p.Position.DistanceTo(player.Position)))
            {
                string group = GroupNames.TryGetValue(ped.RelationshipGroup.Hash, out string name) ? name : ped.RelationshipGroup.Hash.ToString();
                string where = ped.CurrentVehicle != null ? $" in {ped.CurrentVehicle.Handle} {ped.CurrentVehicle.Model} seat {ped.Seat}" : "";
                Host.Print(string.Format(CultureInfo.InvariantCulture, "[ped] {0} {1} {2} {3} {4:0.0}m{5}{6}{7} task {8}{9}",
                    ped.Handle, ped.Model, group, Format(ped.Position), ped.Position.DistanceTo(player.Position), where,
                    ped.IsDead ? " dead" : "", ped.GroupIndex != 0 && ped.GroupIndex == player.GroupIndex ? " player's group" : "",
                    ped.CurrentTask?.ToString() ?? "none", ped.AnimDict == null ? "" : " anim " + ped.AnimName));
            }
        }

        private static void BetterChasesState()
        {
            Type helpers = Host.BetterChases.GetType("BetterChasesPlus.Helpers");
            object chase = Commands.BetterChasesMember("BetterChases", "ActiveChase", null);
            var crimes = new List<string>();
            object crimeFlags = chase?.GetType().GetField("Crimes").GetValue(chase);
            if (crimeFlags != null)
                crimes.AddRange(crimeFlags.GetType().GetFields().Where(f => f.FieldType == typeof(bool) && (bool)f.GetValue(crimeFlags)).Select(f => f.Name));
            var warrants = Commands.BetterChasesMember("ArrestWarrants", "Warrants", null) as ICollection;
            Host.Print($"[state] better chases+ wanted {helpers.GetProperty("WantedLevel").GetValue(null)}/{helpers.GetProperty("MaxWantedLevel").GetValue(null)}" +
                       $" deadly force {chase?.GetType().GetField("DeadlyForce").GetValue(chase)} PIT {chase?.GetType().GetField("PITAuthorized").GetValue(chase)}" +
                       $" crimes [{string.Join(" ", crimes)}] warrants {warrants?.Count ?? 0}");
        }

        private static string YesNo(bool value) => value ? "yes" : "no";
    }
}
