// Stand-in for ScriptHookVDotNet v3's entities (Entity, Ped, Vehicle, Prop), Model, RelationshipGroup,
// weapons, tasks, bones, blips and cameras. Each handle has one object that holds its state in the
// game stand-in; StandIn.Sim moves it frame by frame.
using System;
using System.Collections.Generic;
using GTA.Math;

namespace GTA
{
    public abstract class Entity : IEquatable<Entity>
    {
        private Vector3 _position;
        internal bool Deleted;
        internal readonly HashSet<int> DamagedBy = new HashSet<int>();
        internal Blip AttachedBlip;

        internal Entity(int handle, Model model, Vector3 position, float heading)
        {
            Handle = handle;
            Model = model;
            _position = position;
            Heading = heading;
        }

        public int Handle { get; }
        public Model Model { get; }

        public Vector3 Position
        {
            get => _position;
            set
            {
                // As in the game, moving a ped that sits in a vehicle takes it out first.
                if (this is Ped ped && ped.VehicleSeatOf != null) StandIn.Sim.Unseat(ped);
                _position = value;
            }
        }

        internal void Place(Vector3 position) => _position = position;

        public float Heading { get; set; }
        /// <summary>
        /// Only the heading is kept, as Z. X and Y always read as zero and are dropped when set,
        /// whereas ScriptHookVDotNet gets and sets the entity's full pitch, roll and yaw.
        /// </summary>
        public Vector3 Rotation { get => new Vector3(0f, 0f, Heading); set => Heading = value.Z; }
        public Vector3 ForwardVector => StandIn.Sim.Forward(Heading);
        public Vector3 RightVector => StandIn.Sim.Right(Heading);
        public Vector3 Velocity { get; internal set; }

        public int Health { get; set; } = 200;
        public int MaxHealth { get; set; } = 200;
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;

        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public bool IsPositionFrozen { get; set; }
        public bool IsCollisionEnabled { get; set; } = true;

        public EntityBoneCollection Bones => new EntityBoneCollection(this);

        public bool Exists() => !Deleted;

        public void Delete() => StandIn.Sim.Delete(this);

        public void MarkAsNoLongerNeeded() => IsPersistent = false;

        public Blip AddBlip()
        {
            AttachedBlip?.Delete();
            AttachedBlip = StandIn.Sim.AddBlip(new Blip(this, Position));
            return AttachedBlip;
        }

        public static Entity FromHandle(int handle) => StandIn.Sim.Find(handle);

        public bool Equals(Entity other) => !(other is null) && other.Handle == Handle;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Handle;
        public static bool operator ==(Entity a, Entity b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !(a == b);
    }

    public sealed class Ped : Entity
    {
        internal Vehicle VehicleSeatOf;
        internal int Seat;
        internal int GroupIndex;
        internal StandIn.PedTask CurrentTask;
        internal string AnimDict;
        internal string AnimName;
        internal DateTime AnimUntil;
        internal DateTime RagdollUntil;
        internal readonly Dictionary<WeaponHash, int> Inventory = new Dictionary<WeaponHash, int>();
        internal WeaponHash CurrentWeapon = WeaponHash.Unarmed;
        internal readonly int[,] Components = new int[12, 3];
        internal readonly int[,] Props = new int[10, 2];

        internal Ped(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading)
        {
            Weapons = new WeaponCollection(this);
            Task = new TaskInvoker(this);
            RelationshipGroup = Game.GenerateHash("CIVMALE");
            for (int i = 0; i < 10; i++) Props[i, 0] = -1;
        }

        public WeaponCollection Weapons { get; }
        public TaskInvoker Task { get; }
        public RelationshipGroup RelationshipGroup { get; set; }
        public bool CanSwitchWeapons { get; set; } = true;
        public int Armor { get; set; }

        /// <summary>Animals are the models named a_c_...; every other ped is human.</summary>
        public bool IsHuman => !StandIn.Sim.ModelName(Model.Hash).StartsWith("a_c_");

        public bool IsInVehicle() => VehicleSeatOf != null;
        public bool IsInVehicle(Vehicle vehicle) => VehicleSeatOf != null && VehicleSeatOf == vehicle;
        public Vehicle CurrentVehicle => VehicleSeatOf;

