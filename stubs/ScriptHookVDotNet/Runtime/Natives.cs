// Part of the game stand-in: the game's natives that the mod calls, served from the world in Sim.
// DRAW_RECT goes to the screen's draw list; natives that only draw text or play sound, and hashes not
// handled here, do nothing and return nothing.
using System;
using System.Globalization;
using System.Text;
using GTA;
using GTA.Math;
using GTA.Native;

namespace StandIn
{
    public static class Natives
    {
        private static readonly StringBuilder TextCommand = new StringBuilder();
        private static bool _textIsHelp;

        public static object Invoke(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                // ---- controls ----
                case Hash.DISABLE_CONTROL_ACTION: Input.Disable(I(a, 1)); return null;
                case Hash.ENABLE_CONTROL_ACTION: Input.Enable(I(a, 1)); return null;
                case Hash.IS_CONTROL_PRESSED: return Input.IsPressed(I(a, 1), false);
                case Hash.IS_DISABLED_CONTROL_PRESSED: return Input.IsPressed(I(a, 1), true);
                case Hash.IS_CONTROL_JUST_PRESSED: return Input.IsJustPressed(I(a, 1), false);
                case Hash.IS_DISABLED_CONTROL_JUST_PRESSED: return Input.IsJustPressed(I(a, 1), true);

                // ---- screen, camera, clock ----
                case Hash.DO_SCREEN_FADE_OUT: Sim.FadeOut(I(a, 0)); return null;
                case Hash.DO_SCREEN_FADE_IN: Sim.FadeIn(I(a, 0)); return null;
                case Hash.IS_SCREEN_FADED_OUT: return Sim.Fade == Fade.Out;
                case Hash.IS_SCREEN_FADED_IN: return Sim.Fade == Fade.In;
                case Hash.IS_SCREEN_FADING_OUT: return Sim.Fade == Fade.FadingOut;
                case Hash.DISPLAY_HUD: Sim.HudShown = B(a, 0); return null;
                case Hash.DISPLAY_RADAR: Sim.RadarShown = B(a, 0); return null;
                case Hash.SET_TIME_SCALE: Sim.TimeScale = F(a, 0); return null;
                case Hash.SET_TIMECYCLE_MODIFIER: Sim.Timecycle = S(a, 0); return null;
                case Hash.CLEAR_TIMECYCLE_MODIFIER: Sim.Timecycle = null; return null;
                case Hash.RENDER_SCRIPT_CAMS: if (!B(a, 0)) Sim.RenderingCamera = null; return null;
                case Hash.GET_CLOCK_HOURS: return (int)(Sim.ClockMinutes / 60) % 24;
                case Hash.GET_CLOCK_MINUTES: return (int)Sim.ClockMinutes % 60;
                case Hash.ADD_TO_CLOCK_TIME: Sim.ClockMinutes = (Sim.ClockMinutes + I(a, 0) * 60 + I(a, 1) + I(a, 2) / 60.0) % 1440.0; return null;
                // Always false in this stub, whereas the game reports whether a mission is
                // running.
                case Hash.GET_MISSION_FLAG: return false;
                // Always false here; the game reports a cutscene that is playing.
                case Hash.IS_CUTSCENE_ACTIVE: return false;
                // Always false in this stub, whereas the game reports whether the sphere is on
                // screen.
                case Hash.IS_SPHERE_VISIBLE: return false;

                // ---- text: help is shown, drawn text is drawing only ----
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP: TextCommand.Clear(); _textIsHelp = true; return null;
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT: TextCommand.Clear(); _textIsHelp = false; return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME: TextCommand.Append(S(a, 0)); return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_HELP: if (_textIsHelp) Sim.ShowHelp(TextCommand.ToString(), I(a, 3)); return null;

                // ---- player and wanted level ----
                case Hash.SET_PLAYER_WANTED_LEVEL: Sim.SetWantedLevel(I(a, 1)); return null;
                case Hash.CLEAR_PLAYER_WANTED_LEVEL: Sim.SetWantedLevel(0); return null;
                case Hash.SET_MAX_WANTED_LEVEL: Sim.SetMaxWantedLevel(I(a, 0)); return null;
                case Hash.GET_MAX_WANTED_LEVEL: return Sim.MaxWantedLevel;
                case Hash.IS_PLAYER_WANTED_LEVEL_GREATER: return Sim.WantedLevel > I(a, 1);
                case Hash.SET_POLICE_IGNORE_PLAYER: Sim.PoliceIgnorePlayer = B(a, 1); return null;
                case Hash.SET_EVERYONE_IGNORE_PLAYER: Sim.EveryoneIgnoresPlayer = B(a, 1); return null;

                // ---- entities ----
                case Hash.DOES_ENTITY_EXIST: return E(a, 0)?.Exists() == true;
                case Hash.SET_ENTITY_AS_MISSION_ENTITY: if (E(a, 0) != null) E(a, 0).IsPersistent = true; return null;
                case Hash.SET_ENTITY_INVINCIBLE: if (E(a, 0) != null) E(a, 0).IsInvincible = B(a, 1); return null;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return E(a, 0) != null && E(a, 1) != null && E(a, 0).DamagedBy.Contains(E(a, 1).Handle);
                // Always true here, whereas the game tests the line of sight between the two
                // entities.
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY: return true;
                case Hash.IS_ENTITY_PLAYING_ANIM: return P(a, 0) != null && Sim.IsPlayingAnim(P(a, 0), S(a, 1), S(a, 2));
                case Hash.CREATE_OBJECT_NO_OFFSET:
                    return World.CreatePropNoOffset(new Model(I(a, 0)), new Vector3(F(a, 1), F(a, 2), F(a, 3)), B(a, 6))?.Handle ?? 0;
                // Always 0 here, as for an entity outside any interior, wherever the entity is.
                case Hash.GET_INTERIOR_FROM_ENTITY: return 0;

                // ---- roads and ground ----
                case Hash.GET_CLOSEST_VEHICLE_NODE: Out(a, 3, new Vector3(F(a, 0), F(a, 1), F(a, 2))); return true;
                // Every point counts as on a road in this stub, unlike the game.
                case Hash.IS_POINT_ON_ROAD: return true;
                case Hash.GET_GROUND_Z_FOR_3D_COORD: return false; // no collision is loaded in the stand-in

                // ---- doors ----
                case Hash.GET_STATE_OF_CLOSEST_DOOR_OF_TYPE:
                    Door door = Sim.ClosestDoor(I(a, 0), new Vector3(F(a, 1), F(a, 2), F(a, 3)));
                    Out(a, 4, door != null && door.Locked);
                    Out(a, 5, door?.Heading ?? 0f);
                    return null;
                case Hash.SET_STATE_OF_CLOSEST_DOOR_OF_TYPE:
                    Sim.SetDoor(I(a, 0), new Vector3(F(a, 1), F(a, 2), F(a, 3)), B(a, 4), F(a, 5));
                    return null;

                // ---- relationship groups and the player's group ----
                case Hash.ADD_RELATIONSHIP_GROUP: Out(a, 1, Game.GenerateHash(S(a, 0))); Report.NameGroup(S(a, 0)); return null;
                case Hash.SET_PED_RELATIONSHIP_GROUP_HASH: if (P(a, 0) != null) P(a, 0).RelationshipGroup = I(a, 1); return null;
                case Hash.GET_PED_GROUP_INDEX: return P(a, 0)?.GroupIndex ?? 0;
                case Hash.SET_PED_AS_GROUP_MEMBER: if (P(a, 0) != null) P(a, 0).GroupIndex = I(a, 1); return null;

                // ---- weapons ----
                case Hash.HAS_PED_GOT_WEAPON: return P(a, 0) != null && P(a, 0).Inventory.ContainsKey((WeaponHash)U(a, 1));
                case Hash.GET_AMMO_IN_PED_WEAPON: return P(a, 0) != null && P(a, 0).Inventory.TryGetValue((WeaponHash)U(a, 1), out int ammo) ? ammo : 0;
                // Both natives only take the weapon out of the inventory. No pickup is dropped,
                // unlike SET_PED_DROPS_INVENTORY_WEAPON in the game.
                case Hash.REMOVE_WEAPON_FROM_PED:
                case Hash.SET_PED_DROPS_INVENTORY_WEAPON:
                    Ped owner = P(a, 0);
                    if (owner == null) return null;
                    owner.Inventory.Remove((WeaponHash)U(a, 1));
                    if (owner.CurrentWeapon == (WeaponHash)U(a, 1)) owner.CurrentWeapon = WeaponHash.Unarmed;
                    return null;
                case Hash.IS_PED_ARMED: return P(a, 0) != null && P(a, 0).CurrentWeapon != WeaponHash.Unarmed;
                // Always false in this stub, whereas the game reports a ped that is firing.
                case Hash.IS_PED_SHOOTING: return false;
                case Hash.SET_PED_CAN_SWITCH_WEAPON: if (P(a, 0) != null) P(a, 0).CanSwitchWeapons = B(a, 1); return null;

                // ---- clothes: every model has 400 drawables of 8 textures in each slot ----
                case Hash.GET_PED_DRAWABLE_VARIATION: return P(a, 0)?.Components[I(a, 1), 0] ?? 0;
                case Hash.GET_PED_TEXTURE_VARIATION: return P(a, 0)?.Components[I(a, 1), 1] ?? 0;
                case Hash.GET_PED_PALETTE_VARIATION: return P(a, 0)?.Components[I(a, 1), 2] ?? 0;
                case Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS: return 400;
                case Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS: return 8;
                case Hash.SET_PED_COMPONENT_VARIATION:
                    if (P(a, 0) == null) return null;
                    P(a, 0).Components[I(a, 1), 0] = I(a, 2);
                    P(a, 0).Components[I(a, 1), 1] = I(a, 3);
                    P(a, 0).Components[I(a, 1), 2] = I(a, 4);
                    return null;
                case Hash.GET_PED_PROP_INDEX: return P(a, 0)?.Props[I(a, 1), 0] ?? -1;
                case Hash.GET_PED_PROP_TEXTURE_INDEX: return P(a, 0)?.Props[I(a, 1), 1] ?? -1;
                case Hash.SET_PED_PROP_INDEX:
                    if (P(a, 0) == null) return null;
                    P(a, 0).Props[I(a, 1), 0] = I(a, 2);
                    P(a, 0).Props[I(a, 1), 1] = I(a, 3);
                    return null;
                case Hash.CLEAR_PED_PROP: if (P(a, 0) != null) { P(a, 0).Props[I(a, 1), 0] = -1; P(a, 0).Props[I(a, 1), 1] = 0; } return null;

                // ---- animation, ragdoll ----
                case Hash.REQUEST_ANIM_DICT: Sim.RequestAnimDict(S(a, 0)); return null;
                case Hash.HAS_ANIM_DICT_LOADED: return Sim.IsAnimDictLoaded(S(a, 0));
                case Hash.TASK_PLAY_ANIM: if (P(a, 0) != null) Sim.PlayAnim(P(a, 0), S(a, 1), S(a, 2), I(a, 5)); return null;
                case Hash.SET_PED_TO_RAGDOLL: if (P(a, 0) != null) P(a, 0).RagdollUntil = DateTime.UtcNow.AddMilliseconds(I(a, 1)); return null;
                case Hash.IS_PED_RAGDOLL: return P(a, 0) != null && DateTime.UtcNow < P(a, 0).RagdollUntil;
                case Hash.IS_PED_BEING_STUNNED: return false;
                case Hash.IS_PED_IN_COMBAT:
                    PedTask combat = P(a, 0)?.CurrentTask;
                    return combat != null && combat.Kind == TaskKind.Combat && combat.Target == E(a, 1);

                // ---- ped tasks ----
                case Hash.CLEAR_PED_TASKS: if (P(a, 0) != null) Sim.ClearTasks(P(a, 0), false); return null;
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY: if (P(a, 0) != null) Sim.ClearTasks(P(a, 0), true); return null;
                case Hash.TASK_STAND_STILL: return Task(a, new PedTask("stand", TaskKind.Stand).For(I(a, 1)));
                case Hash.TASK_WANDER_STANDARD:
                case Hash.TASK_WANDER_IN_AREA: return Task(a, new PedTask("wander", TaskKind.Stand));
                case Hash.TASK_SEEK_COVER_FROM_PED: return Task(a, new PedTask("cover", TaskKind.Stand).For(I(a, 2)));
                case Hash.TASK_TURN_PED_TO_FACE_ENTITY:
                    // Sets the heading at once and gives the ped no task, whereas the game turns
                    // the ped as a task over several frames.
                    if (P(a, 0) != null && E(a, 1) != null) P(a, 0).Heading = (E(a, 1).Position - P(a, 0).Position).ToHeading();
                    return null;
                case Hash.TASK_GO_TO_ENTITY:
                    return Task(a, new PedTask("go to", TaskKind.GoTo) { Target = E(a, 1), StopRange = F(a, 3), Speed = Sim.MoveSpeed(F(a, 4)) });
                case Hash.TASK_GO_TO_ENTITY_WHILE_AIMING_AT_ENTITY:
                    return Task(a, new PedTask("go to aiming", TaskKind.GoTo) { Target = E(a, 1), StopRange = F(a, 5), Speed = Sim.MoveSpeed(F(a, 3)) });
                case Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY:
                    return Task(a, new PedTask("go to aiming", TaskKind.GoTo) { Coord = V(a, 1), StopRange = F(a, 7), Speed = Sim.MoveSpeed(F(a, 5)) });
                case Hash.TASK_FOLLOW_NAV_MESH_TO_COORD:
                    return Task(a, new PedTask("go to", TaskKind.GoTo) { Coord = V(a, 1), StopRange = F(a, 6), Speed = Sim.MoveSpeed(F(a, 4)) });
                case Hash.TASK_FOLLOW_TO_OFFSET_OF_ENTITY:
                    return Task(a, new PedTask("follow", TaskKind.GoTo) { Target = E(a, 1), Offset = V(a, 2), StopRange = F(a, 7), Speed = Sim.MoveSpeed(F(a, 5)) });
                case Hash.TASK_COMBAT_PED:
                    return Task(a, new PedTask("combat", TaskKind.Combat) { Target = E(a, 1), StopRange = 8f, Speed = 4f });
                case Hash.TASK_SMART_FLEE_PED:
                    return Task(a, new PedTask("flee", TaskKind.Flee) { Target = E(a, 1), StopRange = F(a, 2), Speed = 4f });
                case Hash.TASK_ENTER_VEHICLE:
                    if (!(E(a, 1) is Vehicle car)) return null;
                    int seat = I(a, 3) == -2 ? Sim.FreeSeat(car) : I(a, 3);
                    return Task(a, new PedTask("enter vehicle", TaskKind.EnterVehicle) { Vehicle = car, Target = car, Seat = seat, Speed = Sim.MoveSpeed(F(a, 4)) });
                // Unseats the ped at once, without the exit the game plays.
                case Hash.TASK_LEAVE_VEHICLE: if (P(a, 0) != null) { Sim.Unseat(P(a, 0)); P(a, 0).CurrentTask = null; } return null;
                case Hash.TASK_DRIVE_BY: return Task(a, new PedTask("drive-by", TaskKind.Aim) { Target = E(a, 1) });

                // ---- vehicle tasks: the driver's task moves the vehicle ----
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD:
                case Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE:
                    return Task(a, new PedTask("drive to", TaskKind.Drive) { Coord = V(a, 2), Speed = F(a, 5), StopRange = a.Length > 7 ? F(a, 7) : 5f });
                case Hash.TASK_VEHICLE_CHASE:
                    return Task(a, new PedTask("chase", TaskKind.Chase) { Target = E(a, 1), Speed = 25f, StopRange = 10f });
                case Hash.TASK_VEHICLE_TEMP_ACTION:
                    return Task(a, new PedTask("brake", TaskKind.Brake).For(I(a, 3)));
                case Hash.TASK_VEHICLE_DRIVE_WANDER: return Task(a, new PedTask("wander", TaskKind.Stand));
                case Hash.TASK_HELI_MISSION:
                    return Task(a, new PedTask("fly to", TaskKind.Drive) { Coord = V(a, 4) + new Vector3(0f, 0f, 20f), Speed = F(a, 8), StopRange = 10f });

                // ---- vehicles ----
                case Hash.SET_PED_INTO_VEHICLE:
                    if (P(a, 0) != null && E(a, 1) is Vehicle into) Sim.Seat(P(a, 0), into, I(a, 2));
                    return null;
                case Hash.IS_VEHICLE_SEAT_FREE: return E(a, 0) is Vehicle v0 && Sim.IsSeatFree(v0, I(a, 1));
                case Hash.IS_VEHICLE_DOOR_DAMAGED: return false;
                case Hash.GET_VEHICLE_DOOR_ANGLE_RATIO: return E(a, 0) is Vehicle v1 ? v1.DoorRatios[I(a, 1)] : 0f;
                // The ratio jumps straight to fully open, whereas the game swings the door open
                // unless told to open it instantly.
                case Hash.SET_VEHICLE_DOOR_OPEN: if (E(a, 0) is Vehicle v2) v2.DoorRatios[I(a, 1)] = 1f; return null;
                case Hash.SET_VEHICLE_DOOR_SHUT: if (E(a, 0) is Vehicle v3) v3.DoorRatios[I(a, 1)] = 0f; return null;
                case Hash.SET_VEHICLE_DOORS_LOCKED: if (E(a, 0) is Vehicle v4) v4.LockStatus = I(a, 1); return null;
                case Hash.SET_VEHICLE_DOORS_LOCKED_FOR_PLAYER: if (E(a, 0) is Vehicle v5) v5.LockedForPlayer = B(a, 2); return null;
                case Hash.SET_VEHICLE_FORWARD_SPEED: if (E(a, 0) is Vehicle v6) v6.Speed = F(a, 1); return null;
                case Hash.SET_VEHICLE_HANDBRAKE: if (E(a, 0) is Vehicle v7) v7.Handbrake = B(a, 1); return null;
                case Hash.SET_BLIP_SPRITE: if (Arg(a, 0) is Blip blip) blip.Sprite = (BlipSprite)I(a, 1); return null;
                case Hash.DRAW_RECT:
                    Host.Draw(string.Format(CultureInfo.InvariantCulture, "rect: centre ({0:0.000}, {1:0.000}) size {2:0.000} x {3:0.000} colour {4},{5},{6},{7}",
                        F(a, 0), F(a, 1), F(a, 2), F(a, 3), I(a, 4), I(a, 5), I(a, 6), I(a, 7)));
                    return null;

                default:
                    // Text drawing, sound, AI tuning and everything else the stand-in does not model.
                    return null;
            }
        }

