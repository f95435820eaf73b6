// Part of the game stand-in: the world. It holds the entities, the player, wanted level, clock,
// fades, doors, blips, camera and on-screen text, and moves peds and vehicles along their tasks in
// straight lines each frame. There is no police dispatch or combat AI.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;

namespace StandIn
{
    public enum TaskKind { Stand, GoTo, Aim, Combat, Flee, EnterVehicle, Drive, Chase, Brake }

    /// <summary>What a ped is doing: walking to a point or entity, aiming, fighting, driving...</summary>
    public sealed class PedTask
    {
        public PedTask(string name, TaskKind kind) { Name = name; Kind = kind; }

        public string Name;
        public TaskKind Kind;
        public Vector3 Coord;
        public Entity Target;
        public Vector3? Offset;
        public float Speed = 1.4f;
        public float StopRange = 1f;
        public Vehicle Vehicle;
        public int Seat;
        public DateTime Until = DateTime.MaxValue;

        public PedTask For(int ms)
        {
            if (ms >= 0) Until = DateTime.UtcNow.AddMilliseconds(ms);
            return this;
        }

        public override string ToString() =>
            Target != null ? $"{Name} {Target.Handle}" : Kind == TaskKind.Stand || Kind == TaskKind.Aim || Kind == TaskKind.Brake ? Name : $"{Name} {Report.Format(Coord)}";
    }

    public sealed class Door
    {
        public int Hash;
        public Vector3 Position;
        public bool Locked;
        public float Heading;
    }

    public enum Fade { In, FadingOut, Out, FadingIn }

    public static class Sim
    {
        private static readonly Dictionary<int, string> ModelNames = new Dictionary<int, string>();
        private static readonly HashSet<int> LoadedModels = new HashSet<int>();
        private static readonly List<Entity> Entities = new List<Entity>();
        private static readonly Dictionary<int, Vector3> LastPositions = new Dictionary<int, Vector3>();
        private static readonly Dictionary<string, long> AnimDicts = new Dictionary<string, long>();
        internal static readonly List<Blip> Blips = new List<Blip>();
        internal static readonly List<Door> Doors = new List<Door>();
        private static int _nextHandle = 100;
        private static double _fadeEndMs;
        private static string _help;
        private static double _helpUntilMs;
        private static string _subtitle;
        private static double _subtitleUntilMs;

        public static readonly Vector3 PlayerStart = new Vector3(195.0f, -933.8f, 30.7f);
        public static Ped PlayerPed { get; }
        public static Player Player { get; }

        public static int WantedLevel { get; private set; }
        public static int MaxWantedLevel { get; private set; } = 5;
        public static double ClockMinutes { get; set; } = 12 * 60;
        public static Fade Fade { get; private set; } = Fade.In;
        public static Camera RenderingCamera { get; set; }
        public static float TimeScale = 1f;
        public static string Timecycle;
        public static bool HudShown = true;
        public static bool RadarShown = true;
        public static bool PoliceIgnorePlayer;
        public static bool EveryoneIgnoresPlayer;
        public static string Help => Host.NowMs < _helpUntilMs ? _help : null;

        static Sim()
        {
            PlayerPed = new Ped(NextHandle(), new Model("player_zero"), PlayerStart, 0f)
            {
                RelationshipGroup = Game.GenerateHash("PLAYER"),
                GroupIndex = 1,
                IsPersistent = true,
            };
            // The player's own clothes, so that a jumpsuit and its removal show.
            int[][] clothes = { new[] { 3, 1, 0 }, new[] { 4, 2, 1 }, new[] { 6, 3, 0 }, new[] { 8, 1, 0 }, new[] { 11, 5, 2 } };
            foreach (int[] c in clothes) { PlayerPed.Components[c[0], 0] = c[1]; PlayerPed.Components[c[0], 1] = c[2]; }
            PlayerPed.Props[0, 0] = 4;
            Entities.Add(PlayerPed);
            Player = new Player(PlayerPed);
        }

        public static int NextHandle() => _nextHandle++;

        public static T Add<T>(T entity) where T : Entity
        {
            Entities.Add(entity);
            return entity;
        }

        public static Entity Find(int handle) => Entities.FirstOrDefault(e => e.Handle == handle);

        public static IEnumerable<Entity> All => Entities;

