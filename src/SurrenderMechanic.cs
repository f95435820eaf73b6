/*
 * Runs a surrender-and-arrest mechanic as a per-frame game script. Each tick processes the LemonUI
 * timer bars and reads the surrender key and controller chord: a tap toggles a voluntary hands-up
 * surrender, and a 1.5-second hold forces an arrest at once. While the player is surrendered, the
 * tick disables combat inputs, cancels the surrender if the pose breaks, and looks for the nearest
 * officer or bounty hunter, then hands off to the arrest controller within 5 m. BeginSurrender
 * saves the wanted state, CancelSurrender restores it, and ResetState puts every flag and player
 * setting back to idle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.TimerBars;

/// <summary>
/// Game script that owns the surrender state. Instance fields are shared between the tick, the
/// key-up handler and the arrest controller callbacks.
/// </summary>
public class SurrenderMechanic : Script
{
    // ---------------- Singleton ----------------
    public static SurrenderMechanic Instance { get; private set; }
    /// <summary>
    /// Read through on each use, so it always points at whatever companion system instance is
    /// current.
    /// </summary>
    private CompanionSurrenderSystem Companions => CompanionSurrenderSystem.Instance;
    public bool IsSurrendered => _isSurrendered;
    /// <summary>
    /// True while the arrest controller runs a sequence. Both toggle paths and the chord check
    /// refuse to act during that time.
    /// </summary>
    public bool IsArrestActive => _arrestController.IsActive;

    // ---------------- Constants & Controls ----------------
    private readonly ScriptSettings _settings;
    /// <summary>
    /// The bindings are loaded once in the constructor from the "Settings" section of the ini file,
    /// and the defaults are used when a key is absent.
    /// </summary>
    public static Keys SurrenderKey { get; private set; }
    public static Keys MenuKey { get; private set; }
    /// <summary>
    /// The surrender chord needs both controls held together, as checked in OnTick and
    /// HandleHoldToSurrender.
    /// </summary>
    public static GTA.Control SurrenderButton1 { get; private set; }
    public static GTA.Control SurrenderButton2 { get; private set; }
    public static GTA.Control MenuButton1 { get; private set; }
    public static GTA.Control MenuButton2 { get; private set; }

    /// <summary>
    /// Seconds the surrender input must be held before an arrest is forced. Progress is (timer /
    /// 1.5) × 100, capped at 100.
    /// </summary>
    private const float HoldSeconds = 1.5f;
    /// <summary>
    /// Where TeleportToPoliceStation places the player before booking.
    /// </summary>
    private static readonly Vector3 MissionRowBookingPos = new Vector3(440.84f, -981.14f, 30.69f);

    // ---------------- Internal State ----------------
    private readonly ObjectPool _uiPool = new ObjectPool();
    private readonly TimerBarCollection _tBars = new TimerBarCollection();
    /// <summary>
    /// Runs the cuffing and escort sequence once StartArrestSequence hands it the cop, wanted level
    /// and callbacks.
    /// </summary>
    private readonly SurrenderArrestController _arrestController = new SurrenderArrestController();
    private readonly SurrenderTransportSystem _transport = new SurrenderTransportSystem();

    /// <summary>
    /// Set when a hold completes. The release of that same key or chord then clears the flag
    /// instead of toggling surrender a second time.
    /// </summary>
    private bool _surrenderedViaHold;
    /// <summary>
    /// Latched when both chord buttons are just-pressed in one frame, and consumed when the chord
    /// is released.
    /// </summary>
    private bool _surrenderChordTapped;
    private float _holdTimer = 0f;
    private bool _isHolding = false;
    /// <summary>
    /// Created when a hold starts and removed when the hold ends, either complete or abandoned. It
    /// is null whenever _isHolding is false.
    /// </summary>
    private TimerBarProgress _holdBar;
    private bool _isSurrendered = false;
    /// <summary>
    /// Guards CancelSurrender against re-entry while EndSurrenderAnim waits, and stops the tick
    /// from re-checking the pose meanwhile.
    /// </summary>
    private bool _isExitingSurrender = false;
    /// <summary>
    /// Start time of the current surrender. The break checks in OnTick are skipped for the first
    /// 500 ms after it.
    /// </summary>
    private DateTime _surrenderStartUtc;
    /// <summary>
    /// -1 means no level recorded. ResetState writes it, and StartArrestSequence then falls back to
    /// the live wanted level.
    /// </summary>
    private int _previousWantedLevel = -1;
    private int _previousMaxWanted = 5;
    /// <summary>
    /// While true and no arrest is active, each tick forces the wanted level back to exactly one
    /// star.
    /// </summary>
    private bool _wantedFrozen = false;
    /// <summary>
    /// Recomputed every surrendered tick. FormatDistance shows float.MaxValue as "none".
    /// </summary>
    private Ped _closestCop;
    private float _closestCopDistance = float.MaxValue;
    /// <summary>
    /// Lets the surrender hint show once per wanted episode. It rearms once the player is
    /// surrendered or no longer wanted.
    /// </summary>
    private bool _helpHintShown = false;

    /// <summary>
    /// Why the last surrender ended. CancelSurrender uses Attacked and WeaponDrawn to raise the
    /// stars and re-engage officers.
    /// </summary>
    private enum SurrenderBreakReason
    {
        None,
        ManualCancel,
        AnimationBroken,
        EnteredVehicle,
        WeaponDrawn,
        Attacked
    }

    private SurrenderBreakReason _lastBreakReason = SurrenderBreakReason.None;
    private bool _surrenderToBounty = false; // set true on BeginSurrender when bounty is active

    /// <summary>
    /// Makes sure a MessageHub exists before any instance calls ShowHelp or ShowBusted.
    /// </summary>
    static SurrenderMechanic()
    {
        if (MessageHub.Instance == null) new MessageHub();
    }

    /// <summary>
    /// Loads the bindings, hooks the tick and key-up handlers, and reports once whether
    /// BCPlusIntegration is available.
    /// </summary>
    public SurrenderMechanic()
    {
        Instance = this;

        // Load settings
        _settings = ScriptSettings.Load("scripts\\SurrenderAndServeSettings.ini");

        SurrenderKey = _settings.GetValue("Settings", "SurrenderKey", Keys.X);
        MenuKey = _settings.GetValue("Settings", "MenuKey", Keys.F11);

        SurrenderButton1 = _settings.GetValue("Settings", "SurrenderButton1", GTA.Control.FrontendLeft);
        SurrenderButton2 = _settings.GetValue("Settings", "SurrenderButton2", GTA.Control.FrontendAccept);

        MenuButton1 = _settings.GetValue("Settings", "MenuButton1", GTA.Control.FrontendLeft);
        MenuButton2 = _settings.GetValue("Settings", "MenuButton2", GTA.Control.Reload);

        Tick += OnTick;
        KeyUp += OnKeyUp;
        // An interval of zero runs OnTick every frame, which the per-frame control disabling and
        // hold timing rely on.
        Interval = 0;

        // Show startup message about Better Chases+ integration
        if (BCPlusIntegration.IsAvailable)
        {
            Notification.Show("~g~Better Chases+ detected! Enhanced surrender features enabled.");
        }
        else
        {
            Notification.Show("~y~Better Chases+ not detected. Running in standard mode.");
        }
    }

    // ---------------- Main Tick ----------------
    private void OnTick(object sender, EventArgs e)
    {
        // UI processing comes first, so bars and menus still draw on ticks that return early from
        // the break checks.
        _uiPool.Process();
        _tBars.Process();

        // During transport the wanted level is kept suppressed every frame.
        if (_transport.IsActive)
            SurrenderTransportSystem.SuppressWantedDuringTransport();

        // Keeps the surrender freeze at one star. Only BeginSurrender's cop path sets the flag,
        // and StartArrestSequence clears it.
        if (_wantedFrozen && !_arrestController.IsActive && Game.Player.WantedLevel != 1)
            BCPlusIntegration.ApplyWantedLevel(1, 1, false);

        // Runs before the chord release check below, so a completed hold sets _surrenderedViaHold
        // before the release is handled.
        HandleHoldToSurrender();

        Ped player = Game.Player.Character;
        // The hint shows when the player is not surrendered and either has stars or a bounty wave
        // is active.
        if ((!_isSurrendered && (Game.Player.WantedLevel > 0 || (BountyHunterSystem.Instance?.IsWaveActive ?? false))))
        {
            if (!_helpHintShown)
            {
                ShowSurrenderHint();
                _helpHintShown = true;
            }
        }
        else _helpHintShown = false;

        // Both buttons must be just-pressed in the same frame. Like the key, the chord toggles
        // surrender when it is let go, so a held chord feeds the hold-to-arrest path first.
        if (!_arrestController.IsActive &&
            Game.IsControlJustPressed(SurrenderButton1) &&
            Game.IsControlJustPressed(SurrenderButton2))
            _surrenderChordTapped = true;
        // Fires on the first frame after the chord stops being fully held. If the hold already
        // forced an arrest, the flag is consumed instead of toggling.
        if (_surrenderChordTapped && !(Game.IsControlPressed(SurrenderButton1) && Game.IsControlPressed(SurrenderButton2)))
        {
            _surrenderChordTapped = false;
            if (_surrenderedViaHold) _surrenderedViaHold = false; else HandleSurrenderToggle();
        }

        // Applied every frame while the arms are up, because disabled controls only stay disabled
        // for the frame they are set.
        if (_isSurrendered && !_isExitingSurrender)
            DisableCombatControls();

        if (_isSurrendered && !_isExitingSurrender && !_arrestController.IsActive)
        {
            // Grace window: right after surrender starts, task state may still be settling
            // (especially when the player runs and the animation is restarted). Skip the
            // break-check for a short while so normal transitions do not self-cancel.
            const double BreakGraceMs = 500;
            if ((DateTime.UtcNow - _surrenderStartUtc).TotalMilliseconds > BreakGraceMs)
            {
                bool enteredVehicle = player.IsInVehicle();
                bool animationBroken = !IsPedSurrendering(player);
                bool weaponDrawn = player.Weapons.Current.Hash != WeaponHash.Unarmed;
                // Uses the disabled-control query because DisableCombatControls above has already
                // disabled these inputs this frame, so a plain pressed check would miss them.
                bool attacked = Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.Attack)
                    || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.MeleeAttack1)
                    || Function.Call<bool>(Hash.IS_DISABLED_CONTROL_PRESSED, 0, (int)GTA.Control.MeleeAttackAlternate);

                // Checks run in priority order: attacking, then a drawn weapon, then entering a
                // vehicle, then a broken pose. The first match cancels with its own reason and
                // ends the tick.
                if (attacked)
                {
                    CancelSurrender("~r~Surrender broken.~s~ Officers are engaging.", SurrenderBreakReason.Attacked);
                    return;
                }
                if (weaponDrawn)
                {
                    CancelSurrender("~r~Weapon drawn.~s~ Surrender cancelled.", SurrenderBreakReason.WeaponDrawn);
                    return;
                }
                if (enteredVehicle)
                {
                    CancelSurrender("Surrender cancelled.", SurrenderBreakReason.EnteredVehicle);
                    return;
                }
                if (animationBroken)
                {
                    CancelSurrender("Surrender cancelled.", SurrenderBreakReason.AnimationBroken);
                    return;
                }
            }

            // Keep the player out of the combat stance while the arms are up.
            SuppressCombativeStance(player);
            Companions.Maintain();
            // Reset before the scan, so a cop who moved out of range or died is not reused.
            _closestCop = null;
            _closestCopDistance = float.MaxValue;

            if (_surrenderToBounty && BountyHunterSystem.Instance != null)
            {
                // Hunters are not COPs, so the COP-relationship scan below would never
                // find anyone. Select the closest hunter by proximity instead.
                Ped hunter = BountyHunterSystem.Instance.GetNearestHunter(player.Position, 60.0f);
                if (hunter != null)
                {
                    _closestCop = hunter;
                    _closestCopDistance = player.Position.DistanceTo(hunter.Position);
                }
            }
            else
            {
                // Picks the nearest living human in the COP relationship group within 60 m, the
                // player excluded.
                foreach (Ped ped in World.GetNearbyPeds(player, 60.0f))
                {
                    if (ped == null || !ped.IsHuman || !ped.IsAlive || ped == player) continue;
                    if (ped.RelationshipGroup != Game.GenerateHash("COP")) continue;

                    float distance = player.Position.DistanceTo(ped.Position);
                    if (distance < _closestCopDistance)
                    {
                        _closestCop = ped;
                        _closestCopDistance = distance;
                    }
                }
            }

            // Within 5 m the arrest starts. StartArrestSequence is reached only while no arrest is
            // active, and is then blocked by the same check on later ticks.
            if (_closestCop != null && !_arrestController.IsActive && _closestCopDistance <= 5.0f)
                StartArrestSequence();
        }
    }

    // ---------------- Hold-to-Surrender ----------------
    private void HandleHoldToSurrender()
    {
        // Both inputs should feel the same to the player, so keyboard and controller
        // paths are both active.
        bool keyPressed = Game.IsKeyPressed(SurrenderKey);
        // The chord counts only while both buttons are held together. Either one alone does not
        // advance the hold.
        bool chordPressed = Game.IsControlPressed(SurrenderButton1) &&
                            Game.IsControlPressed(SurrenderButton2);
        // A hold inside a vehicle never counts, so the bar is removed if the player gets in
        // mid-hold.
        bool inputPressed = (keyPressed || chordPressed) &&
                            !Game.Player.Character.IsInVehicle();
        float deltaTime = Game.LastFrameTime;

        // Only a real wanted level starts a hold. A bounty wave without stars can be surrendered
        // to by tapping, but not by holding.
        if (inputPressed && !_isSurrendered && Game.Player.WantedLevel > 0)
        {
            if (!_isHolding)
            {
                _holdBar = new TimerBarProgress("Hold to force arrest");
                _holdBar.Progress = 0f;
                _tBars.Add(_holdBar);
                _isHolding = true;
                _holdTimer = 0f;
            }

            _holdTimer += deltaTime;
            // The bar fills in proportion to hold time. For example, after 0.75 s it reads 50, and
            // at 1.5 s or later it stays at 100.
            float progress = Math.Min((_holdTimer / HoldSeconds) * 100f, 100f);
            _holdBar.Progress = progress;

            // On completion the bar is torn down first, so it is not left on screen during the
            // blocking anim and arrest calls that follow.
            if (progress >= 100f)
            {
                _tBars.Remove(_holdBar);
                _holdBar = null;
                _isHolding = false;
                _holdTimer = 0f;

                // Mark so OnKeyUp doesn't call HandleSurrenderToggle a second time
                _surrenderedViaHold = true;

                // Hold-to-surrender forces an immediate arrest sequence -- unlike the tap, which
                // is just a voluntary surrender.
                BeginSurrender();
                StartArrestSequence();
            }
        }
        else if (_isHolding)
        {
            // The input was released or became invalid before completion, so the partial hold is
            // discarded and the next hold restarts from zero.
            _tBars.Remove(_holdBar);
            _holdBar = null;
            _isHolding = false;
            _holdTimer = 0f;
        }
    }

    private void ShowSurrenderHint()
    {
        // The hint follows the last used input method: the key name for mouse and keyboard,
        // otherwise the two chord buttons.
        if (Game.LastInputMethod == InputMethod.MouseAndKeyboard)
            ShowHelpMessage(string.Format("Press ~y~[{0}]~s~ to surrender.", SurrenderKey));
        else
        {
            string bind1 = GetReadableControlName(SurrenderButton1);
            string bind2 = GetReadableControlName(SurrenderButton2);
            ShowHelpMessage($"Press ~y~[{bind1}+{bind2}]~s~ to surrender.");
        }
    }

    /// <summary>
    /// Gives pad-style labels for the frontend controls listed here. Any other control falls back
    /// to its enum name.
    /// </summary>
    private string GetReadableControlName(GTA.Control control)
    {
        switch (control)
        {
            case GTA.Control.FrontendAccept: return "A / X";
            case GTA.Control.FrontendCancel: return "B / O";
            case GTA.Control.FrontendLeft: return "Left D-Pad";
            case GTA.Control.FrontendRight: return "Right D-Pad";
            case GTA.Control.FrontendUp: return "Up D-Pad";
            case GTA.Control.FrontendDown: return "Down D-Pad";
            case GTA.Control.FrontendRb: return "RB / R1";
            case GTA.Control.FrontendLb: return "LB / L1";
            case GTA.Control.FrontendLt: return "LT / L2";
            case GTA.Control.FrontendRt: return "RT / R2";
            case GTA.Control.FrontendRs: return "R-Stick";
            case GTA.Control.FrontendLs: return "L-Stick";
            case GTA.Control.FrontendX: return "X / □";
            case GTA.Control.FrontendY: return "Y / △";
            case GTA.Control.VehicleExit: return "Start / Options";
            case GTA.Control.FrontendSelect: return "Back / Share";
            default: return control.ToString();
        }
    }

    /// <summary>
    /// Routes every help text through MessageHub with a 4000 ms display time.
    /// </summary>
    private static void ShowHelpMessage(string m) => MessageHub.ShowHelp(m, 4000, true);

    // ---------------- Keyboard toggle ----------------
    private void OnKeyUp(object s, KeyEventArgs e)
    {
        // Only the key's release toggles, so holding the key for a forced arrest does not also
        // start a tap surrender.
        if (e.KeyCode == SurrenderKey)
        {
            if (_surrenderedViaHold)
            {
                _surrenderedViaHold = false; // hold already handled the arrest
                return;
            }
            HandleSurrenderToggle();
        }
    }

    // ---------------- Simple surrender ----------------
    private void HandleSurrenderToggle()
    {
        // Toggling is ignored while an arrest is in progress, so neither the key nor the chord can
        // cancel mid-arrest.
        if (_arrestController.IsActive) return;
        Ped player = Game.Player.Character;

        if (player.IsInVehicle())
        {
            ShowHelpMessage("Exit the vehicle before surrendering.");
            return;
        }

        // A bounty surrender counts only when the player has no stars. With stars, the cop path is
        // taken even if a wave is running.
        bool duringBountyWave = Game.Player.WantedLevel <= 0 && (BountyHunterSystem.Instance?.IsWaveActive ?? false);
        if (!_isSurrendered && (Game.Player.WantedLevel > 0 || duringBountyWave))
        {
            BeginSurrender();
            Notification.Show(duringBountyWave
                ? "You surrender to the bounty hunters."
                : "Player has surrendered.");
        }
        else if (_isSurrendered && !_isExitingSurrender)
        {
            // A second tap while surrendered cancels, unless a cancel is already finishing.
            CancelSurrender("Surrender cancelled.");
        }
    }

    // Called by BountyHunterSystem when its neutralization roll lands on "surrender".
    public void ForceSurrender()
    {
        // Does nothing if the player is already surrendered, leaving surrender, or being arrested.
        if (_isSurrendered || _isExitingSurrender || _arrestController.IsActive) return;

        Ped player = Game.Player.Character;
        // A missing player or one in a vehicle is not forced into surrender.
        if (player?.Exists() != true || player.IsInVehicle()) return;

        BeginSurrender();
        Notification.Show("~r~You've been subdued.");
    }

    /// <summary>
    /// Puts the player into the hands-up pose and records the wanted state to restore. Callers are
    /// HandleSurrenderToggle, ForceSurrender and a completed hold.
    /// </summary>
    private void BeginSurrender()
    {
        Ped player = Game.Player.Character;

        // RequestAnimDict waits until the dictionary is loaded, and clearing tasks first keeps the
        // hands-up anim from blending with running or aiming.
        RequestAnimDict("missminuteman_1ig_2");
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
        ForceSurrenderAnim(player);
        SuppressCombativeStance(player);
        // Surrender-only mode never targets hunters, and hunters are chosen only when the player
        // has no stars during an active wave.
        _surrenderToBounty = !ModSettings.SurrenderOnlyMode
            && Game.Player.WantedLevel <= 0
            && (BountyHunterSystem.Instance?.IsWaveActive ?? false);
        if (ModSettings.SurrenderOnlyMode)
        {
            // No arrest flow, no wanted-freeze: release cleanly on cancel.
            _previousWantedLevel = Game.Player.WantedLevel;
            _previousMaxWanted = 5;
            _wantedFrozen = false;
        }
        else if (_surrenderToBounty)
        {
            // A bounty chase is driven by the bounty wave itself: remember its severity
            // and leave the wanted level alone.
            _previousWantedLevel = Math.Max(1, BountyHunterSystem.Instance.Severity);
            _previousMaxWanted = 5;
            _wantedFrozen = false;
        }
        else
        {
            // Player surrendering: they're giving up, so freeze at exactly 1 star until
            // they're handcuffed and sent to custody.
            _previousWantedLevel = Game.Player.WantedLevel;
            // At least 1, so CancelSurrender's restore always has a usable cap.
            _previousMaxWanted = Math.Max(1, Function.Call<int>(Hash.GET_MAX_WANTED_LEVEL));
            _wantedFrozen = true;
            // Drops to one star straight away when above it. The tick then holds it there while
            // _wantedFrozen is true.
            if (_previousWantedLevel > 1) BCPlusIntegration.ApplyWantedLevel(1, 1, false);
        }
        // These protections last until ResetState, which every exit path reaches.
        player.IsInvincible = true;
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, player, false);
        DisarmPed(player);
        SetCannotPickupWeapons(player, true);
        // Pulls companions in. CancelSurrender releases them, and ResetState resets them.
        Companions.Gather();
        _isSurrendered = true;
        // Marked surrendered only after the anim and setup are done, so the tick's break checks
        // and cop scan never see a half-built state.
        _surrenderStartUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Ends the surrender, restores or raises the stars, and notifies the player. Callers are the
    /// tick's break checks and a manual toggle.
    /// </summary>
    private void CancelSurrender(string message, SurrenderBreakReason reason = SurrenderBreakReason.ManualCancel)
    {
        // Running twice would replay the exit anim and restore wanted again, so repeat calls
        // return here.
        if (!_isSurrendered || _isExitingSurrender) return;
        _isExitingSurrender = true;
        _lastBreakReason = reason;

        Ped player = Game.Player.Character;
        // Blocks for about a second while the exit anim plays. _isExitingSurrender keeps the tick
        // from re-entering meanwhile.
        EndSurrenderAnim(player);
        SetCannotPickupWeapons(player, false);
        Companions.Release();
        _wantedFrozen = false;

        if (_surrenderToBounty)
        {
            // Bounty chase: nothing to restore. Cop-style wanted-restoring would
            // fight the bounty wave and is meaningless with no cops involved.
        }
        else
        {
            int maxWanted = Math.Max(1, _previousMaxWanted);
            // Restores the pre-surrender stars, or 0 if none were recorded.
            int restoredWanted = _previousWantedLevel > 0 ? _previousWantedLevel : 0;
            // An attack adds a star with a floor of two, capped at the saved max. For example, 3
            // with max 5 becomes 4, 0 becomes 2, and 5 with max 5 stays 5.
            if (reason == SurrenderBreakReason.Attacked)
                restoredWanted = Math.Min(maxWanted, Math.Max(restoredWanted + 1, 2));

            // A positive level is reapplied. Otherwise the wanted state is cleared with the saved
            // max.
            if (restoredWanted > 0)
            {
                BCPlusIntegration.ApplyWantedLevel(restoredWanted, maxWanted, true);
            }
            else
            {
                BCPlusIntegration.ClearWantedState(maxWanted, false, false);
            }

            // Officers are told to fight after an attack, and only to aim for 3 seconds after a
            // drawn weapon.
            if (reason == SurrenderBreakReason.WeaponDrawn || reason == SurrenderBreakReason.Attacked)
            {
                ReengageNearbyOfficers(player, reason == SurrenderBreakReason.Attacked);
            }
        }

        Notification.Show(message);

        // Clears the grey filter and also turns the HUD and radar back on.
        ClearGreyFilter();

        // Runs last, so the flags stay set while the exit anim and notification above are in
        // progress.
        ResetState();
    }

    // ---------------- Arrest Workflow ----------------
    private void StartArrestSequence()
    {
        // The one-star freeze ends here, so it stops fighting the arrest controller's own wanted
        // handling.
        _wantedFrozen = false;

        // Surrender-only mode never runs the arrest flow. The player simply stands down.
        if (ModSettings.SurrenderOnlyMode)
        {
            ReleaseToVanilla();
            return;
        }

        Companions.BeginCustody();
        // The arrest controller is told which relationship group the arrester belongs to: the
        // hunters' group in a bounty surrender, otherwise COP.
        int suspectGroup = _surrenderToBounty && BountyHunterSystem.Instance != null
            ? BountyHunterSystem.Instance.GroupHash
            : Game.GenerateHash("COP");

        // The station teleport, booking transition, control disabling, custody upkeep and anim
        // callbacks are passed in, so the controller can drive this script's helpers.
        _arrestController.Start(
            _closestCop,
            _previousWantedLevel <= 0 ? Game.Player.WantedLevel : _previousWantedLevel,
            Companions.Companions,
            _transport,
            TeleportToPoliceStation,
            RunDirectBookingTransition,
            DisableCombatControls,
            Companions.MaintainCustody,
            ForceSurrenderAnim,
            suspectGroup);
    }

    // Surrender-only release: end the hands-up pose without waiting and clear the
    // surrender state. No arrest flow runs on this path.
    private void ReleaseToVanilla()
    {
        Ped player = Game.Player.Character;
        // Skips the one-second wait, so this release does not block the tick.
        EndSurrenderAnim(player, playWaitAnim: false);

        _wantedFrozen = false;
        ResetState();
    }

    /// <summary>
    /// One-line status of the main flags, including the arrest and transport controllers' own
    /// status.
    /// </summary>
    public string GetDebugStatus()
    {
        return $"Surrendered={_isSurrendered} Exiting={_isExitingSurrender} WantedFrozen={_wantedFrozen} "
            + $"PrevWanted={_previousWantedLevel} LastBreak={_lastBreakReason} ClosestCop={FormatDistance(_closestCopDistance)} "
            + $"Arrest={_arrestController.GetDebugStatus()} Transport={_transport.GetDebugStatus()}";
    }

    /// <summary>
    /// Entry point for other systems that take over custody, so this script drops back to idle.
    /// </summary>
    public void ResetForExternalCustodyFlow()
    {
        ResetState();
    }

    private static string FormatDistance(float distance)
    {
        return distance == float.MaxValue ? "none" : distance.ToString("0.0") + "m";
    }

    /// <summary>
    /// Plays the busted effects, then books the player. The two waits block this script for about
    /// 10 seconds in total.
    /// </summary>
    private void RunDirectBookingTransition()
    {
        Ped player = Game.Player.Character;
        player.Task.PlayAnimation("random@arrests", "kneeling_arrest_idle", 1.5f, -1,
            AnimationFlags.Loop);

        // Fire the "busted" stinger + on-screen card at the same moment as
        // the slow-motion grey camera.
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Bed", "WastedSounds");
        MessageHub.ShowBusted("Busted", "", 4000, Color.LightBlue);
        // Slow motion and the grey filter go on with the busted card. TeleportToPoliceStation
        // restores the time scale to 1.0 and clears the filter.
        Function.Call(Hash.SET_TIME_SCALE, 0.35f);
        ApplyGreyFilter();

        // Lets the busted moment play out before the fade.
        Script.Wait(7000);

        FadeOut();

        // Weapons are saved before removal, so the custody system can presumably give them back,
        // and health and blood are reset before the player reappears.
        PlayerInventoryManager.SaveCurrentWeapons(player, true);
        player.Weapons.RemoveAll();
        player.Health = player.MaxHealth;
        player.ClearBloodDamage();

        Script.Wait(3000);

        TeleportToPoliceStation();
    }

    /// <summary>
    /// Moves the player to the booking point and hands over to the custody manager. Both the direct
    /// booking and the arrest controller use it.
    /// </summary>
    private void TeleportToPoliceStation()
    {
        Ped player = Game.Player.Character;

        // Stops any transport and undoes the slow motion and filter left by the busted transition.
        _transport.Reset();
        Function.Call(Hash.SET_TIME_SCALE, 1.0f);
        ClearGreyFilter();

        // Stop nearby cops' tasks before teleporting
        foreach (Ped ped in World.GetNearbyPeds(player, 60.0f))
        {
            if (ped == null || !ped.IsHuman || !ped.IsAlive || ped == player) continue;

            if (ped.RelationshipGroup != Game.GenerateHash("COP")) continue;
            Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, ped);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, false);
        }

        Companions.Dismiss();

        // The kneel of the direct booking ends here; the transport path has already cleared it.
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, player);
        player.Position = MissionRowBookingPos;
        // The reset runs before the booking, so custody keeps the invincibility it sets; the saved
        // stars are read first, because the reset clears them.
        int bookedStars = _previousWantedLevel;
        ResetState();
        // A recorded level of 0 or less is booked as one star.
        CustodyManager.Instance?.BookPlayer(bookedStars <= 0 ? 1 : bookedStars);
        // Wanted is cleared after booking, and the ignore flags are lifted again, so police react
        // to the player normally later.
        BCPlusIntegration.ClearWantedState(5, true, true);

        // Stop police and everyone else ignoring the player
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, false);
        Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player, false);

        _wantedFrozen = false;
        // Fades back in only after the teleport and booking, so the jump is hidden.
        FadeIn();
    }

    // ---------------- Helpers ----------------
    private static void ForceSurrenderAnim(Ped p)
    {
        RequestAnimDict("missminuteman_1ig_2");
        Function.Call(Hash.TASK_PLAY_ANIM, p, "missminuteman_1ig_2", "handsup_base",
            8f, -8f, -1, 49, 0f, false, false, false);
    }

    /// <summary>
    /// Clears tasks at once and plays the exit anim for 1000 ms. When playWaitAnim is true, this
    /// script waits for that second to pass.
    /// </summary>
    private static void EndSurrenderAnim(Ped p, bool playWaitAnim = true)
    {
        Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, p);
        RequestAnimDict("missminuteman_1ig_2");
        Function.Call(Hash.TASK_PLAY_ANIM, p, "missminuteman_1ig_2", "handsup_exit",
            8f, -8f, 1000, 0, 0f, false, false, false);
        if (playWaitAnim) Script.Wait(1000);
    }

    /// <summary>
    /// Makes COP peds within 80 m respond again after a broken surrender. forceCombat makes them
    /// fight, otherwise they aim for 3000 ms.
    /// </summary>
    private static void ReengageNearbyOfficers(Ped player, bool forceCombat)
    {
        foreach (Ped ped in World.GetNearbyPeds(player, 80.0f))
        {
            if (ped == null || !ped.Exists() || !ped.IsHuman || !ped.IsAlive || ped == player) continue;
            if (ped.RelationshipGroup != Game.GenerateHash("COP")) continue;
            // Clearing tasks and lifting event blocking and keep-task lets officers drop scripted
            // tasks and pick up the new one.
            Function.Call(Hash.CLEAR_PED_TASKS, ped);
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, false);
            Function.Call(Hash.SET_PED_KEEP_TASK, ped, false);
            if (forceCombat)
            {
                ped.Task.FightAgainst(player);
            }
            else
            {
                ped.Task.AimAt(player, 3000);
            }
        }
    }
    // True only while the hands-up base anim is actively playing this frame.
    private static bool IsPedSurrendering(Ped p) =>
        Function.Call<bool>(Hash.IS_ENTITY_PLAYING_ANIM, p, "missminuteman_1ig_2", "handsup_base", 3);

    // Take the ped out of action mode so the combat stance doesn't fight the surrender anim.
    private static void SuppressCombativeStance(Ped p)
    {
        // Null or deleted peds are skipped, so callers need not check.
        if (p?.Exists() != true) return;
        Function.Call(Hash.SET_PED_USING_ACTION_MODE, p, false, -1, 0);
    }

    // Block attack, aim, reload, weapon select, sprint, jump, pickup and context inputs while anim plays.
    private static void DisableCombatControls()
    {
        // The same list is disabled every frame by the tick during surrender and by the arrest
        // controller through its callback.
        int[] combat =
        {
            (int)GTA.Control.Attack, (int)GTA.Control.Aim,
            (int)GTA.Control.MeleeAttack1, (int)GTA.Control.MeleeAttackAlternate,
            (int)GTA.Control.Reload, (int)GTA.Control.SelectWeapon,
            (int)GTA.Control.Sprint, (int)GTA.Control.Jump,
            (int)GTA.Control.Pickup, (int)GTA.Control.Context
        };
        foreach (int c in combat)
            Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, c, true);
    }

    /// <summary>
    /// Full-strength black-and-white time-cycle filter used during the busted moment.
    /// </summary>
    private static void ApplyGreyFilter()
    {
        Function.Call(Hash.SET_TIMECYCLE_MODIFIER, "CAMERA_BW");
        Function.Call(Hash.SET_TIMECYCLE_MODIFIER_STRENGTH, 1.0f);
    }

    private static void ClearGreyFilter()
    {
        Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER);
        Function.Call(Hash.DISPLAY_HUD, true);
        Function.Call(Hash.DISPLAY_RADAR, true);
    }

    /// <summary>
    /// Returns the player and this script to idle: invincibility, weapon switching and pickups are
    /// restored, companions are reset, and the arrest and transport controllers are reset.
    /// </summary>
    private void ResetState()
    {
        Ped player = Game.Player.Character;

        player.IsInvincible = false;
        Function.Call(Hash.SET_PED_CAN_SWITCH_WEAPON, player, true);
        SetCannotPickupWeapons(player, false);
        Companions.Reset();

        // -1 marks that no wanted level is saved, which StartArrestSequence and
        // TeleportToPoliceStation both check.
        _previousWantedLevel = -1;
        _isSurrendered = false;
        _isExitingSurrender = false;
        _surrenderToBounty = false;
        _wantedFrozen = false;
        _arrestController.Reset();
        _transport.Reset();

        // Restore police ignore state
        Function.Call(Hash.SET_POLICE_IGNORE_PLAYER, Game.Player, false);
        Function.Call(Hash.SET_EVERYONE_IGNORE_PLAYER, Game.Player, false);

        // Any hold in progress is dropped too, so a reset mid-hold leaves no bar on screen.
        _isHolding = false;
        _holdTimer = 0f;
        if (_holdBar != null)
        {
            _tBars.Remove(_holdBar);
            _holdBar = null;
        }
        _helpHintShown = false;
    }

    /// <summary>
    /// Requests the dictionary and polls every 10 ms, so this script blocks until the dictionary
    /// has loaded.
    /// </summary>
    private static void RequestAnimDict(string d)
    {
        Function.Call(Hash.REQUEST_ANIM_DICT, d);
        while (!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, d))
            Script.Wait(10);
    }

    private static void FadeOut() => Function.Call(Hash.DO_SCREEN_FADE_OUT, 500);
    private static void FadeIn() => Function.Call(Hash.DO_SCREEN_FADE_IN, 1000);

    /// <summary>
    /// Unlike FadeOut, this waits frame by frame until the screen reports fully faded out.
    /// </summary>
    private static void FadeOutAndWait()
    {
        FadeOut();
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT))
            Script.Wait(0);
    }

    /// <summary>
    /// An unarmed player is left alone. Otherwise the current weapon is dropped, removed, and the
    /// player is switched to unarmed.
    /// </summary>
    private static void DisarmPed(Ped p)
    {
        if (p.Weapons.Current.Hash == WeaponHash.Unarmed) return;
        Function.Call(Hash.SET_PED_DROPS_INVENTORY_WEAPON, p,
            (uint)p.Weapons.Current.Hash, 0.4f, 0.7f, -0.1f, -1);
        Function.Call(Hash.REMOVE_WEAPON_FROM_PED, p,
            (uint)p.Weapons.Current.Hash, true);
        p.Weapons.Select(WeaponHash.Unarmed, true);
    }

    /// <summary>
    /// Turns config flag 172 on or off on the ped. BeginSurrender sets it, and CancelSurrender and
    /// ResetState clear it.
    /// </summary>
    private static void SetCannotPickupWeapons(Ped ped, bool toggle)
        => Function.Call(Hash.SET_PED_CONFIG_FLAG, ped, 172, toggle);
}