        private static object Task(InputArgument[] a, PedTask task)
        {
            if (P(a, 0) != null) Sim.SetTask(P(a, 0), task);
            return null;
        }

        private static void Out(InputArgument[] a, int index, object value)
        {
            if (index < a.Length && a[index] is OutputArgument output) output.Result = value;
        }

        private static object Arg(InputArgument[] a, int index) => index < a.Length ? a[index]?.Value : null;

        private static Entity E(InputArgument[] a, int index)
        {
            object value = Arg(a, index);
            return value is Entity entity ? (entity.Deleted ? null : entity) : value is int handle ? Sim.Find(handle) : null;
        }

        private static Ped P(InputArgument[] a, int index) => E(a, index) as Ped;

        private static int I(InputArgument[] a, int index)
        {
            object value = Arg(a, index);
            if (value == null) return 0;
            if (value is bool b) return b ? 1 : 0;
            if (value is uint u) return unchecked((int)u);
            return Convert.ToInt32(value);
        }

        private static uint U(InputArgument[] a, int index) => unchecked((uint)I(a, index));

        private static float F(InputArgument[] a, int index)
        {
            object value = Arg(a, index);
            return value == null || value is bool ? 0f : Convert.ToSingle(value);
        }

        private static bool B(InputArgument[] a, int index) => I(a, index) != 0;

        private static string S(InputArgument[] a, int index) => Arg(a, index) as string;

        private static Vector3 V(InputArgument[] a, int index) => new Vector3(F(a, index), F(a, index + 1), F(a, index + 2));
    }
}