        public static IEnumerable<T> Near<T>(Vector3 position, float radius, Model[] models) where T : Entity =>
            Entities.OfType<T>().Where(e => e.Position.DistanceTo(position) <= radius
                                            && (models == null || models.Length == 0 || models.Contains(e.Model))).ToList();

        public static void Delete(Entity entity)
        {
            if (entity == PlayerPed || entity.Deleted) return;
            if (entity is Ped ped) Unseat(ped);
            if (entity is Vehicle vehicle)
                foreach (Ped occupant in vehicle.Seats.Values.ToList()) Unseat(occupant);
            entity.AttachedBlip?.Delete();
            entity.Deleted = true;
            Entities.Remove(entity);
        }

        public static void Kill(Ped victim, Ped killer)
        {
            victim.Health = 0;
            victim.CurrentTask = null;
            victim.AnimDict = null;
            victim.DamagedBy.Add(killer.Handle);
        }

        // ---------------- models ----------------

        public static void NameModel(int hash, string name) => ModelNames[hash] = name;
        public static string ModelName(int hash) => ModelNames.TryGetValue(hash, out string name) ? name : "0x" + hash.ToString("X8");
        public static bool IsModelLoaded(int hash) => LoadedModels.Contains(hash);
        public static void LoadModel(int hash, bool loaded) { if (loaded) LoadedModels.Add(hash); else LoadedModels.Remove(hash); }

        /// <summary>A dictionary is loaded on the frame after it is requested.</summary>
        public static void RequestAnimDict(string dict) { if (!AnimDicts.ContainsKey(dict)) AnimDicts[dict] = Host.FrameCount; }
        public static bool IsAnimDictLoaded(string dict) => AnimDicts.TryGetValue(dict, out long frame) && Host.FrameCount > frame;

        // ---------------- directions ----------------

        public static Vector3 Forward(float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return new Vector3((float)-Math.Sin(radians), (float)Math.Cos(radians), 0f);
        }

        public static Vector3 Right(float heading)
        {
            double radians = heading * Math.PI / 180.0;
            return new Vector3((float)Math.Cos(radians), (float)Math.Sin(radians), 0f);
        }

        // ---------------- peds, tasks and vehicles ----------------

        public static void SetTask(Ped ped, PedTask task)
        {
            if (ped.IsDead) return;
            ped.CurrentTask = task;
        }

        public static void ClearTasks(Ped ped, bool immediately)
        {
            ped.CurrentTask = null;
            ped.AnimDict = ped.AnimName = null;
            if (immediately) Unseat(ped);
        }

        public static void PlayAnim(Ped ped, string dict, string name, int durationMs)
        {
            ped.AnimDict = dict;
            ped.AnimName = name;
            ped.AnimUntil = durationMs < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(durationMs);
        }

        public static bool IsPlayingAnim(Ped ped, string dict, string name) =>
            ped.AnimDict == dict && ped.AnimName == name && DateTime.UtcNow < ped.AnimUntil;

        /// <summary>Seat -1 is the driver; -2 takes the first free seat. Whoever sat there gets out.</summary>
        public static void Seat(Ped ped, Vehicle vehicle, int seat)
        {
            if (seat == -2) seat = FreeSeat(vehicle, ped);
            Unseat(ped);
            if (vehicle.Seats.TryGetValue(seat, out Ped occupant)) Unseat(occupant);
            vehicle.Seats[seat] = ped;
            ped.VehicleSeatOf = vehicle;
            ped.Seat = seat;
            ped.CurrentTask = null;
            ped.Place(vehicle.Position);
        }

        /// <summary>Takes the ped out of its vehicle, to stand beside its door.</summary>
        public static void Unseat(Ped ped)
        {
            Vehicle vehicle = ped.VehicleSeatOf;
            if (vehicle == null) return;
            vehicle.Seats.Remove(ped.Seat);
            ped.VehicleSeatOf = null;
            ped.Place(DoorPosition(vehicle, ped.Seat) + vehicle.RightVector * (ped.Seat == 0 || ped.Seat == 2 ? 0.8f : -0.8f));
        }

        /// <summary>
        /// Seats are limited to -1 through 2 whatever the vehicle model, unlike the game, where the
        /// number of seats depends on the model and larger vehicles have more than four.
        /// </summary>
        public static bool IsSeatFree(Vehicle vehicle, int seat) => seat >= -1 && seat <= 2 && !vehicle.Seats.ContainsKey(seat);

