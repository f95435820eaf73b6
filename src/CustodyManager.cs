/*
 * Runs one arrest from booking to release as a state machine that other scripts drive through the
 * static Instance. BookPlayer picks a path by star count: a timed cell stay, a community service
 * job, or a trial whose verdict leads to a prison hand-off or to release. OnTick runs on every
 * tick. While Jailed it keeps the cell door locked and the countdown running, and once the state
 * becomes Release it calls DoRelease, which undoes the teleport, door locks, outfit, weapons and
 * timer bar. The escape system pauses, extends or ends a jail stay through the public timer and
 * escape-run methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using LemonUI.TimerBars;
using static GTA.Native.Function;

public class CustodyManager : Script
{
    public static CustodyManager Instance { get; private set; }
    public int LastArrestStars => _lastArrestStars;
    /// <summary>
    /// Idle means no custody. AwaitPrison is set after a guilty verdict, and the next BookPlayer
    /// treats it like Idle. Release is a one-tick marker that OnTick turns into a DoRelease call.
    /// </summary>
    private enum State { Idle, Jailed, Community, AwaitTrial, AwaitPrison, Release }
    private State _state = State.Idle;
    public bool IsInCustody => _state != State.Idle;
    private readonly Random _rng = new Random();
    /// <summary>
    /// Inclusive range of whole numbers. Random adds 1 to Max because Random.Next excludes its
    /// upper bound, so Jail1 yields 60 through 90.
    /// </summary>
    private struct Range
    {
        public readonly int Min, Max;
        public Range(int min, int max) { Min = min; Max = max; }
        public int Random(Random r) => r.Next(Min, Max + 1);
    }
    private static readonly Range Jail1 = new Range(60, 90);
    /// <summary>
    /// Prison sentence ranges in game-months, chosen by the arrest's star count in
    /// StartPrisonByWantedLevel.
    /// </summary>
    private static readonly Range P6_8 = new Range(6, 8);
    private static readonly Range P10_12 = new Range(10, 12);
    private static readonly Range P18_24 = new Range(18, 24);
    /// <summary>
    /// Wall-clock release moment. The countdown is recomputed from it on every tick rather than
    /// decremented, and IncreaseTimer moves it.
    /// </summary>
    private DateTime _releaseUtc;
    private bool _timerPaused = false;
    private int _jailTotal;
    private readonly ObjectPool _pool = new ObjectPool();
    private readonly TimerBarCollection _bars = new TimerBarCollection();
    private TimerBar _timerBar;
    private static readonly Vector3 CellPos = new Vector3(459.6233f, -994.4921f, 24.91f);
    private static readonly Vector3 ReleasePos = new Vector3(444.657f, -983.695f, 30.69f);
    /// <summary>
    /// While true, OnTick disables the combat controls on every tick.
    /// </summary>
    private bool _controlsLocked;
    private CommunityServiceJob _job;
    private int _lastArrestStars = 1;
    /// <summary>
    /// Records a door's state before LockNearbyDoors touched it, so UnlockNearbyDoors can put back
    /// only what it changed.
    /// </summary>
    private struct LockedDoor
    {
        public readonly int Hash;
        public readonly Vector3 Pos;
        public readonly bool WasLocked;
        public readonly float Heading;
        public LockedDoor(int hash, Vector3 pos, bool wasLocked, float heading)
        {
            Hash = hash;
            Pos = pos;
            WasLocked = wasLocked;
            Heading = heading;
        }
    }
    private readonly List<LockedDoor> _lockedDoors = new List<LockedDoor>();
    private const float DoorLockRadius = 15f;
    private static readonly bool DebugDoorScan = false;
    /// <summary>
    /// The timer bar collection is added to the pool so that processing the pool on each tick draws
    /// the bars.
    /// </summary>
    public CustodyManager()
    {
        Instance = this;
        _pool.Add(_bars);
        Tick += OnTick;
        Interval = 0;
    }

    /// <summary>
    /// The call is ignored while any custody other than AwaitPrison is running, so a second arrest
    /// during a jail stay, community service or trial is dropped. The stored star count is clamped
    /// to 1–5, but the switch uses the raw argument, so a value outside 1–5 starts nothing and
    /// leaves the state Idle.
    /// </summary>
    public void BookPlayer(int stars)
    {
        if (_state == State.AwaitPrison) _state = State.Idle;
        if (_state != State.Idle) return;

        _lastArrestStars = Math.Max(1, Math.Min(5, stars));
        switch (stars)
        {
            case 1:
                StartRandomJail(Jail1);
                break;
            case 2:
                if (ModSettings.CommunityServiceEnabled) StartCommunity(); else StartRandomJail(Jail1);
                break;
            // With three stars and community service enabled, roughly one arrest in five gets
            // community service; the rest go to trial.
            case 3:
                if (ModSettings.CommunityServiceEnabled && _rng.NextDouble() < 0.20)
                    StartCommunity();
                else
                    HandOffToTrial();
                break;
            case 4:
            case 5:
                HandOffToTrial();
                break;
        }
    }

    /// <summary>
    /// Outfit and weapons are saved before stripping so DoRelease can restore them. The bar starts
    /// at the full sentence, e.g. 75 seconds shows as 01:15.
    /// </summary>
    private void StartRandomJail(Range secRange)
    {
        ClothesManager.SaveCurrent(Game.Player.Character);
        PlayerInventoryManager.SaveCurrentWeapons(Game.Player.Character, strip: true);
        ClothesManager.EquipPrisonJumpsuit(Game.Player.Character);

        _state = State.Jailed;
        _jailTotal = secRange.Random(_rng);
        _releaseUtc = DateTime.UtcNow.AddSeconds(_jailTotal);

        TeleportToCell();
        LockNearbyDoors();
        CellDoorLock.Lock();
        JailEscapeSystem.Instance?.ResetForNewArrest();
        CellDoorLock.Lock();

        _timerBar = new TimerBar("Jail time", $"{TimeSpan.FromSeconds(_jailTotal):mm\\:ss}");
        _bars.Add(_timerBar);

        // Controls stay locked until DoRelease, BeginEscapeRun or FinishEscapeRun clears the flag.
        _controlsLocked = true;
        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the jail menu.", 4000, sound: false);
    }

    /// <summary>
    /// While paused it returns at once, so neither the bar text nor the menu key is handled. The
    /// release time is not shifted by a pause, so wall-clock time spent paused still counts toward
    /// it.
    /// </summary>
    private void UpdateJailTimer()
    {
        if (_timerPaused) return;

        double remaining = (_releaseUtc - DateTime.UtcNow).TotalSeconds;
        // Reaching zero only sets Release. OnTick's Release check runs later in the same tick and
        // calls DoRelease.
        if (remaining <= 0)
        {
            _state = State.Release;
            return;
        }

        if (_timerBar != null)
        {
            _timerBar.Info = $"{TimeSpan.FromSeconds(remaining):mm\\:ss}";
        }

        // During an active escape the bar keeps counting, but the menu key is ignored.
        if (JailEscapeSystem.Instance != null && JailEscapeSystem.Instance.IsEscapeActive())
            return;

        if (!CustodyMenus.JailMenuOpen && Game.IsControlJustPressed(Control.Context))
            OpenJailMenu();
    }

    /// <summary>
    /// The menu gets the price function so it can show the current bail. On selection the price is
    /// read again and checked against the player's money; if the player can't afford it, they stay
    /// jailed.
    /// </summary>
    private void OpenJailMenu()
    {
        CustodyMenus.ShowJailMenu(GetJailBailPrice, choice =>
        {
            if (choice == CustodyMenus.JailChoice.BailOut)
            {
                int bail = GetJailBailPrice();
                if (Game.Player.Money >= bail)
                {
                    Game.Player.Money -= bail;
                    MessageHub.ShowNotification("Bail paid – you're free!");
                    _state = State.Release;
                }
                else MessageHub.ShowNotification("You can't afford bail.");
            }
            else if (choice == CustodyMenus.JailChoice.Escape)
            {
                if (!ModSettings.JailEscapeEnabled)
                {
                    MessageHub.ShowNotification("Jail escape is disabled in settings.");
                    return;
                }

                // A second escape attempt in the same arrest does nothing here.
                if (JailEscapeSystem.Instance != null && JailEscapeSystem.Instance.HasEscapeBeenAttempted())
                {
                    return;
                }

                JailEscapeSystem.Instance?.StartEscapeMission();
            }
        });
    }

    /// <summary>
    /// Ends custody after an escape run by clearing the state, the timer bar, any job and the doors
    /// locked at booking. Unlike DoRelease, it does not move the player or restore the saved outfit
    /// and weapons.
    /// </summary>
    public void FinishEscapeRun()
    {
        _state = State.Idle;
        _controlsLocked = false;
        _timerPaused = false;
        Game.Player.Character.IsInvincible = false;

        if (_timerBar != null)
        {
            _bars.Remove(_timerBar);
            _timerBar = null;
        }
        _job?.Stop();
        _job = null;
        UnlockNearbyDoors();
    }

    /// <summary>
    /// Starts the run but stays in the Jailed state. Controls are freed, the bar is removed and the
    /// timer is paused, so UpdateJailTimer returns early until ResumeTimer or FinishEscapeRun.
    /// </summary>
    public void BeginEscapeRun()
    {
        _controlsLocked = false;
        _timerPaused = true;
        Game.Player.Character.IsInvincible = false;
        if (_timerBar != null)
        {
            _bars.Remove(_timerBar);
            _timerBar = null;
        }
    }

    public void PauseTimer()
    {
        _timerPaused = true;
    }

    public void ResumeTimer()
    {
        _timerPaused = false;
    }

    /// <summary>
    /// A negative value shortens the stay. The change shows on the next tick because the remaining
    /// time is always recomputed from _releaseUtc.
    /// </summary>
    public void IncreaseTimer(int seconds)
    {
        _releaseUtc = _releaseUtc.AddSeconds(seconds);
    }

    /// <summary>
    /// Moves the player, invincible, to a fixed spot. The job's Finished event sets Release, and
    /// OnTick then runs DoRelease.
    /// </summary>
    private void StartCommunity()
    {
        _state = State.Community;

        Ped p = Game.Player.Character;
        p.Position = new Vector3(115.7321f, -1076.141f, 29.188f);
        p.Heading = -14.0477f;
        p.IsInvincible = true;

        _job = new CommunityServiceJob();
        _job.Finished += () => { _state = State.Release; };
        _job.Start();
    }

    /// <summary>
    /// The state stays AwaitTrial until the trial's callback fires; OnTick does nothing for that
    /// state in the meantime.
    /// </summary>
    private void HandOffToTrial()
    {
        _state = State.AwaitTrial;
        Trial.Start(_lastArrestStars, guilty =>
        {
            if (guilty)
                StartPrisonByWantedLevel();
            else
                _state = State.Release;
        });
    }

    /// <summary>
    /// Five stars gives 18–24 months, four gives 10–12, and any other value 6–8. The months are
    /// multiplied by 30 before the hand-off, e.g. 7 months becomes 210.
    /// </summary>
    private void StartPrisonByWantedLevel()
    {
        Range sentenceRange;
        switch (_lastArrestStars)
        {
            case 5:
                sentenceRange = P18_24;
                break;
            case 4:
                sentenceRange = P10_12;
                break;
            default:
                sentenceRange = P6_8;
                break;
        }

        int months = sentenceRange.Random(_rng);
        MessageHub.ShowNotification($"Prison sentence: {months} game-months.");

        PrisonSystem.Instance?.SendToPrison(months * 30);
        // Set after the hand-off; OnTick does nothing in this state, and the end of the prison term
        // (or a new BookPlayer) resets it.
        _state = State.AwaitPrison;
    }

    /// <summary>
    /// Prices follow the clamped star count, so the default branch covers only five stars.
    /// </summary>
    private int GetJailBailPrice()
    {
        switch (_lastArrestStars)
        {
            case 1: return 1000;
            case 2: return 5000;
            case 3: return 15000;
            case 4: return 25000;
            default: return 50000;
        }
    }

    /// <summary>
    /// The Release check comes last, so a Release set earlier in the same tick, by the job or the
    /// jail timer, is handled at once.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        _pool.Process();
        _job?.Tick();

        if (_controlsLocked) DisableCombatControls();

        if (_state == State.Jailed)
        {
            if (JailEscapeSystem.Instance == null || !JailEscapeSystem.Instance.IsEscapeActive())
                CellDoorLock.Lock();
            UpdateJailTimer();
        }

        if (_state == State.Release) DoRelease();
    }

    /// <summary>
    /// The state is cleared before the blocking fades so the Release branch does not run again.
    /// Script.Wait yields until the screen is black, so the teleport and cleanup happen out of
    /// sight. If HasActiveWarrant reports true after the fade-in, a bounty is placed with the
    /// Warrant trigger.
    /// </summary>
    private void DoRelease()
    {
        _state = State.Idle;
        _controlsLocked = false;

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        Ped p = Game.Player.Character;
        p.Position = ReleasePos;
        p.IsInvincible = false;

        if (_timerBar != null)
        {
            _bars.Remove(_timerBar);
            _timerBar = null;
        }
        _job?.Stop();
        _job = null;
        JailEscapeSystem.Instance?.Cleanup();
        UnlockNearbyDoors();

        ClothesManager.Restore(Game.Player.Character);
        PlayerInventoryManager.RestoreSavedWeapons(Game.Player.Character);

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);

        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Mission_Pass_Notify", "DLC_HEISTS_GENERAL_FRONTEND_SOUNDS");
        MessageHub.ShowMissionPassed("Released", 7000, string.Empty, Color.Red);

        if (BCPlusIntegration.HasActiveWarrant())
            BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.Warrant, 1);
    }

    private void TeleportToCell()
    {
        Ped p = Game.Player.Character;
        p.Position = CellPos;
        p.Heading = 180f;
        p.IsInvincible = true;
    }

    /// <summary>
    /// Scans props within 15 units of the cell whose model name contains "door" or "gate". For each
    /// one it reads the lock state and heading from the game and locks it if it was unlocked. A
    /// prop whose hash and position, within 0.1 units, are already listed is skipped. The list is
    /// cleared first, so only the latest booking's doors are reverted.
    /// </summary>
    private void LockNearbyDoors()
    {
        _lockedDoors.Clear();

        foreach (Prop prop in World.GetNearbyProps(CellPos, DoorLockRadius))
        {
            string modelName = prop.Model.ToString().ToLowerInvariant();
            if (!modelName.Contains("door") && !modelName.Contains("gate")) continue;

            int hash = prop.Model.Hash;
            Vector3 pos = prop.Position;

            var outLocked = new OutputArgument();
            var outHeading = new OutputArgument();
            Function.Call(Hash.GET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
                hash, pos.X, pos.Y, pos.Z, outLocked, outHeading);

            bool wasLocked = outLocked.GetResult<bool>();
            float heading = outHeading.GetResult<float>();

            bool alreadyTracked = _lockedDoors.Exists(d => d.Hash == hash && d.Pos.DistanceToSquared(pos) < 0.01f);
            if (alreadyTracked) continue;

            if (!wasLocked)
            {
                Function.Call(Hash.SET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
                    hash, pos.X, pos.Y, pos.Z, true, heading, 1);
            }

            _lockedDoors.Add(new LockedDoor(hash, pos, wasLocked, heading));

            if (DebugDoorScan)
                GTA.UI.Screen.ShowSubtitle($"Locked {hash:X} @ {pos} (wasLocked={wasLocked})", 2500);
        }

        if (DebugDoorScan)
            GTA.UI.Notification.Show($"LockNearbyDoors: {_lockedDoors.Count} doors processed", false);
    }

    /// <summary>
    /// Puts back the doors LockNearbyDoors locked; doors that were already locked stay locked.
    /// </summary>
    private void UnlockNearbyDoors()
    {
        foreach (LockedDoor door in _lockedDoors)
            if (!door.WasLocked)
                Function.Call(Hash.SET_STATE_OF_CLOSEST_DOOR_OF_TYPE,
                    door.Hash, door.Pos.X, door.Pos.Y, door.Pos.Z, false, door.Heading, 1);
        // Clearing the list makes a repeated unlock call do nothing.
        _lockedDoors.Clear();
    }

    /// <summary>
    /// Disabling a control lasts only for the current frame, so OnTick repeats this on every tick
    /// while controls are locked.
    /// </summary>
    private static void DisableCombatControls()
    {
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 24, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 257, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 263, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 264, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 25, true);
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 142, true);
    }
}