        public bool IsInGroup => GroupIndex != 0;
        public void LeaveGroup() => GroupIndex = 0;

        /// <summary>
        /// The body is empty in this stub, so nothing changes. In ScriptHookVDotNet this clears the
        /// blood damage shown on the ped.
        /// </summary>
        public void ClearBloodDamage() { }

        public void Resurrect()
        {
            Health = MaxHealth;
            CurrentTask = null;
        }
    }

    public sealed class Vehicle : Entity
    {
        internal readonly Dictionary<int, Ped> Seats = new Dictionary<int, Ped>();
        internal readonly float[] DoorRatios = new float[6];
        internal int LockStatus = 1;
        internal bool LockedForPlayer;
        internal bool Handbrake;

        internal Vehicle(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading)
        {
            Health = MaxHealth = 1000;
        }

        public Ped Driver => Seats.TryGetValue(-1, out Ped driver) ? driver : null;
        public float Speed { get; set; }
        public bool IsDriveable => IsAlive;
        public bool HasSiren => StandIn.Sim.ModelName(Model.Hash).StartsWith("police") || StandIn.Sim.ModelName(Model.Hash) == "sheriff";
        public bool IsSirenActive { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool IsBulletProof { get; set; }
        public bool IsExplosionProof { get; set; }
        public bool IsFireProof { get; set; }
    }

    public sealed class Prop : Entity
    {
        internal Prop(int handle, Model model, Vector3 position, float heading) : base(handle, model, position, heading) { }
    }

    public struct Model : IEquatable<Model>
    {
        public Model(string name) : this(Game.GenerateHash(name)) { StandIn.Sim.NameModel(Hash, name.ToLowerInvariant()); }
        public Model(int hash) { Hash = hash; }

        public int Hash { get; }

        /// <summary>Every named model is valid and in the game's files.</summary>
        public bool IsValid => Hash != 0;
        public bool IsInCdImage => Hash != 0;
        public bool IsLoaded => StandIn.Sim.IsModelLoaded(Hash);

        /// <summary>Models load at once.</summary>
        public bool Request(int timeout) { StandIn.Sim.LoadModel(Hash, true); return IsLoaded; }
        public void MarkAsNoLongerNeeded() => StandIn.Sim.LoadModel(Hash, false);

        public bool Equals(Model other) => other.Hash == Hash;
        public override bool Equals(object obj) => obj is Model m && Equals(m);
        public override int GetHashCode() => Hash;
        public override string ToString() => StandIn.Sim.ModelName(Hash);
    }

    public struct RelationshipGroup : IEquatable<RelationshipGroup>
    {
        public RelationshipGroup(int hash) { Hash = hash; }

        public int Hash { get; }

        public static implicit operator RelationshipGroup(int hash) => new RelationshipGroup(hash);
        public static bool operator ==(RelationshipGroup a, RelationshipGroup b) => a.Hash == b.Hash;
        public static bool operator !=(RelationshipGroup a, RelationshipGroup b) => a.Hash != b.Hash;
        public bool Equals(RelationshipGroup other) => other.Hash == Hash;
        public override bool Equals(object obj) => obj is RelationshipGroup g && Equals(g);
        public override int GetHashCode() => Hash;
    }

    public sealed class Weapon
    {
        internal Weapon(WeaponHash hash) { Hash = hash; }

        public WeaponHash Hash { get; }
    }

    public sealed class WeaponCollection
    {
        private readonly Ped _owner;

        internal WeaponCollection(Ped owner) { _owner = owner; }

        public Weapon Current => new Weapon(_owner.CurrentWeapon);

        public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            _owner.Inventory.TryGetValue(hash, out int ammo);
            _owner.Inventory[hash] = ammo + ammoCount;
            if (equipNow) _owner.CurrentWeapon = hash;
            return new Weapon(hash);
        }

        public bool Select(WeaponHash hash, bool equipNow)
        {
            if (hash != WeaponHash.Unarmed && !_owner.Inventory.ContainsKey(hash)) return false;
            _owner.CurrentWeapon = hash;
            return true;
        }

