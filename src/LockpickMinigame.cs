/*
 * Draws a timing bar with a pick that sweeps back and forth; the player presses when the pick is
 * inside a green zone. Three hits win and two misses lose. Start resets the counters. OnTick moves
 * the pick by speed times frame time and reads the controller button, while keyboard presses
 * arrive through KeyUp. After the game ends, the result stays on screen for ResultDisplaySeconds,
 * then one of OnSuccess or OnFailure fires and both are cleared.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public class LockpickMinigame : Script
{
    private const int RequiredPins = 3;
    private const int MaxMistakes = 2;

    private const float BarWidth = 0.46f;
    private const float BarHeight = 0.040f;
    private const float SweetSpotWidth = 0.075f;
    private const float MinSpeed = 0.8f;
    private const float MaxSpeed = 1.55f;
    private const float SpeedStep = 0.10f;
    private const float ResultDisplaySeconds = 0.9f;

    public static LockpickMinigame Instance { get; private set; }
    public bool IsRunning => _isActive && !_gameOver;
    public bool WasWon => _gameOver && _hasWon;
    public bool IsActive => _isActive;

    public event Action OnSuccess;
    public event Action OnFailure;

    private readonly ScriptSettings _settings;
    private readonly string _section = "LockpickMinigame";
    private readonly Random _rng = new Random();
    private Keys _pickKey;
    private GTA.Control _pickButton;

    private bool _isActive;
    private bool _gameOver;
    private bool _hasWon;
    private int _pinsSolved;
    private int _mistakes;
    private float _pickPosition;
    private float _sweetSpotStart;
    private float _direction = 1.0f;
    private float _speed;
    private float _closeTimer;
    private string _statusText = "Find the bind point";
    private Color _statusColor = Color.White;

    /// <summary>
    /// Replaces Instance on each construction. It writes the loaded or default key and button back
    /// to the ini, so both settings appear in the file.
    /// </summary>
    public LockpickMinigame()
    {
        Instance = this;
        _settings = ScriptSettings.Load("scripts\\LockpickVSettings.ini");
        _pickKey = _settings.GetValue<Keys>(_section, "PickKey", Keys.Space);
        _pickButton = _settings.GetValue<GTA.Control>(_section, "PickButton", GTA.Control.Context);
        _settings.SetValue(_section, "PickKey", _pickKey);
        _settings.SetValue(_section, "PickButton", _pickButton);
        _settings.Save();

        Interval = 0;
        Tick += OnTick;
        KeyUp += OnKeyUp;
    }

    /// <summary>
    /// Resets per-run counters and picks the first zone; _direction is not reset, so the first
    /// sweep continues from the last run's direction.
    /// </summary>
    public void Start()
    {
        _isActive = true;
        _gameOver = false;
        _hasWon = false;
        _pinsSolved = 0;
        _mistakes = 0;
        _closeTimer = 0f;
        _statusText = "Find the bind point";
        _statusColor = Color.White;
        StartNextPin();
        MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ when the pick reaches the green zone.", 4000, true);
    }

    /// <summary>
    /// Stops the bar without firing or clearing the result handlers; Cleanup also clears them.
    /// </summary>
    public void Stop()
    {
        _isActive = false;
        _gameOver = false;
        _closeTimer = 0f;
    }

    public void Cleanup()
    {
        Stop();
        ClearResultHandlers();
    }

    public void ClearResultHandlers()
    {
        OnSuccess = null;
        OnFailure = null;
    }

    private void OnKeyUp(object s, KeyEventArgs e)
    {
        if (_isActive && !_gameOver && e.KeyCode == _pickKey) TryPick();
    }

    /// <summary>
    /// After game over, the result stays drawn until _closeTimer runs out, and only then do the
    /// handlers fire. A pick moving at speed 1.0 over a 0.016 s frame advances 0.016 of the bar.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        if (!_isActive) return;

        if (_gameOver)
        {
            _closeTimer -= Game.LastFrameTime;
            DrawMinigame();
            if (_closeTimer <= 0f)
            {
                _isActive = false;
                ClearAndInvokeResultHandlers();
            }
            return;
        }

        if (Game.IsControlJustPressed(_pickButton)) TryPick();

        _pickPosition += _direction * _speed * Game.LastFrameTime;
        if (_pickPosition >= 1.0f)
        {
            _pickPosition = 1.0f;
            _direction = -1.0f;
        }
        else if (_pickPosition <= 0.0f)
        {
            _pickPosition = 0.0f;
            _direction = 1.0f;
        }

        DrawMinigame();
    }

    /// <summary>
    /// Copies both handlers and clears the events before invoking. A handler that starts a new
    /// attempt can then subscribe fresh handlers that this call won't remove.
    /// </summary>
    private void ClearAndInvokeResultHandlers()
    {
        var success = OnSuccess;
        var failure = OnFailure;
        ClearResultHandlers();
        if (_hasWon) success?.Invoke(); else failure?.Invoke();
    }

    /// <summary>
    /// The zone start lies in [0, 0.925), so the whole zone fits in the bar. The pick is placed at
    /// the edge matching its current direction and then reversed, so OnTick clamps it and sends it
    /// back across the bar. Speed is 0.8 to 1.55 plus 0.1 per solved pin; two solved pins and a
    /// roll of 0.5 give 1.375 bar widths per second.
    /// </summary>
    private void StartNextPin()
    {
        float maxStart = 1.0f - SweetSpotWidth;
        _sweetSpotStart = (float)(_rng.NextDouble() * maxStart);
        _pickPosition = _direction > 0f ? 0f : 1f;
        _direction *= -1f;
        _speed = MinSpeed + (float)(_rng.NextDouble() * (MaxSpeed - MinSpeed)) + (_pinsSolved * SpeedStep);
    }

    private void TryPick()
    {
        // Both bounds are inclusive. A miss keeps the same zone and pick, so the player can retry
        // the pin until MaxMistakes is reached.
        bool inZone = _pickPosition >= _sweetSpotStart && _pickPosition <= _sweetSpotStart + SweetSpotWidth;
        if (inZone)
        {
            PlaySound("HACKING_CLICK_GOOD");
            _pinsSolved++;
            _statusText = $"Pin {_pinsSolved}/{RequiredPins}";
            _statusColor = Color.Lime;
            if (_pinsSolved >= RequiredPins) Win(); else StartNextPin();
        }
        else
        {
            PlaySound("HACKING_CLICK_BAD");
            _mistakes++;
            _statusText = $"Too much tension ({_mistakes}/{MaxMistakes})";
            _statusColor = Color.OrangeRed;
            if (_mistakes >= MaxMistakes) Fail();
        }
    }

    private void Win()
    {
        PlaySound("HACKING_SUCCESS");
        _hasWon = true;
        _gameOver = true;
        _closeTimer = ResultDisplaySeconds;
        _statusText = "Unlocked";
        _statusColor = Color.Lime;
    }

    private void Fail()
    {
        PlaySound("HACKING_FAILURE");
        _hasWon = false;
        _gameOver = true;
        _closeTimer = ResultDisplaySeconds;
        _statusText = "Lockpick broke";
        _statusColor = Color.Red;
    }

    /// <summary>
    /// Uses normalized screen coordinates. The bar is centred at (0.5, 0.78), so its left edge is
    /// at 0.27, and the zone and pick positions are scaled by BarWidth from there.
    /// </summary>
    private void DrawMinigame()
    {
        const float x = 0.5f;
        const float y = 0.78f;
        float left = x - BarWidth * 0.5f;
        float sweetCenter = left + (_sweetSpotStart + SweetSpotWidth * 0.5f) * BarWidth;
        float dotX = left + _pickPosition * BarWidth;

        DrawText("LOCKPICK", x, y - 0.075f, 0.62f, Color.White);
        DrawText(_statusText, x, y + 0.062f, 0.45f, _statusColor);
        DrawRect(x, y, BarWidth, BarHeight, Color.FromArgb(190, 25, 25, 25));
        // This width is SweetSpotWidth × BarWidth, so the drawn green zone matches the hit range.
        DrawRect(sweetCenter, y, SweetSpotWidth * BarWidth, 0.038f, Color.FromArgb(220, 70, 210, 90));
        DrawRect(dotX, y, 0.008f, 0.070f, Color.FromArgb(245, 255, 255, 255));
    }

    private static void DrawRect(float x, float y, float width, float height, Color color)
    {
        Function.Call(Hash.DRAW_RECT, x, y, width, height, color.R, color.G, color.B, color.A);
    }

    private static void DrawText(string text, float x, float y, float scale, Color color)
    {
        Function.Call(Hash.SET_TEXT_FONT, 4);
        Function.Call(Hash.SET_TEXT_SCALE, scale, scale);
        Function.Call(Hash.SET_TEXT_COLOUR, color.R, color.G, color.B, color.A);
        Function.Call(Hash.SET_TEXT_CENTRE, true);
        Function.Call(Hash.SET_TEXT_DROP_SHADOW);
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, text);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_TEXT, x, y);
    }

    private static void PlaySound(string name)
    {
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, name, "", false);
    }
}