        /// <summary>The first free passenger seat, else the driver's (a seat the ped holds counts as free); 0 when all are taken.</summary>
        public static int FreeSeat(Vehicle vehicle, Ped ped = null) =>
            new[] { 0, 1, 2, -1 }.FirstOrDefault(s => IsSeatFree(vehicle, s) || (vehicle.Seats.TryGetValue(s, out Ped sitting) && sitting == ped));

        public static Vector3 DoorPosition(Vehicle vehicle, int seat)
        {
            string bone = seat == -1 ? "door_dside_f" : seat == 0 ? "door_pside_f" : seat == 2 ? "door_pside_r" : "door_dside_r";
            return vehicle.Bones[bone].Position;
        }

        /// <summary>Move blend ratios: below 2 walks, below 3 runs, else sprints (metres a second).</summary>
        public static float MoveSpeed(float blendRatio) => blendRatio < 2f ? 1.4f : blendRatio < 3f ? 4f : 6f;

        // ---------------- the frame ----------------

        internal static void Advance(float seconds)
        {
            ClockMinutes = (ClockMinutes + seconds / 2.0) % 1440.0;
            if ((Fade == Fade.FadingOut || Fade == Fade.FadingIn) && Host.NowMs >= _fadeEndMs)
                Fade = Fade == Fade.FadingOut ? Fade.Out : Fade.In;

            DateTime now = DateTime.UtcNow;
            float step = seconds * TimeScale;
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Deleted) continue;
                if (entity is Vehicle vehicle) DriveVehicle(vehicle, step, now);
            }
            foreach (Ped ped in Entities.OfType<Ped>().ToArray())
            {
                if (ped.Deleted) continue;
                if (ped.AnimDict != null && now >= ped.AnimUntil) ped.AnimDict = ped.AnimName = null;
                PedTask task = ped.CurrentTask;
                if (task != null && now >= task.Until) ped.CurrentTask = task = null;
                if (ped.VehicleSeatOf != null) ped.Place(ped.VehicleSeatOf.Position);
                else if (task != null && ped.IsAlive && !ped.IsPositionFrozen && now >= ped.RagdollUntil) WalkPed(ped, task, step);
            }
            foreach (Entity entity in Entities)
            {
                LastPositions.TryGetValue(entity.Handle, out Vector3 last);
                Vector3 moved = entity.Position - last;
                // Velocity here is only the frame's displacement divided by the frame time, not a
                // physics velocity as in the game; a jump of 50 m or more in one frame, such as a
                // teleport, reads as standing still.
                entity.Velocity = seconds > 0f && moved.Length() < 50f ? moved / seconds : Vector3.Zero;
                LastPositions[entity.Handle] = entity.Position;
            }
        }

        private static void WalkPed(Ped ped, PedTask task, float seconds)
        {
            if (task.Target != null && task.Target.Deleted) { ped.CurrentTask = null; return; }
            switch (task.Kind)
            {
                case TaskKind.GoTo:
                case TaskKind.Combat:
                    Vector3 destination = task.Target == null ? task.Coord
                        : task.Offset.HasValue ? task.Target.Position + task.Target.RightVector * task.Offset.Value.X + task.Target.ForwardVector * task.Offset.Value.Y
                        : task.Target.Position;
                    MoveToward(ped, destination, task.Speed * seconds, task.StopRange);
                    break;
                case TaskKind.Flee:
                    Vector3 away = ped.Position - task.Target.Position;
                    if (away.Length() < task.StopRange)
                        MoveToward(ped, ped.Position + (away.Length() < 0.1f ? ped.ForwardVector : away.Normalized) * 10f, task.Speed * seconds, 0f);
                    break;
                case TaskKind.EnterVehicle:
                    Vector3 door = DoorPosition(task.Vehicle, task.Seat);
                    if (MoveToward(ped, door, task.Speed * seconds, 0.5f)) Seat(ped, task.Vehicle, task.Seat);
                    break;
                case TaskKind.Aim:
                    if (task.Target != null) ped.Heading = (task.Target.Position - ped.Position).ToHeading();
                    break;
            }
        }

        /// <summary>Moves in a straight line to just inside the stopping range; true once there.</summary>
        private static bool MoveToward(Entity entity, Vector3 destination, float distance, float stopRange)
        {
            Vector3 toward = destination - entity.Position;
            float left = toward.Length() - Math.Max(0f, stopRange - 0.05f);
            if (left <= 0.01f) return true;
            entity.Heading = toward.ToHeading();
            entity.Place(entity.Position + toward.Normalized * Math.Min(distance, left));
            return left <= distance;
        }

        private static void DriveVehicle(Vehicle vehicle, float seconds, DateTime now)
        {
            Ped driver = vehicle.Driver;
            PedTask task = driver?.CurrentTask;
            if (task != null && now >= task.Until) driver.CurrentTask = task = null;
            bool driving = driver != null && driver.IsAlive && task != null && (task.Kind == TaskKind.Drive || task.Kind == TaskKind.Chase);
            // A vehicle with no live driver on a Drive or Chase task stops dead in this stub,
            // unlike the game, where a vehicle keeps rolling on its momentum after its driver
            // stops driving.
            if (!driving || vehicle.Handbrake || vehicle.IsPositionFrozen || vehicle.IsDead)
            {
                vehicle.Speed = 0f;
                return;
            }
            if (task.Kind == TaskKind.Chase && (task.Target == null || task.Target.Deleted)) { driver.CurrentTask = null; return; }
            Vector3 destination = task.Kind == TaskKind.Chase ? task.Target.Position : task.Coord;
            bool arrived = MoveToward(vehicle, destination, task.Speed * seconds, task.StopRange);
            vehicle.Speed = arrived ? 0f : task.Speed;
        }

        // ---------------- wanted level ----------------

        public static void SetWantedLevel(int level) => WantedLevel = Math.Max(0, Math.Min(MaxWantedLevel, level));

        /// <summary>A lower maximum also lowers the current level.</summary>
        public static void SetMaxWantedLevel(int level)
        {
            MaxWantedLevel = Math.Max(0, Math.Min(5, level));
            SetWantedLevel(WantedLevel);
        }

        // ---------------- screen ----------------

        public static void FadeOut(int ms)
        {
            if (Fade == Fade.Out || Fade == Fade.FadingOut) return;
            Fade = Fade.FadingOut;
            _fadeEndMs = Host.NowMs + ms;
            Host.Print("[fade] out");
        }

        public static void FadeIn(int ms)
        {
            if (Fade == Fade.In || Fade == Fade.FadingIn) return;
            Fade = Fade.FadingIn;
            _fadeEndMs = Host.NowMs + ms;
            Host.Print("[fade] in");
        }

        /// <summary>Prints the help text when it changes or comes back after it went away.</summary>
        public static void ShowHelp(string text, int durationMs)
        {
            double now = Host.NowMs;
            if (text != _help || now >= _helpUntilMs) Host.Print("[help] " + text);
            _help = text;
            _helpUntilMs = now + (durationMs < 0 ? 1e9 : durationMs);
        }

        /// <summary>A subtitle shown again while it is still up (or within a second of it) prints once.</summary>
        public static void ShowSubtitle(string text, int durationMs)
        {
            double now = Host.NowMs;
            if (text != _subtitle || now >= _subtitleUntilMs) Host.Print("[subtitle] " + text);
            _subtitle = text;
            _subtitleUntilMs = now + Math.Max(durationMs, 1000);
        }

        // ---------------- blips and doors ----------------

        public static Blip AddBlip(Blip blip)
        {
            blip.Handle = NextHandle();
            Blips.Add(blip);
            return blip;
        }

        public static void RemoveBlip(Blip blip)
        {
            blip.Deleted = true;
            Blips.Remove(blip);
            if (blip.Entity != null && blip.Entity.AttachedBlip == blip) blip.Entity.AttachedBlip = null;
        }

        /// <summary>The closest door of that model within 3 m of the point; null when there is none.</summary>
        public static Door ClosestDoor(int hash, Vector3 position) =>
            Doors.Where(d => d.Hash == hash && d.Position.DistanceTo(position) <= 3f)
                 .OrderBy(d => d.Position.DistanceTo(position)).FirstOrDefault();

        public static void SetDoor(int hash, Vector3 position, bool locked, float heading)
        {
            Door door = ClosestDoor(hash, position);
            if (door == null) Doors.Add(door = new Door { Hash = hash, Position = position });
            door.Locked = locked;
            door.Heading = heading;
        }
    }
}