        public void RemoveAll()
        {
            _owner.Inventory.Clear();
            _owner.CurrentWeapon = WeaponHash.Unarmed;
        }
    }

    /// <summary>Gives the ped tasks that the game stand-in carries out.</summary>
    public sealed class TaskInvoker
    {
        private readonly Ped _ped;

        internal TaskInvoker(Ped ped) { _ped = ped; }

        public void PlayAnimation(string animDict, string animName, float blendInSpeed, int duration, AnimationFlags flags) =>
            StandIn.Sim.PlayAnim(_ped, animDict, animName, duration);

        public void AimAt(Entity target, int duration) =>
            StandIn.Sim.SetTask(_ped, new StandIn.PedTask("aim", StandIn.TaskKind.Aim) { Target = target }.For(duration));

        public void FightAgainst(Ped target) =>
            StandIn.Sim.SetTask(_ped, new StandIn.PedTask("combat", StandIn.TaskKind.Combat) { Target = target, Speed = 4f, StopRange = 8f });

        /// <summary>
        /// The flags are ignored and the ped leaves its seat at once. ScriptHookVDotNet instead
        /// gives the ped a leave-vehicle task that uses these flags.
        /// </summary>
        public void LeaveVehicle(LeaveVehicleFlags flags) => StandIn.Sim.Unseat(_ped);

        /// <summary>
        /// The heading is set at once and duration is ignored. For example, a target 10 units along
        /// +X gives Atan2(-10, 0) = -90 degrees, so the heading becomes 270. In ScriptHookVDotNet
        /// this gives the ped a task to turn toward the entity over time.
        /// </summary>
        public void TurnTo(Entity target, int duration = -1) =>
            _ped.Heading = (target.Position - _ped.Position).ToHeading();

        public void ClearAll() => StandIn.Sim.ClearTasks(_ped, false);

        public void ClearAllImmediately() => StandIn.Sim.ClearTasks(_ped, true);
    }

    public sealed class EntityBone
    {
        internal EntityBone(bool valid, Vector3 position) { IsValid = valid; Position = position; }

        public bool IsValid { get; }
        public Vector3 Position { get; }
    }

    /// <summary>Vehicles have their four door bones; other bones are not valid.</summary>
    public sealed class EntityBoneCollection
    {
        private readonly Entity _owner;

        internal EntityBoneCollection(Entity owner) { _owner = owner; }

        public EntityBone this[string boneName]
        {
            get
            {
                float side, forward;
                switch (boneName)
                {
                    case "door_dside_f": side = -1f; forward = 0.6f; break;
                    case "door_pside_f": side = 1f; forward = 0.6f; break;
                    case "door_dside_r": side = -1f; forward = -0.7f; break;
                    case "door_pside_r": side = 1f; forward = -0.7f; break;
                    default: return new EntityBone(false, _owner.Position);
                }
                if (!(_owner is Vehicle)) return new EntityBone(false, _owner.Position);
                return new EntityBone(true, _owner.Position + _owner.RightVector * side + _owner.ForwardVector * forward);
            }
        }
    }

    public sealed class Blip
    {
        private readonly Vector3 _position;
        internal readonly Entity Entity;
        internal bool Deleted;

        internal Blip(Entity entity, Vector3 position) { Entity = entity; _position = position; }

        public int Handle { get; internal set; }
        public Vector3 Position => Entity != null ? Entity.Position : _position;
        public BlipSprite Sprite { get; set; } = BlipSprite.Standard;
        public BlipColor Color { get; set; } = BlipColor.White;
        public string Name { get; set; } = "";
        public bool IsShortRange { get; set; }
        public float Scale { get; set; } = 1f;
        public bool IsFlashing { get; set; }

        public bool Exists() => !Deleted;

        public void Delete() => StandIn.Sim.RemoveBlip(this);
    }

    public sealed class Camera
    {
        internal Camera(Vector3 position) { Position = position; }

        public Vector3 Position { get; }
        public bool IsActive { get; set; }

        /// <summary>
        /// This only stops the camera from rendering when it is the current one. ScriptHookVDotNet
        /// also destroys the camera in the game.
        /// </summary>
        public void Delete()
        {
            if (World.RenderingCamera == this) World.RenderingCamera = null;
        }
    }
}
