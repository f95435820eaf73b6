/*
 * Runs the trial as a stage machine that OnTick advances. It is started through the static Start,
 * which reuses one instance. Begin moves the player to the cell. The context key opens the lawyer
 * menu, and the pick sets the acquittal chance and switches to a court camera. A millisecond
 * countdown then triggers DecideVerdict and, after an acquittal, EndTrial. The verdict reaches the
 * caller's callback once, from DecideVerdict.
 */
using System;
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;

/// <summary>
/// Trial flow: cell, then lawyer menu, then court camera for 4 s, then the verdict, then a prison
/// hand-off, or a pause and then release.
/// </summary>
public class Trial : Script
{
    /// <summary>
    /// AwaitKey and AwaitMenu alternate until a lawyer is picked; the two timed stages share
    /// _waitMs.
    /// </summary>
    private enum Stage { Idle, AwaitKey, AwaitMenu, CourtCam, VerdictPause }

    private static readonly Vector3 CellPos       = new Vector3(459.6233f, -994.4921f, 24.91f);
    private static readonly Vector3 CourtCamPos   = new Vector3(232.434f,  -365.678f,  44.258f);
    private static readonly Vector3 CourtCamRot   = new Vector3(0f,        0f,          192.549f);
    private static readonly Vector3 FreePos       = new Vector3(243.323f,  -391.718f,  46.305f);
    private const float FreeHeading = 347.536f;

    private Stage              _stage = Stage.Idle;
    private int                _wantedLevel = 3;
    private int                _waitMs;
    private float              _acquitChance;
    private bool               _verdictGuilty;
    private Action<bool>       _cb;
    private Camera             _cam;
    private const int          VerdictScreenMs = 8000;
    private readonly LemonUI.ObjectPool _pool = new LemonUI.ObjectPool();
    private readonly Random _rng = new Random();

    public  static Trial Instance { get; private set; }

    public static void Start(int wantedLevel, Action<bool> cb)
    {
        if (Instance == null) Instance = new Trial();
        Instance.Begin(wantedLevel, cb);
    }

    /// <summary>
    /// A second instance returns early and never subscribes to Tick, so only the first runs the
    /// stages.
    /// </summary>
    public Trial()
    {
        if (Instance != null) return;
        Instance = this;
        Tick    += OnTick;
        Interval = 0;
    }

