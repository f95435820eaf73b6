/*
 * Runs a jail-break sequence as a per-frame state machine. It moves from Idle to HasLockpick while
 * the player walks to the cell door, then to Lockpicking during the minigame or a timed random
 * fallback, then to RetrievingArmory until the belongings are collected. StartEscapeMission enters
 * it once per arrest, and only if ResetForNewArrest rolled a lockpick. Results come back through
 * LockpickMinigame's OnSuccess and OnFailure handlers: a success queues a door unlock through
 * CellDoorLock, and a failure lengthens the sentence. The sentence timers in PrisonSystem and
 * CustodyManager are paused at the start and resumed on failure, on being spotted, or by Cleanup
 * unless an escape run has begun.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;

public class JailEscapeSystem : Script
{
    /// <summary>
    /// Set once by the constructor; a second construction throws instead of replacing it.
    /// </summary>
    public static JailEscapeSystem Instance { get; private set; }

    private enum EscapeState
    {
        Idle, HasLockpick, Lockpicking, RetrievingArmory
    }

    private EscapeState _state = EscapeState.Idle;
    /// <summary>
    /// Rolled per arrest in ResetForNewArrest; when false, the first StartEscapeMission call spends
    /// the attempt and only shows a notification.
    /// </summary>
    private bool _hasLockpick = false;
    private bool _minigameActive = false;
    private Prop _duffleBagProp;
    private Random _rng = new Random();
    private Blip _doorBlip;
    private Blip _armoryBlip;
    /// <summary>
    /// Shared throttle for the door and armory help prompts, which repeat at most every two
    /// seconds; MinValue makes the first prompt show at once.
    /// </summary>
    private DateTime _nextHelpUtc = DateTime.MinValue;
    /// <summary>
    /// Records that PrisonSystem's timer was paused here, so ResumeJailTimer resumes it only once;
    /// CustodyManager's timer is paused and resumed without this check.
    /// </summary>
    private bool _jailTimerPaused = false;
    /// <summary>
    /// Once true, StartEscapeMission returns early until ResetForNewArrest clears it; success,
    /// failure and being spotted all set it.
    /// </summary>
    private bool _escapeAttempted = false;
    /// <summary>
    /// Set on a successful pick; while it is true, public Cleanup leaves the sentence timers
    /// paused.
    /// </summary>
    private bool _escapeRunStarted = false;
    /// <summary>
    /// Counts warrants issued so far and raises the stars in IssueWarrant; only ResetEscapeAttempts
    /// clears it, ResetForNewArrest does not.
    /// </summary>
    private int _previousEscapeAttempts = 0;
    private bool _playingLockpickAnim = false;
    private const string LockpickDict = "veh@break_in@0h@p_m_one@";
    private const string LockpickAnim = "low_force_entry_ds";
    private const string LockpickFallbackDict = "amb@world_human_mechanic@male@base";

    /// <summary>
    /// The blip and the 2-unit interaction check use this point, while the door lock and the ped
    /// purge use CellDoorLock.DoorPos.
    /// </summary>
    private static readonly Vector3 LockpickDoorPos = new Vector3(461.232f, -993.838f, 24.915f);
    private static readonly Vector3 ArmoryPos = new Vector3(457.804f, -991.051f, 30.69f);
    private static readonly Model DuffleBagModel = new Model("prop_cs_duffel_01");

    public JailEscapeSystem()
    {
        if (Instance != null) throw new Exception("JailEscapeSystem already exists");
        Instance = this;

        Tick += OnTick;
        Interval = 0;
    }

    public void StartEscapeMission()
    {
        // Both guards make repeated calls during an escape, or after one this arrest, do nothing.
        if (_state != EscapeState.Idle) return;
        if (_escapeAttempted)
        {
            return;
        }

        if (!_hasLockpick)
        {
            // Without a lockpick the attempt is used up, so later calls during this arrest return
            // at the guard above.
            _escapeAttempted = true;
            MessageHub.ShowNotification("~r~You were searched too well. No lockpick this time.");
            return;
        }

        PauseJailTimer();
        _state = EscapeState.HasLockpick;
        CreateDoorBlip();
        MessageHub.ShowHelp("Reach the cell door and press ~INPUT_CONTEXT~ to pick the lock.", 4000, true);
    }

    public bool IsEscapeActive()
    {
        return _state != EscapeState.Idle;
    }

    public bool HasEscapeBeenAttempted()
    {
        return _escapeAttempted;
    }

    public bool HasLockpickForCurrentArrest()
    {
        return _hasLockpick;
    }

    public string GetDebugStatus()
    {
        return $"{_state} Lockpick={_hasLockpick} Attempted={_escapeAttempted} Mini={_minigameActive}";
    }

    /// <summary>
    /// Aborts an active escape when a guard sees the player. It stops any minigame, animation, bag
    /// and blips, leaves the door unlocked, resumes the timers directly, and raises the wanted
    /// level to at least 3, so 1 becomes 3 and 4 stays 4. The timers are resumed here because
    /// Cleanup skips them once an escape run has started.
    /// </summary>
    public void OnGuardSpotted(Ped guard)
    {
        if (_state == EscapeState.Idle) return;

        // A running minigame is stopped with its handlers, so a later pick cannot open the door.
        if (_minigameActive) LockpickMinigame.Instance?.Cleanup();
        _minigameActive = false;
        _escapeAttempted = true;
        StopLockpickAnimation();
        _duffleBagProp?.Delete();
        _duffleBagProp = null;
        RemoveDoorBlip();
        RemoveArmoryBlip();
        CellDoorLock.Unlock(); // the door is left unlocked once you're caught
        ResumeJailTimer();
        BCPlusIntegration.ApplyWantedLevel(Math.Max(Game.Player.WantedLevel, 3), 5, true);
        if (guard != null && guard.Exists())
            guard.Task.FightAgainst(Game.Player.Character);
        Cleanup();
    }

    /// <summary>
    /// Deletes every existing ped within 10 units of the cell door except the player and peds in
    /// the COP relationship group. The density multipliers last one frame only, so OnTick calls
    /// this on every tick of an active escape.
    /// </summary>
    private void ClearJailCell()
    {
        var p = Game.Player.Character;
        Vector3 d = CellDoorLock.DoorPos;
        foreach (var ped in GTA.World.GetNearbyPeds(d, 10f))
        {
            if (ped != null && ped != p && ped.Exists() &&
                ped.RelationshipGroup != Game.GenerateHash("COP"))
            {
                ped.Delete();
            }
        }
        // Keep ambient and scenario peds from spawning this frame:
        GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0f);
        GTA.Native.Function.Call(GTA.Native.Hash.SET_SCENARIO_PED_DENSITY_MULTIPLIER_THIS_FRAME, 0f, 0f);
    }

    private void OnTick(object sender, EventArgs e)
    {
        // Purge non-cop peds around the cell while the escape is in progress.
        if (_state == EscapeState.HasLockpick || _state == EscapeState.Lockpicking || _state == EscapeState.RetrievingArmory)
        {
            ClearJailCell();
        }
        // Idle matches no case, so an idle tick does nothing.
        switch (_state)
        {
            case EscapeState.HasLockpick:
                CheckDoorInteraction();
                break;
            case EscapeState.Lockpicking:
                MaintainLockpickAnimation();
                break;
            case EscapeState.RetrievingArmory:
                CheckArmoryRetrieval();
                break;
        }
    }

    private void PauseJailTimer()
    {
        if (PrisonSystem.Instance != null)
        {
            PrisonSystem.Instance.PauseTimer();
            _jailTimerPaused = true;
        }
        if (CustodyManager.Instance != null)
        {
            CustodyManager.Instance.PauseTimer();
        }
    }

    private void ResumeJailTimer()
    {
        if (PrisonSystem.Instance != null && _jailTimerPaused)
        {
            PrisonSystem.Instance.ResumeTimer();
            _jailTimerPaused = false;
        }
        if (CustodyManager.Instance != null)
        {
            CustodyManager.Instance.ResumeTimer();
        }
    }

    /// <summary>
    /// Removes any earlier door blip first, so repeated calls do not leave an extra blip on the
    /// map.
    /// </summary>
    private void CreateDoorBlip()
    {
        RemoveDoorBlip();
        _doorBlip = World.CreateBlip(LockpickDoorPos);
        _doorBlip.Sprite = BlipSprite.Standard;
        _doorBlip.Color = BlipColor.Red;
        _doorBlip.Name = "Cell Door";
        _doorBlip.IsShortRange = true;
        _doorBlip.Scale = 0.8f;
    }

    private void CreateArmoryBlip()
    {
        RemoveArmoryBlip();
        _armoryBlip = World.CreateBlip(ArmoryPos);
        _armoryBlip.Sprite = BlipSprite.Standard;
        _armoryBlip.Color = BlipColor.Green;
        _armoryBlip.Name = "Armory";
        _armoryBlip.IsShortRange = true;
        _armoryBlip.Scale = 0.8f;
        _armoryBlip.IsFlashing = true;
    }

    private void RemoveDoorBlip()
    {
        _doorBlip?.Delete();
        _doorBlip = null;
    }

    private void RemoveArmoryBlip()
    {
        _armoryBlip?.Delete();
        _armoryBlip = null;
    }

    /// <summary>
    /// Runs each tick in HasLockpick. It is skipped while a minigame is active, so a Context press
    /// cannot start a second one. Within 2 units of the door it shows the throttled prompt and
    /// starts picking on a fresh Context press.
    /// </summary>
    private void CheckDoorInteraction()
    {
        if (_minigameActive) return;

        Ped player = Game.Player.Character;
        float distToDoor = player.Position.DistanceTo(LockpickDoorPos);

        if (distToDoor < 2.0f)
        {
            if (DateTime.UtcNow >= _nextHelpUtc)
            {
                MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to attempt lockpicking", 4000, true);
                _nextHelpUtc = DateTime.UtcNow.AddSeconds(2.0);
            }

            if (Game.IsControlJustPressed(GTA.Control.Context))
            {
                StartLockpickingMinigame();
            }
        }
    }

    /// <summary>
    /// Creates the minigame script if none exists and waits 100 ms for it. It falls back to the
    /// timed random pick if creation fails or no instance appears.
    /// </summary>
    private void StartLockpickingMinigame()
    {
        if (LockpickMinigame.Instance == null)
        {
            try
            {
                new LockpickMinigame();
                Wait(100);
            }
            catch (System.Exception ex)
            {
                ShowDebugNotification($"Failed to create lockpick minigame: {ex.Message}");
                StartFallbackLockpicking();
                return;
            }
        }

        if (LockpickMinigame.Instance == null)
        {
            ShowDebugNotification("Lockpick minigame instance is null, using fallback.");
            StartFallbackLockpicking();
            return;
        }

        // Old subscribers are cleared before adding these, so a second attempt does not subscribe
        // the handlers twice and fire them twice.
        LockpickMinigame.Instance.ClearResultHandlers();
        LockpickMinigame.Instance.OnSuccess += OnLockpickSuccess;
        LockpickMinigame.Instance.OnFailure += OnLockpickFailure;

        _minigameActive = true;
        _state = EscapeState.Lockpicking;
        StartLockpickAnimation();
        // One frame passes first, so the Context press that opened the minigame is not read as a pick.
        Wait(0);

        try
        {
            LockpickMinigame.Instance.Start();
        }
        catch (System.Exception ex)
        {
            // If Start throws, the fallback runs with the handlers still attached and the state
            // already set to Lockpicking.
            ShowDebugNotification($"Failed to start lockpick minigame: {ex.Message}");
            StartFallbackLockpicking();
        }
    }

    /// <summary>
    /// Blocks this script for 3 seconds, then succeeds when NextDouble is below 0.8; for example,
    /// 0.75 unlocks the door and 0.85 breaks the pick.
    /// </summary>
    private void StartFallbackLockpicking()
    {
        _minigameActive = true;
        _state = EscapeState.Lockpicking;
        StartLockpickAnimation();

        Wait(3000);

        if (_rng.NextDouble() < 0.8)
        {
            OnLockpickSuccess();
        }
        else
        {
            OnLockpickFailure();
        }
    }

    /// <summary>
    /// Polls the dictionary up to 50 times with 10 ms waits. If it still isn't loaded, it requests
    /// the fallback dictionary and plays its "base" clip even if that load did not finish within
    /// its own 50 polls. The flag stays true unless an exception is thrown.
    /// </summary>
    private void StartLockpickAnimation()
    {
        Ped player = Game.Player.Character;
        _playingLockpickAnim = true;

        try
        {
            GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, LockpickDict);

            int timeout = 0;
            while (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, LockpickDict) && timeout < 50)
            {
                Wait(10);
                timeout++;
            }

            // A count below 50 means the loop ended because the dictionary loaded.
            if (timeout < 50)
            {
                GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, LockpickDict, LockpickAnim, 8.0f, -8.0f, -1, 1, 0, false, false, false);
            }
            else
            {
                ShowDebugNotification("Lockpick animation failed to load, using neutral crouch fallback.");
                GTA.Native.Function.Call(GTA.Native.Hash.REQUEST_ANIM_DICT, LockpickFallbackDict);

                int fallbackTimeout = 0;
                while (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, LockpickFallbackDict) && fallbackTimeout < 50)
                {
                    Wait(10);
                    fallbackTimeout++;
                }

                GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, LockpickFallbackDict, "base", 8.0f, -8.0f, -1, 1, 0, false, false, false);
            }
        }
        catch (System.Exception ex)
        {
            ShowDebugNotification($"Animation error: {ex.Message}");
            _playingLockpickAnim = false;
        }
    }

    /// <summary>
    /// Runs each tick in Lockpicking and replays the primary clip if it stopped. It only acts while
    /// the primary dictionary is loaded, so when the fallback clip is playing nothing is reissued.
    /// </summary>
    private void MaintainLockpickAnimation()
    {
        if (!_playingLockpickAnim) return;

        Ped player = Game.Player.Character;
        if (player?.Exists() != true) return;

        if (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_ENTITY_PLAYING_ANIM, player, LockpickDict, LockpickAnim, 3) &&
            GTA.Native.Function.Call<bool>(GTA.Native.Hash.HAS_ANIM_DICT_LOADED, LockpickDict))
        {
            GTA.Native.Function.Call(GTA.Native.Hash.TASK_PLAY_ANIM, player, LockpickDict, LockpickAnim, 8.0f, -8.0f, -1, 1, 0, false, false, false);
        }
    }

    private void StopLockpickAnimation()
    {
        if (_playingLockpickAnim)
        {
            Ped player = Game.Player.Character;
            GTA.Native.Function.Call(GTA.Native.Hash.CLEAR_PED_TASKS, player);
            _playingLockpickAnim = false;
        }
    }

    /// <summary>
    /// Marks the escape run as started before BeginEscapeRun and the queued unlock. Cleanup then
    /// keeps the sentence timers paused through the armory phase.
    /// </summary>
    private void OnLockpickSuccess()
    {
        _minigameActive = false;
        StopLockpickAnimation();
        _escapeAttempted = true;
        _escapeRunStarted = true;
        CustodyManager.Instance?.BeginEscapeRun();
        PrisonSystem.Instance?.BeginEscapeRun();
        CellDoorLock.Unlock();
        StartEscapeSequence();
    }

    /// <summary>
    /// Adds 10 to the PrisonSystem timer and 60 to the CustodyManager timer, resumes both, and
    /// returns to Idle; _escapeAttempted keeps this arrest from trying again.
    /// </summary>
    private void OnLockpickFailure()
    {
        _minigameActive = false;
        StopLockpickAnimation();
        _escapeAttempted = true;

        if (PrisonSystem.Instance != null)
        {
            PrisonSystem.Instance.IncreaseTimer(10);
        }
        if (CustodyManager.Instance != null)
        {
            CustodyManager.Instance.IncreaseTimer(60);
        }

        MessageHub.ShowNotification("~r~Lockpick broke.~s~ Your sentence was increased.");

        ResumeJailTimer();
        RemoveDoorBlip();
        RemoveArmoryBlip();
        _state = EscapeState.Idle;
    }

    private void StartEscapeSequence()
    {
        RemoveDoorBlip();
        CreateArmoryBlip();
        _state = EscapeState.RetrievingArmory;

        MessageHub.ShowHelp("Retrieve your belongings from the armory.", 4000, true);

        SpawnDuffleBag();
    }

    /// <summary>
    /// Returns silently if the model is missing or doesn't load within the 2000 ms request.
    /// CheckArmoryRetrieval then uses ArmoryPos, so the escape can still finish without the bag.
    /// </summary>
    private void SpawnDuffleBag()
    {
        if (!DuffleBagModel.IsInCdImage || !DuffleBagModel.IsValid)
            return;

        DuffleBagModel.Request(2000);
        if (!DuffleBagModel.IsLoaded)
            return;

        _duffleBagProp = World.CreateProp(DuffleBagModel, ArmoryPos, true, true);
        if (_duffleBagProp == null || !_duffleBagProp.Exists())
        {
            MessageHub.ShowNotification("Failed to spawn armory bag.");
            return;
        }
        _duffleBagProp.Rotation = new Vector3(0, 0, 270.935f);
        _duffleBagProp.IsCollisionEnabled = true;
        _duffleBagProp.IsPositionFrozen = true;
    }

    private void CheckArmoryRetrieval()
    {
        Ped player = Game.Player.Character;
        // Uses the bag's live position when it exists, otherwise the fixed armory point.
        Vector3 armoryLocation = _duffleBagProp?.Exists() == true ? _duffleBagProp.Position : ArmoryPos;
        float distToArmory = player.Position.DistanceTo(armoryLocation);

        if (distToArmory < 2.0f)
        {
            if (DateTime.UtcNow >= _nextHelpUtc)
            {
                MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to retrieve your belongings", 4000, true);
                _nextHelpUtc = DateTime.UtcNow.AddSeconds(2.0);
            }

            if (Game.IsControlJustPressed(GTA.Control.Context))
            {
                RetrieveArmory();
            }
        }
    }

    /// <summary>
    /// Stars are 3 plus up to 2 for earlier warrants: 0 earlier gives 3, 1 gives 4, and 2 or more
    /// gives 5. The counter then increases for the next escape.
    /// </summary>
    private void IssueWarrant()
    {
        int baseWanted = 3;
        int escapeBonus = Math.Min(_previousEscapeAttempts, 2);
        int totalWanted = baseWanted + escapeBonus;
        totalWanted = Math.Min(totalWanted, 5);
        BCPlusIntegration.ApplyWantedLevel(totalWanted, 5, true);
        _previousEscapeAttempts++;
    }

    public void ResetEscapeAttempts()
    {
        _previousEscapeAttempts = 0;
    }

    /// <summary>
    /// Fades out and blocks until the screen is dark, then deletes the bag and restores clothes and
    /// weapons. It clears invincibility, issues the warrant and finishes both escape runs.
    /// Cleanup(false) leaves the timers alone because custody is over.
    /// </summary>
    private void RetrieveArmory()
    {
        FadeOutAndWait();

        _duffleBagProp?.Delete();
        _duffleBagProp = null;

        ClothesManager.Restore(Game.Player.Character);
        PlayerInventoryManager.RestoreSavedWeapons(Game.Player.Character);
        Game.Player.Character.IsInvincible = false;

        IssueWarrant();

        RemoveArmoryBlip();
        CustodyManager.Instance?.FinishEscapeRun();
        PrisonSystem.Instance?.FinishEscapeRun();
        Cleanup(false);

        Wait(500);
        FadeIn();
        GTA.Native.Function.Call(GTA.Native.Hash.PLAY_SOUND_FRONTEND, -1, "Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
        MessageHub.ShowMissionPassed("Jailbreak", 7000, "You escaped custody.", Color.Gold);
        MessageHub.ShowNotification("~g~You broke out of the police station.");
        // Falls back to 2 stars when no CustodyManager exists.
        int starsAtRelease = CustodyManager.Instance?.LastArrestStars ?? 2;
        BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.JailEscape, starsAtRelease);
    }

    /// <summary>
    /// Resumes the sentence timer only if no escape run has started; after a successful pick the
    /// escape is already past the jail phase.
    /// </summary>
    public void Cleanup()
    {
        Cleanup(!_escapeRunStarted);
    }

    /// <summary>
    /// Returns to Idle and removes every blip, the bag and the animation; the timers are resumed
    /// only when asked.
    /// </summary>
    private void Cleanup(bool resumeSentenceTimer)
    {
        RemoveDoorBlip();
        RemoveArmoryBlip();
        _duffleBagProp?.Delete();
        _duffleBagProp = null;
        StopLockpickAnimation();
        _state = EscapeState.Idle;
        _playingLockpickAnim = false;
        _escapeRunStarted = false;
        if (resumeSentenceTimer) ResumeJailTimer();
    }

    /// <summary>
    /// Cleanup runs first, while the old escape flags still decide whether the timers resume. The
    /// lockpick chance is a percentage, so a setting of 25 gives NextDouble below 0.25. ForceLock
    /// tries to lock the door now, and the door's own tick retries while the lock stays queued.
    /// </summary>
    public void ResetForNewArrest()
    {
        Cleanup();
        _escapeAttempted = false;
        _hasLockpick = _rng.NextDouble() < ModSettings.DefaultLockpickChancePercent / 100f;
        _minigameActive = false;
        _escapeRunStarted = false;
        _nextHelpUtc = DateTime.MinValue;
        _jailTimerPaused = false;
        CellDoorLock.ForceLock();
        CellDoorLock.Lock();
    }

    private static void ShowDebugNotification(string message)
    {
        // Diagnostic notifications are suppressed.
    }

    private static void FadeOut() => GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_OUT, 500);
    private static void FadeIn() => GTA.Native.Function.Call(GTA.Native.Hash.DO_SCREEN_FADE_IN, 800);
    /// <summary>
    /// Waits one frame at a time until the 500 ms fade-out has fully finished.
    /// </summary>
    private static void FadeOutAndWait()
    {
        FadeOut();
        while (!GTA.Native.Function.Call<bool>(GTA.Native.Hash.IS_SCREEN_FADED_OUT)) Wait(0);
    }
}
