/*
 * Runs the player's jail stay as a state machine that moves between Idle, serving a sentence,
 * community service and an escape run. SendToPrison fades the screen, saves and strips weapons,
 * locks the player in the cell, suppresses police and switches to a fixed camera with the HUD
 * hidden. While serving, the per-frame tick keeps that view, locks controls, opens the prison menu
 * on the context key and counts the sentence down in game minutes. Bail, completed community
 * service and the end of the countdown all go through FinishSentence, which undoes the prison
 * setup and restores clothes and weapons. The escape paths undo the same setup through
 * RestoreFreePlayerState, and a failed escape returns the player to the cell with extra time.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

/// <summary>
/// Prison state machine: jail sentence, bail, community service and the transport escape.
/// - Weapons are saved on jail and restored on release.
/// - Wanted level fully suppressed while serving, restored on release.
/// </summary>
public class PrisonSystem : Script
{
    /// <summary>
    /// Singleton handle for other scripts; the constructor throws if a second instance is created,
    /// and Interval 0 makes OnTick run every frame.
    /// </summary>
    public static PrisonSystem Instance { get; private set; }

    public PrisonSystem()
    {
        if (Instance != null) throw new Exception("PrisonSystem already exists");
        Instance = this;
        Tick += OnTick;
        Interval = 0;
    }

    /// <summary>
    /// Idle and EscapeInProgress make OnTick do nothing; CommunityService hands each tick to the
    /// job.
    /// </summary>
    private enum PrisonState
    {
        Idle,
        ServingSentence,
        CommunityService,
        EscapeInProgress
    }

    // ============================
    // Positions
    // ============================
    private static readonly Vector3 PrisonCamPos  = new Vector3(1877.721f, 2629.291f, 45.672f);
    private static readonly Vector3 PrisonCamRot  = new Vector3(0f, 0f, 129.221f);
    private static readonly Vector3 CellSpawnPos  = new Vector3(1827.870f, 2545.229f, 45.881f);
    private static readonly Vector3 ReleasePos    = new Vector3(1852.465f, 2586.561f, 45.672f);

    /// <summary>
    /// One game minute per millisecond of real time, so at about 60 fps a frame adds roughly 16
    /// minutes and a sentence day (1440 minutes) passes in about 1.44 real seconds.
    /// </summary>
    private const float RealSecPerGameMinute = 0.001f;

    // ============================
    // State
    // ============================
    private PrisonState _state = PrisonState.Idle;

    /// <summary>
    /// _daysTotal is only read by GetDebugStatus; _daysLeft drives the countdown, the bail fee and
    /// the display.
    /// </summary>
    private int _daysTotal;
    private int _daysLeft;

    /// <summary>
    /// Time already elapsed within the current sentence day, with hours kept in 0–23 and minutes in
    /// 0–59; the display shows 24 - _hourAccum hours left.
    /// </summary>
    private int _hourAccum;
    private int _minAccum;

    private bool  _timerPaused = false;
    private float _realAccum;         // real-seconds accumulator driving the game-minute tick

    private Camera _extCam;
    /// <summary>
    /// Max wanted level captured in EnterPrisonView and written back by RestorePoliceState.
    /// </summary>
    private int    _prevMaxWanted = 5;
    private bool   _policeIgnored;
    private bool   _hudHidden;

    private CommunityServiceJob _communityServiceJob;

    /// <summary>
    /// Controls disabled while in the cell, including look and camera inputs, so the fixed view
    /// cannot be moved.
    /// </summary>
    private readonly Control[] _lockMove = new[]
    {
        Control.MoveLeftRight, Control.MoveUpDown,
        Control.Sprint, Control.Jump, Control.Attack, Control.Aim, Control.Cover,
        Control.LookLeftRight, Control.LookUpDown,
        Control.VehicleMoveLeftRight, Control.VehicleMoveUpDown,
        Control.NextCamera, Control.Phone, Control.SelectWeapon
    };

    // ============================
    // Public API
    // ============================
    public void SendToPrison(int days)
    {
        // Calls made while already in custody are ignored; the days value is clamped so that zero
        // or a negative count still gives one day.
        if (_state != PrisonState.Idle) return;

        _state       = PrisonState.ServingSentence;
        _daysTotal   = Math.Max(1, days);
        _daysLeft    = _daysTotal;
        _hourAccum   = 0;
        _minAccum    = 0;
        _realAccum   = 0f;
        _timerPaused = false;
        // The fade-out loop yields with Script.Wait(0) until the screen is fully black, so the
        // teleport and camera switch happen out of view.
        JailEscapeSystem.Instance?.ResetForNewArrest();

        // Fade out, teleport to prison cell, fade in.
        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        PlacePlayerInPrisonCell();
        EnterPrisonView();

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);

        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the prison menu.", 4000, true);
    }

    public void PauseTimer()
    {
        // Only sets a flag; the accumulators keep their values, so resuming continues from the
        // same point.
        _timerPaused = true;
    }

    public void ResumeTimer()
    {
        _timerPaused = false;
    }

    /// <summary>
    /// Extends the sentence by borrowing from the elapsed counters. For example, 1500 minutes with
    /// _hourAccum 0 gives one whole day plus 60 minutes. The hours counter drops to -1, borrows to
    /// 23 and adds another day, so the player has 1 hour plus the remaining full days left: 25
    /// hours more in total.
    /// </summary>
    public void IncreaseTimer(int minutes)
    {
        _daysLeft += minutes / 1440;
        int remainder = minutes % 1440;
        _hourAccum -= remainder / 60;
        _minAccum -= remainder % 60;

        // One borrow is enough here, because the remainder's minutes are below 60 and _minAccum
        // starts in 0–59.
        if (_minAccum < 0)
        {
            _minAccum += 60;
            _hourAccum -= 1;
        }

        // The hour borrow also fits in one step, since at most 24 hours are subtracted from a
        // value in 0–23.
        if (_hourAccum < 0)
        {
            _hourAccum += 24;
            _daysLeft += 1;
        }
    }

    /// <summary>
    /// Ends an escape as a free player: no release teleport and no weapon or clothes restore,
    /// unlike FinishSentence.
    /// </summary>
    public void FinishEscapeRun()
    {
        MessageHub.HideSentenceTimer(false);
        _state = PrisonState.Idle;
        _timerPaused = false;
        RestoreFreePlayerState();
        CustodyManager.Instance?.FinishEscapeRun();
    }

    /// <summary>
    /// The timer is paused and hidden before the camera and control locks are released, so OnTick,
    /// which returns on EscapeInProgress, stops counting down.
    /// </summary>
    public void BeginEscapeRun()
    {
        _state = PrisonState.EscapeInProgress;
        _timerPaused = true;
        MessageHub.HideSentenceTimer(true);
        SurrenderMechanic.Instance?.ResetForExternalCustodyFlow();
        ExitPrisonView();
        RestoreFreePlayerState();
    }

    /// <summary>
    /// Police state is restored before IncreaseTimer and EnterPrisonView, so EnterPrisonView reads
    /// the wanted level that RestorePoliceState has just put back.
    /// </summary>
    public void ReturnToPrisonAfterFailedEscape(int extraMinutes)
    {
        PrisonTransportEscapeController.Instance?.Cleanup();
        RestorePoliceState();
        SurrenderMechanic.Instance?.ResetForExternalCustodyFlow();
        IncreaseTimer(extraMinutes);
        _state = PrisonState.ServingSentence;
        _timerPaused = false;

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        PlacePlayerInPrisonCell();
        EnterPrisonView();

        // The timer is redrawn while the screen is black, so it already shows the penalty when the
        // view fades in.
        MessageHub.ShowOrUpdateSentenceTimer(_daysLeft, 24 - _hourAccum);

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);

        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the prison menu.", 4000, true);
    }

    /// <summary>
    /// Undoes the cell restrictions, the prison camera and the police suppression, but does not
    /// change weapons, clothes or position.
    /// </summary>
    private void RestoreFreePlayerState()
    {
        Ped p = Game.Player.Character;
        p.IsInvincible = false;
        p.IsPositionFrozen = false;
        SetPrisonControlsLocked(false);
        ExitPrisonView();
        RestorePoliceState();
    }

    // ============================
    // Tick
    // ============================
    private void OnTick(object sender, EventArgs e)
    {
        // During community service with no job, the method falls through, applies the camera and
        // HUD settings again, and then returns at the state check below.
        if (_state == PrisonState.Idle) return;
        if (_state == PrisonState.EscapeInProgress) return;
        if (_state == PrisonState.CommunityService && _communityServiceJob != null)
        {
            _communityServiceJob.Tick();
            return;
        }

        // Keep the locked external camera alive every frame.
        if (_extCam != null)
        {
            // The fixed camera and hidden HUD are applied again every frame while the flags are
            // set.
            World.RenderingCamera = _extCam;
            Function.Call(Hash.RENDER_SCRIPT_CAMS, true, false, 0, true, true);
        }
        if (_hudHidden)
        {
            Function.Call(Hash.DISPLAY_HUD, false);
            Function.Call(Hash.DISPLAY_RADAR, false);
        }

        // An active jail-escape sequence from JailEscapeSystem stops both the control lock and the
        // countdown.
        if (_state != PrisonState.ServingSentence || (JailEscapeSystem.Instance != null && JailEscapeSystem.Instance.IsEscapeActive())) return;

        // Disabling a control lasts only one frame, so the lock is reapplied each tick.
        SetPrisonControlsLocked(true);

        // Open menu (E = INPUT_CONTEXT)
        if (!CustodyMenus.PrisonMenuOpen && Game.IsControlJustPressed(Control.Context))
        {
            OpenPrisonMenu();
        }

        // Advance the sentence timer by one game minute per RealSecPerGameMinute of real time.
        if (!_timerPaused)
        {
            _realAccum += Game.LastFrameTime;
            // The loop spends all the whole minutes that have built up in this frame, and the
            // fraction carries over to the next frame.
            while (_realAccum >= RealSecPerGameMinute)
            {
                _realAccum -= RealSecPerGameMinute;

                // The game clock moves one minute for each sentence minute.
                Function.Call(Hash.ADD_TO_CLOCK_TIME, 0, 1, 0);
                _minAccum += 1;

                if (_minAccum >= 60)
                {
                    _minAccum = 0;
                    _hourAccum += 1;
                    if (_hourAccum >= 24)
                    {
                        _hourAccum = 0;
                        _daysLeft -= 1;
                        // The method returns after FinishSentence, so the display update below
                        // does not show a timer that has just been hidden.
                        if (_daysLeft <= 0)
                        {
                            FinishSentence();
                            return;
                        }
                    }
                }
            }
        }

        MessageHub.ShowOrUpdateSentenceTimer(_daysLeft, 24 - _hourAccum);
    }

    // ============================
    // Menus
    // ============================
    private void OpenPrisonMenu()
    {
        // The fee callback reads _daysLeft each time it is called, so the menu shows the current
        // price, for example 3000 for 3 days. If the player cannot pay, the state and timer stay
        // as they are.
        CustodyMenus.ShowPrisonMenu(() => _daysLeft * 1000, choice =>
        {
            if (choice == CustodyMenus.PrisonChoice.BailOut)
            {
                int fee = _daysLeft * 1000;
                if (Game.Player.Money >= fee)
                {
                    Game.Player.Money -= fee;
                    MessageHub.HideSentenceTimer(false);
                    MessageHub.ShowMissionPassed("Bail Paid", 7000);
                    FinishSentence();
                }
                else MessageHub.ShowNotification("You can’t afford the bail.");
            }
            else if (choice == CustodyMenus.PrisonChoice.CommunityService)
            {
                if (!ModSettings.CommunityServiceEnabled)
                {
                    MessageHub.ShowNotification("Community service is disabled in settings.");
                    return;
                }
                StartCommunityService();
            }
            else if (choice == CustodyMenus.PrisonChoice.Escape)
            {
                if (!ModSettings.PrisonEscapeEnabled)
                {
                    MessageHub.ShowNotification("Prison escape is disabled in settings.");
                    return;
                }
                StartPrisonEscape();
            }
        });
    }

    /// <summary>
    /// BeginEscapeRun runs first to drop the prison setup. If the ride fails to start,
    /// AbortPrisonEscapeStart puts the player back in the cell while the screen is still black.
    /// </summary>
    private void StartPrisonEscape()
    {
        BeginEscapeRun();

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        if (PrisonTransportEscapeController.Instance == null)
            new PrisonTransportEscapeController();

        if (!PrisonTransportEscapeController.Instance.StartRide())
        {
            MessageHub.ShowNotification("~r~Prison transport failed to spawn.");
            // The abort fades out again; because the screen is already black, its wait ends at
            // once.
            AbortPrisonEscapeStart();
            return;
        }

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);
        MessageHub.ShowHelp("Prison transport escape test started.", 4000, true);
    }

    // ============================
    // Community service
    // ============================
    private void StartCommunityService()
    {
        // Switching state first makes OnTick hand control to the job as soon as it is assigned;
        // until then the tick returns without counting.
        _state = PrisonState.CommunityService;
        MessageHub.HideSentenceTimer(false);

        ExitPrisonView();

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        Ped p = Game.Player.Character;
        p.Position = new Vector3(115.7321f, -1076.141f, 29.18800f);
        p.Heading  = -14.04770f;
        p.IsInvincible = false;
        p.IsPositionFrozen = false;
        RestorePoliceState();
        SetPrisonControlsLocked(false);

        _communityServiceJob = new CommunityServiceJob();
        // The handler stops and clears the job before FinishSentence, which checks for null, so
        // the job is stopped only once.
        _communityServiceJob.Finished += () =>
        {
            if (_communityServiceJob != null)
            {
                _communityServiceJob.Stop();
                _communityServiceJob = null;
            }
            FinishSentence();
        };
        _communityServiceJob.Start();

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);
    }

    /// <summary>
    /// This is the common release path for bail, community service and a sentence that has run out.
    /// The order is: clear the timer and transport, restore view, police and controls at the
    /// release point, then clothes, then weapons. The state is set to Idle only after the fade-in.
    /// </summary>
    private void FinishSentence()
    {
        MessageHub.HideSentenceTimer(false);
        // Cleanup is called on any existing transport controller, even if no escape was started.
        PrisonTransportEscapeController.Instance?.Cleanup();

        ExitPrisonView();

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);

        Ped p = Game.Player.Character;
        p.Position = ReleasePos;
        p.Heading  = 90f;
        p.IsInvincible = false;
        p.IsPositionFrozen = false;
        RestorePoliceState();
        SetPrisonControlsLocked(false);

        if (_communityServiceJob != null)
        {
            _communityServiceJob.Stop();
            _communityServiceJob = null;
        }

        ClothesManager.Restore(Game.Player.Character);
        // Restore weapons last, after the clothes restore.
        PlayerInventoryManager.RestoreSavedWeapons(Game.Player.Character);

        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);

        MessageHub.ShowMissionPassed("Sentence Served", 7000);
        _state = PrisonState.Idle;
        CustodyManager.Instance?.FinishEscapeRun();
    }

    public string GetDebugStatus()
    {
        return $"{_state} Days={_daysLeft}/{_daysTotal} TimerPaused={_timerPaused} HUDHidden={_hudHidden} PoliceIgnored={_policeIgnored} " +
               $"TransportCtrl={PrisonTransportEscapeController.Instance?.GetDebugStatus() ?? "not loaded"}";
    }

    // ============================
    // Internals
    // ============================
    private void PlacePlayerInPrisonCell()
    {
        // The player is frozen and invincible in the cell until one of the release paths turns
        // both off.
        Ped p = Game.Player.Character;
        p.Position = CellSpawnPos;
        p.Heading  = 172.510f;
        p.IsInvincible = true;
        p.IsPositionFrozen = true;

        // Save weapons BEFORE removing them; a prisoner brought in unarmed keeps the loadout saved
        // at the arrest.
        PlayerInventoryManager.SaveCurrentWeapons(p);
        // Saving skips an empty loadout, so a player brought back unarmed keeps the saved set. A
        // player who picked up weapons during an escape replaces the saved set with those weapons.
        p.Weapons.RemoveAll();
        SetPrisonControlsLocked(true);
    }

    private void EnterPrisonView()
    {
        Ped p = Game.Player.Character;

        // Read before suppressing, so RestorePoliceState can restore the level that was in force
        // before custody.
        _prevMaxWanted = Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL);
        BCPlusIntegration.SuppressWantedForCustody();
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, p.Handle, true);
        _policeIgnored = true;

        // Any earlier camera is deleted before a new one is created, so repeated entries do not
        // leave old cameras behind.
        _extCam?.Delete();
        _extCam = World.CreateCamera(PrisonCamPos, PrisonCamRot, 60f);
        _extCam.IsActive = true;
        World.RenderingCamera = _extCam;
        Function.Call(Hash.RENDER_SCRIPT_CAMS, true, false, 0, true, true);

        Function.Call(Hash.DISPLAY_HUD, false);
        Function.Call(Hash.DISPLAY_RADAR, false);
        _hudHidden = true;
    }

    /// <summary>
    /// The HUD is re-enabled only if this script hid it, so calling this outside the prison view
    /// leaves the HUD as it is.
    /// </summary>
    private void ExitPrisonView()
    {
        World.RenderingCamera = null;
        Function.Call(Hash.RENDER_SCRIPT_CAMS, false, false, 0, true, true);
        _extCam?.Delete();
        _extCam = null;

        if (_hudHidden)
        {
            Function.Call(Hash.DISPLAY_HUD, true);
            Function.Call(Hash.DISPLAY_RADAR, true);
            _hudHidden = false;
        }
    }

    /// <summary>
    /// Guarded by _policeIgnored, so the several release paths that call it apply _prevMaxWanted
    /// only once per custody.
    /// </summary>
    private void RestorePoliceState()
    {
        if (!_policeIgnored) return;
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player.Character.Handle, false);
        Function.Call(Hash.SET_MAX_WANTED_LEVEL, _prevMaxWanted);
        BCPlusIntegration.SetMaxWantedLevel(_prevMaxWanted);
        _policeIgnored = false;
    }

    private void SetPrisonControlsLocked(bool locked)
    {
        // Input group 0 is the player control group; unlocking enables the controls again.
        foreach (var c in _lockMove)
            Function.Call(locked ? Hash.DISABLE_CONTROL_ACTION : Hash.ENABLE_CONTROL_ACTION, 0, (int)c, true);
    }

    /// <summary>
    /// Returns to the cell with the sentence timer running again. The weapon save inside
    /// PlacePlayerInPrisonCell keeps the earlier loadout if the player is unarmed.
    /// </summary>
    private void AbortPrisonEscapeStart()
    {
        PrisonTransportEscapeController.Instance?.Cleanup();

        _state = PrisonState.ServingSentence;
        _timerPaused = false;

        Function.Call(Hash.DO_SCREEN_FADE_OUT, 400);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);
        PlacePlayerInPrisonCell();
        EnterPrisonView();
        Function.Call(Hash.DO_SCREEN_FADE_IN, 800);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);
        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the prison menu.", 4000, true);
    }
}