    private static void FadeOut(int ms = 400)
    {
        Function.Call(Hash.DO_SCREEN_FADE_OUT, ms);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) Script.Wait(0);
    }
    private static void FadeIn(int ms = 800)
    {
        Function.Call(Hash.DO_SCREEN_FADE_IN, ms);
        while (!Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) Script.Wait(0);
    }

    /// <summary>
    /// Blocks until both fades finish; the outfit is saved and swapped while the screen is black.
    /// </summary>
    private void Begin(int wantedLevel, Action<bool> cb)
    {
        _cb          = cb;
        _wantedLevel = Math.Max(1, Math.Min(5, wantedLevel));
        _stage       = Stage.AwaitKey;

        FadeOut(400);
        TeleportToCell();
        ClothesManager.SaveCurrent(Game.Player.Character);
        ClothesManager.EquipPrisonJumpsuit(Game.Player.Character);
        CellDoorLock.Lock();
        FadeIn(800);

        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the lawyer menu.", 4000, sound: false);
    }

    private void OnTick(object sender, EventArgs e)
    {
        _pool.Process();

        if (_stage == Stage.Idle) return;
        // Repeated on every tick of an active trial because a disabled control stays disabled for
        // one frame only.
        Function.Call(Hash.DISABLE_CONTROL_ACTION, 0, 0, true);

        // If the menu was closed without a pick, the flow falls back to waiting for the key and
        // shows the prompt again. A pick does not land here, because OnLawyerPicked changes the
        // stage inside the menu's activation handler.
        if (_stage == Stage.AwaitMenu && !LawyerMenu.IsOpenStatic)
        {
            _stage = Stage.AwaitKey;
            MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the lawyer menu.", 4000, sound: false);
        }
        else if (_stage == Stage.AwaitKey && Game.IsControlJustPressed(Control.Context))
        {
            _stage = Stage.AwaitMenu;
            LawyerMenu.Show(_wantedLevel, OnLawyerPicked);
        }
        else if (_stage == Stage.CourtCam || _stage == Stage.VerdictPause)
        {
            // Frame time in seconds is converted to whole milliseconds with truncation, so the
            // 4000 ms court wait ends after roughly four seconds of frames.
            _waitMs -= (int)(Game.LastFrameTime * 1000f);
            if (_waitMs <= 0)
            {
                if (_stage == Stage.CourtCam) DecideVerdict();
                else EndTrial();
            }
        }
    }

    private void OnLawyerPicked(LawyerMenu.Choice pick)
    {
        _acquitChance = pick switch
        {
            LawyerMenu.Choice.PublicDefender => GetAcquitChance(0.48f, 0.06f),
            LawyerMenu.Choice.Lawyer => GetAcquitChance(0.66f, 0.07f),
            _ => GetAcquitChance(0.84f, 0.08f)
        };

        FadeOut(400);
        _cam?.Delete();
        _cam = World.CreateCamera(CourtCamPos, CourtCamRot, 60f);
        World.RenderingCamera = _cam;
        FadeIn(800);

        _stage  = Stage.CourtCam;
        _waitMs = 4000;
    }

    /// <summary>
    /// Subtracts the penalty once for each star above one, then clamps to 0.10–0.90. For example, a
    /// public defender at 3 stars gives 0.48 − 2 × 0.06 = 0.36, and an expensive lawyer at 5 stars
    /// gives 0.84 − 4 × 0.08 = 0.52. With the three calls above, results stay between 0.24 and
    /// 0.84.
    /// </summary>
    private float GetAcquitChance(float baseChance, float wantedPenaltyPerStar)
    {
        float chance = baseChance - ((_wantedLevel - 1) * wantedPenaltyPerStar);
        return chance < 0.10f ? 0.10f : (chance > 0.90f ? 0.90f : chance);
    }

    /// <summary>
    /// The 5-second waits block this script's ticks, so the verdict pause countdown starts only
    /// after them.
    /// </summary>
    private void DecideVerdict()
    {
        // NextDouble returns a value in [0, 1), so an acquittal chance of 0.36 gives a guilty
        // verdict about 64% of the time.
        _verdictGuilty = _rng.NextDouble() >= _acquitChance;

        if (_verdictGuilty)
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Bed", "WastedSounds");
            MessageHub.ShowBusted("Guilty", "Sentenced", VerdictScreenMs);
            Script.Wait(5000); // Wait 5s before prison
        }
        else
        {
            Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "CHALLENGE_UNLOCKED", "HUD_AWARDS");
            MessageHub.ShowMissionPassed("Not Guilty", VerdictScreenMs);
            Script.Wait(5000); // Wait 5s before release
        }

        // On a guilty verdict the prison hand-off fades to its own camera, so the court camera is
        // released right after it and the trial ends there, without EndTrial's fade. An acquittal
        // waits out the verdict pause, then EndTrial releases the player.
        _cb?.Invoke(_verdictGuilty);
        if (_verdictGuilty)
        {
            _cam?.Delete();
            _cam = null;
            _stage = Stage.Idle;
            return;
        }
        // The verdict screen's length is reused as the pause before EndTrial.
        _stage  = Stage.VerdictPause;
        _waitMs = VerdictScreenMs;
    }


    /// <summary>
    /// Restores the gameplay camera behind a fade. Setting the stage back to Idle stops OnTick's
    /// control disabling.
    /// </summary>
    private void EndTrial()
    {
        FadeOut(400);

        World.RenderingCamera = null;
        _cam?.Delete();
        _cam = null;

        var p = Game.Player.Character;

        // Only an acquitted player is moved to the courthouse exit; after a guilty verdict the
        // position and invincibility are left to the prison hand-off.
        if (!_verdictGuilty)
        {
            p.IsInvincible = false;
            p.Position = FreePos;
            p.Heading  = FreeHeading;
        }

        FadeIn(800);
        _stage = Stage.Idle;
    }
    
    /// <summary>
    /// Uses the same cell spot and heading as the jail cell. The player stays invincible until
    /// EndTrial clears it after an acquittal.
    /// </summary>
    private void TeleportToCell()
    {
        Ped p = Game.Player.Character;
        p.Position = CellPos;
        p.Heading  = 180f;
        p.IsInvincible = true;
    }
}
