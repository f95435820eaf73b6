// Stand-in for ScriptHookVDotNet v3's GTA.Native: Function.Call, its arguments and the Hash names the
// mod calls. Calls are served by the game stand-in (StandIn.Natives); a hash it does not know does
// nothing and returns the default value.
using System;
using GTA.Math;

namespace GTA.Native
{
    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments) => StandIn.Natives.Invoke(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = StandIn.Natives.Invoke(hash, arguments);
            return InputArgument.Convert<T>(result);
        }
    }

    public class InputArgument
    {
        internal readonly object Value;

        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(byte value) => new InputArgument((int)value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(uint value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value);
        public static implicit operator InputArgument(Player value) => new InputArgument(value);
        public static implicit operator InputArgument(Blip value) => new InputArgument(value);
        public static implicit operator InputArgument(RelationshipGroup value) => new InputArgument(value.Hash);

        internal static T Convert<T>(object value)
        {
            if (value == null) return default(T);
            if (value is T t) return t;
            Type type = typeof(T);
            if (type == typeof(bool)) return (T)(object)(System.Convert.ToDouble(value) != 0);
            if (type.IsEnum) return (T)Enum.ToObject(type, value);
            return (T)System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class OutputArgument : InputArgument
    {
        internal object Result;

        public OutputArgument() : base(null) { }

        public T GetResult<T>() => Convert<T>(Result);
    }

    /// <summary>
    /// The values here are small numbers. In ScriptHookVDotNet each Hash value is the game's 64-bit
    /// native hash.
    /// </summary>
    public enum Hash : ulong
    {
        ADD_RELATIONSHIP_GROUP = 1,
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 2,
        ADD_TO_CLOCK_TIME = 3,
        BEGIN_TEXT_COMMAND_DISPLAY_HELP = 4,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT = 5,
        CLEAR_PED_PROP = 6,
        CLEAR_PED_SECONDARY_TASK = 7,
        CLEAR_PED_TASKS = 8,
        CLEAR_PED_TASKS_IMMEDIATELY = 9,
        CLEAR_PLAYER_WANTED_LEVEL = 10,
        CLEAR_TIMECYCLE_MODIFIER = 11,
        CREATE_OBJECT_NO_OFFSET = 12,
        DISABLE_CONTROL_ACTION = 13,
        DISPLAY_HUD = 14,
        DISPLAY_RADAR = 15,
        DOES_ENTITY_EXIST = 16,
        DO_SCREEN_FADE_IN = 17,
        DO_SCREEN_FADE_OUT = 18,
        DRAW_RECT = 19,
        ENABLE_CONTROL_ACTION = 158,
        END_TEXT_COMMAND_DISPLAY_HELP = 20,
        END_TEXT_COMMAND_DISPLAY_TEXT = 21,
        GET_AMMO_IN_PED_WEAPON = 22,
        GET_CLOCK_HOURS = 23,
        GET_CLOCK_MINUTES = 24,
        GET_CLOSEST_VEHICLE_NODE = 25,
        GET_GROUND_Z_FOR_3D_COORD = 26,
        GET_INTERIOR_FROM_ENTITY = 27,
        GET_MAX_WANTED_LEVEL = 28,
        GET_MISSION_FLAG = 29,
        GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS = 30,
        GET_NUMBER_OF_PED_TEXTURE_VARIATIONS = 31,
        GET_PED_DRAWABLE_VARIATION = 32,
        GET_PED_GROUP_INDEX = 33,
        GET_PED_PALETTE_VARIATION = 34,
        GET_PED_PROP_INDEX = 35,
        GET_PED_PROP_TEXTURE_INDEX = 36,
        GET_PED_TEXTURE_VARIATION = 37,
        GET_STATE_OF_CLOSEST_DOOR_OF_TYPE = 38,
        GET_VEHICLE_DOOR_ANGLE_RATIO = 39,
        HAS_ANIM_DICT_LOADED = 40,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY = 41,
        HAS_ENTITY_CLEAR_LOS_TO_ENTITY = 42,
        HAS_PED_GOT_WEAPON = 43,
        HIDE_HUD_COMPONENT_THIS_FRAME = 44,
        IS_CONTROL_JUST_PRESSED = 45,
        IS_CONTROL_PRESSED = 46,
        IS_CUTSCENE_ACTIVE = 47,
        IS_DISABLED_CONTROL_JUST_PRESSED = 48,
        IS_DISABLED_CONTROL_PRESSED = 49,
        IS_ENTITY_PLAYING_ANIM = 50,
        IS_PED_ARMED = 51,
        IS_PED_BEING_STUNNED = 52,
        IS_PED_IN_COMBAT = 53,
        IS_PED_RAGDOLL = 54,
        IS_PED_SHOOTING = 55,
        IS_PLAYER_WANTED_LEVEL_GREATER = 56,
        IS_POINT_ON_ROAD = 57,
        IS_SCREEN_FADED_IN = 58,
        IS_SCREEN_FADED_OUT = 59,
        IS_SCREEN_FADING_OUT = 60,
        IS_SPHERE_VISIBLE = 61,
        IS_VEHICLE_DOOR_DAMAGED = 62,
        IS_VEHICLE_SEAT_FREE = 63,
        MODIFY_VEHICLE_TOP_SPEED = 64,
        PLACE_OBJECT_ON_GROUND_PROPERLY = 65,
        PLAY_PED_AMBIENT_SPEECH_NATIVE = 66,
        PLAY_SOUND_FRONTEND = 67,
        REMOVE_WEAPON_FROM_PED = 68,
        RENDER_SCRIPT_CAMS = 69,
        REQUEST_ANIM_DICT = 70,
        SET_BLIP_SPRITE = 71,
        SET_BLOCKING_OF_NON_TEMPORARY_EVENTS = 72,
        SET_DRIVER_ABILITY = 73,
        SET_DRIVER_AGGRESSIVENESS = 74,
        SET_DRIVE_TASK_DRIVING_STYLE = 75,
        SET_ENTITY_ALPHA = 76,
        SET_ENTITY_AS_MISSION_ENTITY = 77,
        SET_ENTITY_INVINCIBLE = 78,
        SET_ENTITY_PROOFS = 79,
        SET_ENTITY_VISIBLE = 80,
        SET_EVERYONE_IGNORE_PLAYER = 81,
        SET_HELI_BLADES_FULL_SPEED = 82,
        SET_MAX_WANTED_LEVEL = 83,
        SET_PED_ACCURACY = 84,
        SET_PED_AS_GROUP_MEMBER = 85,
        SET_PED_CAN_SWITCH_WEAPON = 86,
        SET_PED_COMBAT_ABILITY = 87,
        SET_PED_COMBAT_ATTRIBUTES = 88,
        SET_PED_COMBAT_MOVEMENT = 89,
        SET_PED_COMBAT_RANGE = 90,
        SET_PED_COMPONENT_VARIATION = 91,
        SET_PED_CONFIG_FLAG = 92,
        SET_PED_DENSITY_MULTIPLIER_THIS_FRAME = 93,
        SET_PED_DROPS_INVENTORY_WEAPON = 94,
        SET_PED_FLEE_ATTRIBUTES = 95,
        SET_PED_HEARING_RANGE = 96,
        SET_PED_INTO_VEHICLE = 97,
        SET_PED_KEEP_TASK = 98,
        SET_PED_MOVE_RATE_OVERRIDE = 99,
        SET_PED_NEVER_LEAVES_GROUP = 100,
        SET_PED_PROP_INDEX = 101,
        SET_PED_RELATIONSHIP_GROUP_HASH = 102,
        SET_PED_SEEING_RANGE = 103,
        SET_PED_TO_RAGDOLL = 104,
        SET_PED_USING_ACTION_MODE = 105,
        SET_PLAYER_WANTED_LEVEL = 106,
        SET_PLAYER_WANTED_LEVEL_NOW = 107,
        SET_POLICE_IGNORE_PLAYER = 108,
        SET_RELATIONSHIP_BETWEEN_GROUPS = 109,
        SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME = 110,
        SET_STATE_OF_CLOSEST_DOOR_OF_TYPE = 111,
        SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE = 112,
        SET_TEXT_CENTRE = 113,
        SET_TEXT_COLOUR = 114,
        SET_TEXT_DROP_SHADOW = 115,
        SET_TEXT_FONT = 116,
        SET_TEXT_SCALE = 117,
        SET_TIMECYCLE_MODIFIER = 118,
        SET_TIMECYCLE_MODIFIER_STRENGTH = 119,
        SET_TIME_SCALE = 120,
        SET_VEHICLE_BODY_HEALTH = 121,
        SET_VEHICLE_CAN_BE_VISIBLY_DAMAGED = 122,
        SET_VEHICLE_CHEAT_POWER_INCREASE = 123,
        SET_VEHICLE_DOORS_LOCKED = 124,
        SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER = 125,
        SET_VEHICLE_DOOR_OPEN = 126,
        SET_VEHICLE_DOOR_SHUT = 127,
        SET_VEHICLE_ENGINE_HEALTH = 128,
        SET_VEHICLE_ENGINE_ON = 129,
        SET_VEHICLE_FORWARD_SPEED = 130,
        SET_VEHICLE_HANDBRAKE = 131,
        SET_VEHICLE_ON_GROUND_PROPERLY = 132,
        SET_VEHICLE_SEARCHLIGHT = 133,
        SET_VEHICLE_STRONG = 134,
        SHAKE_GAMEPLAY_CAM = 135,
        TASK_COMBAT_PED = 136,
        TASK_DRIVE_BY = 137,
        TASK_ENTER_VEHICLE = 138,
        TASK_FOLLOW_NAV_MESH_TO_COORD = 139,
        TASK_FOLLOW_TO_OFFSET_OF_ENTITY = 140,
        TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY = 141,
        TASK_GO_TO_ENTITY = 142,
        TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY = 143,
        TASK_HELI_MISSION = 144,
        TASK_LEAVE_VEHICLE = 145,
        TASK_PLAY_ANIM = 146,
        TASK_SEEK_COVER_FROM_PED = 147,
        TASK_SMART_FLEE_PED = 148,
        TASK_STAND_STILL = 149,
        TASK_TURN_PED_TO_FACE_ENTITY = 150,
        TASK_VEHICLE_CHASE = 151,
        TASK_VEHICLE_DRIVE_TO_COORD = 152,
        TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE = 153,
        TASK_VEHICLE_DRIVE_WANDER = 154,
        TASK_VEHICLE_TEMP_ACTION = 155,
        TASK_WANDER_IN_AREA = 156,
        TASK_WANDER_STANDARD = 157,
    }
}
