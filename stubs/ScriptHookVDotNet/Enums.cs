// Stand-in for ScriptHookVDotNet v3's enums: only the names the mod uses. Controls carry the game's
// control indices, because the mod also passes raw indices to DISABLE_CONTROL_ACTION; weapon and ped
// values are the game's joaat hashes of the weapon and model names.
using System;

namespace GTA
{
    public enum Control
    {
        NextCamera = 0,
        LookLeftRight = 1,
        LookUpDown = 2,
        Sprint = 21,
        Jump = 22,
        Attack = 24,
        Aim = 25,
        Phone = 27,
        MoveLeftRight = 30,
        MoveUpDown = 31,
        SelectWeapon = 37,
        Pickup = 38,
        Cover = 44,
        Reload = 45,
        Context = 51,
        VehicleMoveLeftRight = 59,
        VehicleMoveUpDown = 60,
        VehicleAttack = 69,
        VehicleAttack2 = 70,
        VehicleExit = 75,
        VehicleHorn = 86,
        MeleeAttackAlternate = 142,
        FrontendDown = 187,
        FrontendUp = 188,
        FrontendLeft = 189,
        FrontendRight = 190,
        FrontendAccept = 201,
        FrontendCancel = 202,
        FrontendX = 203,
        FrontendY = 204,
        FrontendLb = 205,
        FrontendRb = 206,
        FrontendLt = 207,
        FrontendRt = 208,
        FrontendLs = 209,
        FrontendRs = 210,
        FrontendSelect = 217,
        MeleeAttack1 = 263,
    }

    public enum InputMethod
    {
        MouseAndKeyboard = 0,
        GamePad = 2,
    }

    /// <summary>
    /// The weapon command in Commands parses its name against this enum, so only these seven names
    /// can be given here; ScriptHookVDotNet's WeaponHash has many more members.
    /// </summary>
    public enum WeaponHash : uint
    {
        Unarmed = 0xA2719263,
        Pistol = 0x1B06D571,
        StunGun = 0x3656C8C1,
        Nightstick = 0x678B81B1,
        MicroSMG = 0x13532244,
        CarbineRifle = 0x83BF0278,
        CombatMG = 0x7FD62962,
    }

    public enum PedHash : uint
    {
        Michael = 0x0D7114C9,
        Franklin = 0x9B22DBAF,
        Trevor = 0x9B810FA2,
        FreemodeMale01 = 0x705E61F2,
        FreemodeFemale01 = 0x9C9EFFD8,
    }

    public enum BlipSprite
    {
        Standard = 1,
        Garage = 50,
        PoliceCar = 56,
        HelicopterAnimated = 422,
    }

    public enum BlipColor
    {
        White = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
    }

    public enum VehicleSeat
    {
        Driver = -1,
        LeftRear = 1,
    }

    [Flags]
    public enum VehicleDrivingFlags : uint
    {
        StopForVehicles = 1,
        StopForPeds = 2,
        SwerveAroundAllVehicles = 4,
        SteerAroundObjects = 32,
        StopAtTrafficLights = 128,
        GoOffRoadWhenAvoiding = 256,
        AllowGoingWrongWay = 512,
        UseShortCutLinks = 262144,
        ChangeLanesAroundObstructions = 524288,
    }

    [Flags]
    public enum AnimationFlags
    {
        None = 0,
        Loop = 1,
        StayInEndFrame = 2,
    }

    [Flags]
    public enum LeaveVehicleFlags
    {
        None = 0,
        WarpOut = 16,
    }

    public enum MarkerType
    {
        UpsideDownCone = 0,
    }

    public enum Relationship
    {
        Respect = 1,
        Hate = 5,
    }
}
