/*
 * Runs a litter-cleanup sentence for the player character. Start picks a random site, teleports
 * the player there, and swaps their clothes through ClothesManager. It then spawns litter props
 * around the site's anchors, locks the combat controls and plays a short intro camera. Tick is
 * written to run each frame: it keeps the controls locked, draws markers and a remaining-count
 * subtitle, handles pickups and pulls the player back if they leave the site radius. Once enough
 * props are gone, it announces completion, raises Finished and calls Stop, which restores controls
 * and deletes the leftover props. Several steps block the script with Script.Wait, so a single
 * Start or Tick can take seconds. ClothesManager keeps saved outfits in static state keyed by
 * model hash.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Scaleform;

/// <summary>
/// Lifecycle is Start once, Tick repeatedly, then Stop, either called directly or reached through
/// completion inside HandlePickup.
/// </summary>
public class CommunityServiceJob
{
    /// <summary>
    /// Number of props SpawnDebris aims to place; placement stops earlier if 1000 draws run out.
    /// </summary>
    private const int TotalTrash = 50;
    /// <summary>
    /// Below this spawned count a warning notification appears, but the job still runs with
    /// whatever did spawn.
    /// </summary>
    private const int MinimumTrashForJob = 25;
    /// <summary>
    /// Share of the spawned props that must be collected; SpawnDebris turns it into
    /// _targetRemaining.
    /// </summary>
    private const float SuccessFrac = 0.80f;
    /// <summary>
    /// Largest horizontal offset, in metres, of a prop from its anchor.
    /// </summary>
    private const float SpawnRadius = 2.0f;
    /// <summary>
    /// Smallest distance allowed between any two spawned props.
    /// </summary>
    private const float MinGap = 1.0f;
    /// <summary>
    /// Reach used both for picking up and for showing the help prompt, measured from player
    /// position to prop position.
    /// </summary>
    private const float PickupDist = 1.6f;

    /// <summary>
    /// Litter models; CreateTrashProp starts at a random entry and wraps around, so a model that
    /// fails to load falls through to the next one.
    /// </summary>
    private readonly string[] _models =
    {
        "prop_rub_binbag_01",
        "prop_rub_binbag_03",
        "prop_rub_boxpile_01",
        "prop_rub_boxpile_02",
        "prop_rub_cardpile_01",
        "prop_rub_cardpile_04"
    };

    /// <summary>
    /// Each site supplies a teleport centre and leash radius, spawn anchors and a fixed intro
    /// camera; one site is chosen at random per Start.
    /// </summary>
    private readonly Site[] _sites =
    {
        new Site
        {
            Center  = new Vector3(115.7005f, -1076.099f, 29.19275f),
            Radius  = 60.0f,
            CamPos  = new Vector3(97.925f, -1081.105f, 43.19616f),
            CamRot  = new Vector3(0f, 0f, 293.8522f),
            Anchors = new[]
            {
                new Vector3(121.8965f, -1063.711f, 29.19249f),
                new Vector3(137.2292f, -1077.035f, 29.19249f),
                new Vector3(145.8298f, -1069.993f, 29.19249f),
                new Vector3(164.9155f, -1080.318f, 29.19249f),
                new Vector3(161.8642f, -1074.4220f, 29.19249f),
                new Vector3(140.5570f, -1079.447f, 29.19249f),
                new Vector3(127.8131f, -1076.056f, 29.19249f),
                new Vector3(115.6091f, -1072.040f, 29.19249f),
                new Vector3(111.633f, -1062.543f, 29.19249f),
                new Vector3(113.7301f, -1054.926f, 29.19679f)
            }
        },
        new Site
        {
            Center  = new Vector3(-1728.026f, 128.5696f, 64.37099f),
            Radius  = 60.0f,
            CamPos  = new Vector3(-1731.913f, 122.5456f, 64.38247f),
            CamRot  = new Vector3(0f, 0f, 17.74184f),
            Anchors = new[]
            {
                new Vector3(-1748.877f, 128.2853f, 64.37239f),
                new Vector3(-1761.928f, 142.1873f, 64.37202f),
                new Vector3(-1750.879f, 146.8292f, 64.36883f),
                new Vector3(-1735.478f, 144.369f, 64.37139f),
                new Vector3(-1723.276f, 146.8318f, 64.37101f),
                new Vector3(-1722.062f, 158.2645f, 64.37114f),
                new Vector3(-1724.818f, 167.2831f, 64.37095f),
                new Vector3(-1736.724f, 168.1468f, 64.37092f),
                new Vector3(-1747.792f, 158.573f, 64.37119f),
                new Vector3(-1761.954f, 146.0098f, 64.37222f),
                new Vector3(-1770.088f, 154.991f, 64.37226f),
                new Vector3(-1756.037f, 170.279f, 64.37131f),
                new Vector3(-1739.390f, 182.605f, 64.37132f),
                new Vector3(-1723.544f, 180.681f, 64.37743f),
                new Vector3(-1720.557f, 162.9414f, 64.37144f)
            }
        },
        new Site
        {
            Center  = new Vector3(1168.009f, -704.3762f, 58.72275f),
            Radius  = 80.0f,
            CamPos  = new Vector3(1178.105f, -736.205f, 64.00f),
            CamRot  = new Vector3(0f, 0f, 45.85495f),
            Anchors = new[]
            {
                new Vector3(1166.066f, -698.9257f, 58.97791f),
                new Vector3(1163.317f, -691.5184f, 58.37028f),
                new Vector3(1157.248f, -692.8726f, 57.98703f),
                new Vector3(1153.494f, -703.4418f, 57.42566f),
                new Vector3(1145.67f, -691.8926f, 57.25185f),
                new Vector3(1146.636f, -681.6452f, 57.10666f),
                new Vector3(1151.946f, -674.7463f, 57.63375f),
                new Vector3(1159.57f, -666.3155f, 59.14151f),
                new Vector3(1144.312f, -654.6259f, 56.9004f),
                new Vector3(1143.019f, -644.5273f, 56.77698f),
                new Vector3(1132.928f, -643.2221f, 56.74364f),
                new Vector3(1129.714f, -653.9648f, 56.75847f)
            }
        }
    };

    /// <summary>
    /// Live litter props; the list's count drives the subtitle, completion and whether the leash
    /// check runs, and Cleanup empties it.
    /// </summary>
    private readonly List<Prop>      _trash = new List<Prop>();
    private readonly Random          _rng   = new Random();
    /// <summary>
    /// UI pool processed every Tick; Cleanup removes _passMsg from it when set.
    /// </summary>
    private readonly ObjectPool      _ui    = new ObjectPool();
    /// <summary>
    /// Control indices disabled while the job runs and re-enabled by Stop.
    /// </summary>
    private readonly int[]           _combatControls = { 24, 25, 263, 142, 45, 37, 21, 22 };

    /// <summary>
    /// Earliest time the pickup help may show again; starting at now lets the first approach prompt
    /// at once.
    /// </summary>
    private DateTime _nextHelpUtc = DateTime.UtcNow;

    private Site    _site;
    private Camera  _introCam;
    private BigMessage _passMsg;
    /// <summary>
    /// How many props may remain when the job counts as complete; set once by SpawnDebris.
    /// </summary>
    private int     _targetRemaining;

    /// <summary>
    /// Raised once when enough litter is collected, just before Stop clears all handlers.
    /// </summary>
    public event Action Finished;

    /// <summary>
    /// Runs synchronously and blocks through model loading and the intro's fades and waits. The
    /// site must be picked first, because teleport, spawning and camera all read _site; props are
    /// spawned before the intro so they are already placed when it shows.
    /// </summary>
    public void Start()
    {
        PickRandomSite();
        LoadOutfit();
        SpawnDebris();
        DisableCombatControls();
        ShowIntroCamera();
    }

    public void Stop()
    {
        Function.Call((Hash)0xA4718A1419D18151);
        EnableCombatControls();
        Cleanup();
        // With handlers dropped and the list empty, HandlePickup treats the job as stopped and
        // returns at once on later ticks.
        Finished = null;
    }

    public void Tick()
    {
        // Lets the UI pool update and draw its items for this frame.
        _ui.Process();
        // A disabled control stays disabled for one frame only, so the lock is applied every tick.
        DisableCombatControls();
        DrawMarkersAndSubtitle();
        // HandlePickup can finish the job and call Stop within this call, which empties _trash
        // before the wander check below.
        HandlePickup();
        // A finished job has stopped and cleared its litter, and the player may already be released.
        if (_trash.Count > 0) CheckWanderOff();
    }

    private void PickRandomSite()
    {
        // Random.Next(n) returns 0 to n-1, so every site can be picked.
        _site = _sites[_rng.Next(_sites.Length)];
        Ped p = Game.Player.Character;
        // The player is placed half a metre above the centre; CheckWanderOff returns them to this
        // same point.
        p.Position = _site.Center + new Vector3(0f, 0f, 0.5f);
        p.Heading  = 0f;
    }

    private void ShowIntroCamera()
    {
        // Each fade-out is polled until the screen is fully dark before the camera changes.
        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        // Drops any camera left from an earlier intro before creating one at the site's fixed
        // position and rotation with a 50° field of view.
        _introCam?.Delete();
        _introCam = World.CreateCamera(_site.CamPos, _site.CamRot, 50f);
        // Assigning the camera makes the game render from it; setting null at the end hands back
        // the gameplay camera.
        World.RenderingCamera = _introCam;

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        MessageHub.ShowHelp("You have been sentenced to community service. Press ~INPUT_CONTEXT~ near litter to pick it up.", 4000, true);
        // Holds the intro view for 3 s while the 4 s help message shows; the script is blocked for
        // this time.
        Script.Wait(3000);

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);
        _introCam.Delete();
        _introCam = null;
        World.RenderingCamera = null;
        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
    }

    private void SpawnDebris()
    {
        // The attempt counter caps the loop at 1000 draws, so crowded anchors or failing models
        // cannot spin forever; rejected and failed draws each use one attempt.
        int attempts = 0;
        while (_trash.Count < TotalTrash && attempts < 1000)
        {
            attempts++;
            // Picks an anchor, then a random angle and a radius up to SpawnRadius; for example,
            // angle π/2 and radius 1.5 put the point 1.5 m along +Y from the anchor, at anchor
            // height.
            Vector3 anchor = _site.Anchors[_rng.Next(_site.Anchors.Length)];
            double angle = _rng.NextDouble() * Math.PI * 2.0;
            double rad   = _rng.NextDouble() * SpawnRadius;
            Vector3 pos = anchor + new Vector3(
                (float)(Math.Cos(angle) * rad),
                (float)(Math.Sin(angle) * rad),
                0f);

            // Rejects points within MinGap of any prop placed so far.
            if (IsTooClose(pos)) continue;

            Prop p = CreateTrashProp(pos);
            // A null or missing prop means no model could be created at this point; the attempt is
            // spent and a new point is drawn.
            if (p == null || !p.Exists()) continue;

            _trash.Add(p);
        }

        // An empty result or one under MinimumTrashForJob only raises a notification; the job
        // still starts.
        if (_trash.Count == 0)
            GTA.UI.Notification.Show("Community-service litter failed to spawn – check model list!");
        else if (_trash.Count < MinimumTrashForJob)
            GTA.UI.Notification.Show("~y~Community-service litter spawned with reduced cleanup count.");
        // Float arithmetic: with 12 props, floor(12 × 0.2) = 2 may remain, so 10 pickups finish
        // the job; with no props the target is 0, which the count already meets.
        _targetRemaining = (int)Math.Floor(_trash.Count * (1f - SuccessFrac));
    }

    private Prop CreateTrashProp(Vector3 position)
    {
        // Tries every model once, starting at a random index and wrapping; with start 4 of 6 the
        // order is 4, 5, 0, 1, 2, 3.
        int start = _rng.Next(_models.Length);
        for (int attempt = 0; attempt < _models.Length; attempt++)
        {
            string modelName = _models[(start + attempt) % _models.Length];
            Model model = new Model(modelName);
            if (!TryLoadModel(model)) continue;

            // Ground height is looked up on each attempt, and CreateLitterProp then lifts the
            // point a further 0.08 m.
            Vector3 grounded = GetGroundedPosition(position);
            Prop prop = CreateLitterProp(model, grounded);
            // The model is released right after creation, whether or not a prop came out.
            model.MarkAsNoLongerNeeded();

            if (prop == null || !prop.Exists()) continue;

            // Persistence and mission-entity status keep the game from removing the prop on its
            // own; the prop is deleted by HandlePickup or Cleanup.
            prop.IsPersistent = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, prop, true, true);
            Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, prop.Handle);
            return prop;
        }

        return null;
    }

    /// <summary>
    /// Tries three creation routes in turn, each 0.08 m above the given point, and returns null
    /// only when all three fail. A created prop gets a random yaw and is frozen with collision on.
    /// It is made fully opaque and settled on the ground.
    /// </summary>
    private Prop CreateLitterProp(Model model, Vector3 spawnPos)
    {
        Prop prop = World.CreatePropNoOffset(model, spawnPos + new Vector3(0f, 0f, 0.08f), false);
        if (prop == null || !prop.Exists()) prop = World.CreateProp(model, spawnPos + new Vector3(0f, 0f, 0.08f), false, false);
        if (prop == null || !prop.Exists()) prop = CreateLitterPropNative(model, spawnPos + new Vector3(0f, 0f, 0.08f));
        if (prop == null || !prop.Exists()) return null;

        prop.Rotation = new Vector3(0f, 0f, (float)(_rng.NextDouble() * 360.0));
        prop.IsCollisionEnabled = true;
        prop.IsPositionFrozen = true;
        Function.Call(Hash.SET_ENTITY_VISIBLE, prop, true, false);
        Function.Call(Hash.SET_ENTITY_ALPHA, prop, 255, false);
        Function.Call(Hash.PLACE_OBJECT_ON_GROUND_PROPERLY, prop.Handle);
        return prop;
    }

    private static Prop CreateLitterPropNative(Model model, Vector3 spawnPos)
    {
        // A zero handle, or one with no existing entity, means creation failed.
        int handle = Function.Call<int>(Hash.CREATE_OBJECT_NO_OFFSET, model.Hash, spawnPos.X, spawnPos.Y, spawnPos.Z, true, true, false);
        if (handle == 0 || !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle)) return null;
        // The as-cast yields null when the handle is not a prop.
        return Entity.FromHandle(handle) as Prop;
    }

    private static bool TryLoadModel(Model model)
    {
        // Models missing from the game archive or not valid are rejected before any request.
        if (!model.IsInCdImage || !model.IsValid) return false;

        // Loading is polled up to 24 times, 50 ms apart.
        model.Request(1200);
        int polls = 0;
        while (!model.IsLoaded && polls++ < 24) Script.Wait(50);
        // Returns whatever the final check finds, so a slow load counts as a failure and the
        // caller moves on to the next model.
        return model.IsLoaded;
    }

    /// <summary>
    /// Probes for ground from 8 m above the point and returns ground height plus 0.03 m; for
    /// example, ground at z 29.19 gives 29.22. If no ground is found, the point is only lifted 0.05
    /// m.
    /// </summary>
    private static Vector3 GetGroundedPosition(Vector3 position)
    {
        OutputArgument outZ = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, position.X, position.Y, position.Z + 8f, outZ, false))
        {
            return new Vector3(position.X, position.Y, outZ.GetResult<float>() + 0.03f);
        }

        return position + new Vector3(0f, 0f, 0.05f);
    }

    /// <summary>
    /// Linear scan over all placed props; returns true at the first one closer than MinGap.
    /// </summary>
    private bool IsTooClose(Vector3 pos)
    {
        foreach (Prop p in _trash)
            if (p.Position.DistanceTo(pos) < MinGap) return true;
        return false;
    }

    private void DrawMarkersAndSubtitle()
    {
        // Draws one green cone 0.5 m above each remaining prop on every tick, since a drawn marker
        // lasts a single frame.
        foreach (Prop p in _trash)
            World.DrawMarker(MarkerType.UpsideDownCone, p.Position + new Vector3(0f, 0f, 0.5f),
                             Vector3.Zero, Vector3.Zero, new Vector3(0.25f, 0.25f, 0.25f),
                             Color.Green);

        int remaining  = _trash.Count;
        // Counts the pickups still needed, clamped at 0; with 12 spawned and 2 allowed to remain,
        // 9 left shows Collect 7 more bags.
        int targetLeft = Math.Max(remaining - _targetRemaining, 0);
        string bagWord = targetLeft == 1 ? "bag" : "bags";
        // The 10 ms duration means the subtitle stays up only because it is redrawn every tick.
        GTA.UI.Screen.ShowSubtitle($"Collect {targetLeft} more {bagWord}", 10);
    }

    private void HandlePickup()
    {
        // A stopped job (its handlers dropped) has nothing left to do; a running one with no litter
        // goes on to the completion check.
        if (_trash.Count == 0 && Finished == null) return;

        Ped  player = Game.Player.Character;
        // Walks backwards so RemoveAt leaves the indices still to be visited unchanged. The first
        // in-range prop found while the key is just pressed is taken and the loop ends, so one
        // press removes one prop.
        for (int i = _trash.Count - 1; i >= 0; i--)
        {
            Prop p = _trash[i];
            if (player.Position.DistanceTo(p.Position) > PickupDist) continue;

            if (Game.IsControlJustPressed(GTA.Control.Context))
            {
                // The animation blocks for 800 ms before the prop is deleted.
                PlayPickupAnim(player);
                Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "PICK_UP",
                              "HUD_FRONTEND_DEFAULT_SOUNDSET");

                p.Delete();
                _trash.RemoveAt(i);
                break;
            }
        }

        // Checked on every tick, so it also fires on the first tick if spawning produced no more
        // props than the target.
        if (_trash.Count <= _targetRemaining)
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1,
                          "FLIGHT_SCHOOL_LESSON_PASSED",
                          "HUD_AWARDS");
            MessageHub.ShowMissionPassed("Community Service Complete", 7000, "", Color.Gold);
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1,
                              "Mission_Pass_Notify",
                              "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
            // Blocks the script for 10 s, so the pass message plays out before handlers run and
            // the job tears down.
            Script.Wait(10000);

            // Handlers run before Stop, which then nulls them; after Stop the list is empty, so
            // the loop below does nothing.
            Finished?.Invoke();

            Stop();
        }

        foreach (Prop p in _trash)
        {
            if (player.Position.DistanceTo(p.Position) <= PickupDist)
            {
                // Throttles the prompt to once every 5 s while the player stands near any prop.
                if (DateTime.UtcNow >= _nextHelpUtc)
                {
                    MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to pick up litter.", 4000, true);
                    _nextHelpUtc = DateTime.UtcNow.AddSeconds(5);
                }
                // One nearby prop is enough; the loop stops at the first match.
                break;
            }
        }
    }

    /// <summary>
    /// Triggers only past the site radius, for example 61 m from the centre of a 60 m site. The
    /// player is ragdolled for 2 s and the camera shakes. After a blocking 2.5 s wait, the player
    /// is put back at the centre.
    /// </summary>
    private void CheckWanderOff()
    {
        Ped player = Game.Player.Character;
        if (player.Position.DistanceTo(_site.Center) <= _site.Radius) return;

        Function.Call(Hash.SET_PED_TO_RAGDOLL, player, 2000, 2000, 0, false, false, false);
        Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "SMALL_EXPLOSION_SHAKE", 0.5f);
        GTA.UI.Screen.ShowSubtitle("Stay in the service area!", 2500);
        Script.Wait(2500);
        player.Position = _site.Center + new Vector3(0f, 0f, 0.5f);
    }

    /// <summary>
    /// Requests the dictionary and waits a frame at a time until it loads, then plays a low pickup
    /// for 800 ms and waits that long.
    /// </summary>
    private static void PlayPickupAnim(Ped p)
    {
        const string dict = "pickup_object";
        Function.Call(Hash.REQUEST_ANIM_DICT, dict);
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, dict)) Script.Wait(0);

        p.Task.PlayAnimation(dict, "pickup_low", 8f, 800, AnimationFlags.None);
        Script.Wait(800);
    }

    private void DisableCombatControls()
    {
        // Applied at Start and on every Tick; Enable turns the same indices back on.
        foreach (int c in _combatControls)
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, c, true);
    }

    /// <summary>
    /// Re-enables each index that DisableCombatControls turned off.
    /// </summary>
    private void EnableCombatControls()
    {
        foreach (int c in _combatControls)
            Function.Call(Hash.ENABLE_CONTROL_ACTION, 0, c, true);
    }

    /// <summary>
    /// Plain data for one site: Center and Radius set the teleport point and leash, Anchors seed
    /// litter positions, and CamPos and CamRot place the intro camera.
    /// </summary>
    private class Site
    {
        public Vector3   Center;
        public float     Radius;
        public Vector3[] Anchors;
        public Vector3   CamPos, CamRot;
    }

    /// <summary>
    /// Deletes only props that still exist, then empties the list; _passMsg is taken out of the UI
    /// pool if it was set.
    /// </summary>
    private void Cleanup()
    {
        foreach (Prop p in _trash) if (p.Exists()) p.Delete();
        _trash.Clear();

        if (_passMsg != null) _ui.Remove(_passMsg);
        _passMsg = null;
    }

    /// <summary>
    /// Delegates to ClothesManager, which saves the current clothes before the first change for
    /// this model.
    /// </summary>
    private void LoadOutfit()
    {
        ClothesManager.EquipPrisonJumpsuit(Game.Player.Character);
    }
}

/// <summary>
/// Saves, dresses and restores ped clothing. Saved outfits are keyed by model hash and held in
/// static fields, so they persist across jobs.
/// </summary>
internal static class ClothesManager
{
    /// <summary>
    /// Component slots 0–11 and prop slots 0–9 are the ranges this class reads and writes.
    /// </summary>
    private const int CompSlots = 12;
    private const int PropSlots = 10;
    private const int Palette = 2;

    private struct Comp
    {
        public int drawable;
        public int texture;
        public int palette;
    }

    /// <summary>
    /// Within this class, Prop names this struct, not the game's entity type.
    /// </summary>
    private struct Prop
    {
        public int drawable;
        public int texture;
    }

    private struct Outfit
    {
        public int modelHash;
        public Comp[] comps;
        public Prop[] props;
    }

    /// <summary>
    /// One outfit per model hash; SaveCurrent overwrites any existing entry.
    /// </summary>
    private static readonly Dictionary<int, Outfit> _savedOutfits = new Dictionary<int, Outfit>();
    /// <summary>
    /// Model of the latest save, with 0 meaning none; Restore falls back to it when the current
    /// model has no entry.
    /// </summary>
    private static int _lastSavedModelHash = 0;

    private static bool IsInvalid(Ped p) => p == null || !p.Exists();

    /// <summary>
    /// Reads all component and prop slots through natives and stores them under the ped's model
    /// hash, replacing any earlier save for that model.
    /// </summary>
    public static void SaveCurrent(Ped ped)
    {
        if (IsInvalid(ped)) return;

        Comp[] comps = new Comp[CompSlots];
        Prop[] props = new Prop[PropSlots];
        int modelHash = ped.Model.Hash;

        for (int i = 0; i < CompSlots; i++)
        {
            comps[i] = new Comp
            {
                drawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, ped, i),
                texture  = Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, ped, i),
                palette  = Function.Call<int>(Hash.GET_PED_PALETTE_VARIATION, ped, i)
            };
        }

        for (int i = 0; i < PropSlots; i++)
        {
            props[i] = new Prop
            {
                drawable = Function.Call<int>(Hash.GET_PED_PROP_INDEX, ped, i),
                texture  = Function.Call<int>(Hash.GET_PED_PROP_TEXTURE_INDEX, ped, i)
            };
        }
        _savedOutfits[modelHash] = new Outfit { modelHash = modelHash, comps = comps, props = props };
        _lastSavedModelHash = modelHash;
    }

    public static bool HasSavedOutfit(Ped ped)
    {
        if (IsInvalid(ped)) return false;
        return _savedOutfits.ContainsKey(ped.Model.Hash);
    }

    /// <summary>
    /// Saves only when this model has no entry yet, so a second jumpsuit equip does not overwrite
    /// the original clothes with the jumpsuit.
    /// </summary>
    public static void SaveCurrentIfNeeded(Ped ped)
    {
        if (!HasSavedOutfit(ped)) SaveCurrent(ped);
    }

    /// <summary>
    /// Presets are indexed by component slot 0–11; a drawable of -1 leaves that slot untouched,
    /// because ApplyComponentIfValid skips negative values.
    /// </summary>
    private static readonly Comp[] MichaelPreset = new[]
    {
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = -1, texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 12, texture = 5, palette = Palette },
        new Comp { drawable = 11, texture = 5, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 7,  texture = 2, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
    };

    private static readonly Comp[] FranklinPreset = new[]
    {
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = -1, texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 1,  texture = 5, palette = Palette },
        new Comp { drawable = 1,  texture = 5, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 7,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
    };

    private static readonly Comp[] TrevorPreset = new[]
    {
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = -1, texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 5,  texture = 4, palette = Palette },
        new Comp { drawable = 5,  texture = 4, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
        new Comp { drawable = 0,  texture = 0, palette = Palette },
    };

    private static readonly Comp[] MpMalePreset = new[]
    {
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = -1,  texture = 0, palette = Palette },
        new Comp { drawable = -1,  texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 135, texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 12,  texture = 3, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 57,  texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 364, texture = 0, palette = Palette },
    };

    private static readonly Comp[] MpFemalePreset = new[]
    {
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = -1,  texture = 0, palette = Palette },
        new Comp { drawable = -1,  texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 142, texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 2,   texture = 1, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 3,   texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 0,   texture = 0, palette = Palette },
        new Comp { drawable = 383, texture = 0, palette = Palette },
    };

    /// <summary>
    /// Maps a ped model to its jumpsuit table; models not listed here use the freemode male table.
    /// </summary>
    private static readonly Dictionary<PedHash, Comp[]> PrisonPresets = new Dictionary<PedHash, Comp[]>
    {
        { PedHash.Michael,        MichaelPreset  },
        { PedHash.Franklin,       FranklinPreset },
        { PedHash.Trevor,         TrevorPreset   },
        { PedHash.FreemodeMale01, MpMalePreset   },
        { PedHash.FreemodeFemale01, MpFemalePreset }
    };

    /// <summary>
    /// Saves first, then applies slots 3–11 of the preset and clears slot 1. Finally it removes all
    /// props and resets slots 5, 7, 9 and 10 to drawable 0.
    /// </summary>
    public static void EquipPrisonJumpsuit(Ped ped)
    {
        if (IsInvalid(ped)) return;

        SaveCurrentIfNeeded(ped);

        // Any int can be cast to the enum; an unlisted hash simply misses in the lookup.
        PedHash ph = (PedHash)ped.Model.Hash;
        if (!PrisonPresets.TryGetValue(ph, out Comp[] preset))
            preset = PrisonPresets[PedHash.FreemodeMale01];

        ApplyJailPreset(ped, preset);
        ClearAllProps(ped);
    }

    /// <summary>
    /// Looks up the outfit by current model and falls back to the last saved model's outfit; with
    /// neither, it does nothing. Components pass through the same validity checks, props with a
    /// negative index are cleared, and the rest are set.
    /// </summary>
    public static void Restore(Ped ped)
    {
        if (IsInvalid(ped)) return;

        int modelHash = ped.Model.Hash;
        Outfit savedOutfit;

        if (!_savedOutfits.TryGetValue(modelHash, out savedOutfit))
        {
            if (_lastSavedModelHash == 0 || !_savedOutfits.TryGetValue(_lastSavedModelHash, out savedOutfit))
            {
                return;
            }
        }

        ApplySavedOutfit(ped, savedOutfit.comps);
        for (int i = 0; i < PropSlots; i++)
        {
            Prop prop = savedOutfit.props[i];
            if (prop.drawable >= 0)
            {
                Function.Call(Hash.SET_PED_PROP_INDEX, ped, i,
                              prop.drawable, prop.texture, true);
            }
            else
            {
                Function.Call(Hash.CLEAR_PED_PROP, ped, i);
            }
        }
    }

    private static void ApplyJailPreset(Ped ped, Comp[] preset)
    {
        // Slots 0–2 are skipped here; slot 1 is handled by ClearMask right after.
        int[] essential = { 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        foreach (int slot in essential)
        {
            ApplyComponentIfValid(ped, slot, preset[slot]);
        }
        ClearMask(ped);
    }

    private static void ApplySavedOutfit(Ped ped, Comp[] outfit)
    {
        for (int slot = 0; slot < outfit.Length; slot++)
        {
            ApplyComponentIfValid(ped, slot, outfit[slot]);
        }
    }

    /// <summary>
    /// Skips negative drawables and ones beyond the ped's count for the slot. An out-of-range
    /// texture falls back to 0; for example, texture 5 on a drawable with 3 textures is set as
    /// texture 0.
    /// </summary>
    private static void ApplyComponentIfValid(Ped ped, int slot, Comp c)
    {
        if (c.drawable < 0) return;

        int drawableCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_DRAWABLE_VARIATIONS, ped, slot);
        if (drawableCount <= c.drawable) return;

        int textureCount = Function.Call<int>(Hash.GET_NUMBER_OF_PED_TEXTURE_VARIATIONS, ped, slot, c.drawable);
        int validTexture = textureCount > c.texture ? c.texture : 0;

        Function.Call(Hash.SET_PED_COMPONENT_VARIATION, ped, slot, c.drawable, validTexture, c.palette);
    }

    private static void ClearMask(Ped ped)
    {
        ApplyComponentIfValid(ped, 1, new Comp { drawable = 0, texture = 0, palette = Palette });
    }

    /// <summary>
    /// Runs after the preset is applied, so slots 5, 7, 9 and 10 end at drawable 0 whatever the
    /// preset held.
    /// </summary>
    private static void ClearAllProps(Ped ped)
    {
        for (int i = 0; i < PropSlots; i++) Function.Call(Hash.CLEAR_PED_PROP, ped, i);
        ClearMask(ped);
        ClearComponent(ped, 5);
        ClearComponent(ped, 7);
        ClearComponent(ped, 9);
        ClearComponent(ped, 10);
    }

    /// <summary>
    /// Sets drawable 0 with texture 0, still subject to ApplyComponentIfValid's range checks.
    /// </summary>
    private static void ClearComponent(Ped ped, int slot)
    {
        ApplyComponentIfValid(ped, slot, new Comp { drawable = 0, texture = 0, palette = Palette });
    }
}
