/*
 * Shows the mod's on-screen messages: notifications, large LemonUI scaleform banners that stay for
 * a set time and then fade, one reusable sentence-countdown banner, and help toasts. The static
 * entry points create the single instance on first use through Ensure and then store state on it.
 * OnTick runs every frame. It animates the pool, re-sends the help text and advances each banner's
 * timers using the last frame time. Timed banners stay for their set time, fade over 1500 ms, and
 * are removed 1700 ms after the fade starts. The sentence banner is kept apart from that list and
 * is removed only through HideSentenceTimer, either at once or after its own 1700 ms countdown.
 */
using GTA;
using GTA.Native;
using GTA.Math;
using LemonUI;
using LemonUI.Scaleform;
using System;
using System.Collections.Generic;
using System.Drawing;

public class MessageHub : Script
{
    /* -------------- singleton ---------------- */
    public static MessageHub Instance { get; private set; }

    /// <summary>
    /// The help text and its duration are kept so OnTick can re-issue the same toast while
    /// _helpFramesRemaining counts down.
    /// </summary>
    private string _helpMessage;
    private int _helpDurationMs;
    private int _helpFramesRemaining;

    /* -------------- tiny object‑pool ---------- */
    private readonly ObjectPool _pool = new ObjectPool();
    /// <summary>
    /// Holds the banners created by AddBanner along with their stay and fade timers. Each one is
    /// also in _pool, so both must be removed together.
    /// </summary>
    private readonly List<TimedBanner> _active = new List<TimedBanner>();
    /// <summary>
    /// The one sentence-countdown banner, which is updated in place rather than recreated; null
    /// when none is shown.
    /// </summary>
    private BigMessage _sentenceBanner;
    /// <summary>
    /// Milliseconds left before the fading sentence banner is dropped; zero means no fade is
    /// pending.
    /// </summary>
    private int _sentenceBannerExpires;
    /// <summary>
    /// The colour tag last used for the sentence banner, reused when an update passes no colour.
    /// </summary>
    private string _sentenceTag = "";

    /* -------------- ctor --------------------- */
    public MessageHub()
    {
        // A second construction throws, so callers go through Ensure, which constructs only when
        // Instance is null.
        if (Instance != null) throw new Exception("MessageHub already exists");
        Instance = this;

        Tick += OnTick;
        // An Interval of 0 runs OnTick every frame, which the per-frame help refresh and the
        // millisecond timers rely on.
        Interval = 0;
    }

    private static void Ensure()     // accessor
    { if (Instance == null) new MessageHub(); }

    /// <summary>
    /// Maps a colour to a GTA text colour token; text built with it is closed with ~s~ to reset the
    /// colour. For example, Color.Gold gives ~y~.
    /// </summary>
    private static string ToTag(Color color)
    {
        // Empty means "no recolour".
        if (color == Color.Empty) return "";

        if (color == Color.Red) return "~r~";

        if (color == Color.Green) return "~g~";

        if (color == Color.Blue) return "~b~";

        if (color == Color.Yellow || color == Color.Gold) return "~y~";

        if (color == Color.Orange) return "~o~";

        if (color == Color.Purple || color == Color.Magenta) return "~p~";

        if (color == Color.LightBlue || color == Color.Cyan) return "~b~";   // GTA light-blue tag

        if (color == Color.Gray || color == Color.Silver) return "~c~";

        return ""; // unrecognised colour → no recolor
    }

    public static void ShowNotification(string text)
        => GTA.UI.Notification.Show(text, false);

    /* ---------- BIG scaleform banners ---------- */
    public static void ShowMissionPassed(string title, int stayMs = 7000, string sub = "", Color? color = null)
    {
        Ensure();
        Instance.AddBanner(title, sub, MessageType.MissionPassedOldGen, stayMs, color);
    }
    public static void ShowBusted(string title = "Busted", string sub = "",
                                  int stayMs = 4000, Color? color = null)
    {
        Ensure();
        Instance.AddBanner(title, sub, MessageType.Wasted, stayMs, color);
    }
    public static void ShowOrUpdateSentenceTimer(int daysLeft, int hoursLeft, Color? color = null)
    {
        Ensure();

        // For example, daysLeft 1 and hoursLeft 5 give "1 day 5h left", while 3 and 0 give "3 days
        // 0h left".
        string txt = $"{daysLeft} day{(daysLeft == 1 ? "" : "s")} {hoursLeft}h left";
        string tag = color != null ? ToTag(color.Value) : Instance._sentenceTag;

        if (tag == null) tag = "";

        // A banner fading out after a hide is dropped, so the refresh below shows a new one.
        if (Instance._sentenceBannerExpires > 0) HideSentenceTimer(true);
        if (Instance._sentenceBanner == null)
        {
            Instance._sentenceTag = tag;
            Instance._sentenceBanner = new BigMessage(tag + txt + "~s~", "")
            { Type = MessageType.MissionPassedOldGen, Visible = true };
            Instance._pool.Add(Instance._sentenceBanner);
        }
        else
        {
            // Without a new colour the previous tag is kept, so a red timer stays red across
            // updates.
            if (color != null) Instance._sentenceTag = tag;
            Instance._sentenceBanner.Title = Instance._sentenceTag + txt + "~s~";
            Instance._sentenceBanner.Visible = true;
        }
    }
    public static void HideSentenceTimer(bool immediate = false)
    {
        if (Instance?._sentenceBanner == null) return;

        if (immediate)
        {
            Instance._pool.Remove(Instance._sentenceBanner);
            Instance._sentenceBanner = null;
            Instance._sentenceBannerExpires = 0;
        }
        else
        {
            Instance._sentenceBanner.FadeOut(1500);          // 1.5s fade
            // OnTick counts this down. The extra 200 ms over the fade lets it finish before
            // removal. At about 60 fps, with dt truncated to 16 ms, that is about 107 frames.
            Instance._sentenceBannerExpires = 1700;
        }
    }

    /* ---------- quick GTA-style help toast ---------- */
    public static void ShowHelp(string msg, int ms = 4000, bool sound = true)
    {
        Ensure();

        // Start the help text now, then keep refreshing it from OnTick for a short window.
        if (sound)
            Function.Call(Hash.PLAY_SOUND_FRONTEND,
                          -1, "SELECT", "HUD_FRONTEND_DEFAULT_SOUNDSET");
        Instance._helpMessage = msg;
        Instance._helpDurationMs = ms;
        // The help is re-sent for the next 45 frames, about three quarters of a second at 60 fps.
        Instance._helpFramesRemaining = 45;
        BeginHelp(msg, ms);
    }

    private static void BeginHelp(string message, int durationMs)
    {
        Function.Call(Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP, "STRING");
        Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message);
        Function.Call(Hash.END_TEXT_COMMAND_DISPLAY_HELP, 0, false, true, durationMs);
    }

    /* -------------------------------------------
     *            INTERNALS
     * -------------------------------------------*/
    private class TimedBanner
    {
        public BigMessage Msg;
        public int StayMs;
        public int Elapsed;
        public bool Fading;
    }

    /// <summary>
    /// A new MissionPassedOldGen banner first removes the sentence banner and every timed banner of
    /// that type, so only one shows at a time. Wasted banners are not cleared this way and can
    /// stack.
    /// </summary>
    private void AddBanner(string title, string sub,
                           MessageType type, int stayMs, Color? color = null)
    {
        /* ── kill an active sentence-timer instantly ────────────────── */
        if (type == MessageType.MissionPassedOldGen && _sentenceBanner != null)
            HideSentenceTimer(true);

        if (type == MessageType.MissionPassedOldGen)
        {
            for (int i = _active.Count - 1; i >= 0; --i)
            {
                if (_active[i].Msg.Type == MessageType.MissionPassedOldGen)
                {
                    _pool.Remove(_active[i].Msg);
                    _active.RemoveAt(i);
                }
            }
        }

        // Build recolour tag (empty when no colour ⇒ default LS font colours)
        string tag = color != null ? ToTag(color.Value) : "";

        // An empty subtitle stays empty instead of becoming a bare tag pair.
        BigMessage msg = new BigMessage(tag + title + "~s~",
                                        string.IsNullOrEmpty(sub) ? ""
                                                                  : tag + sub + "~s~")
        {
            Type = type,
            Visible = true
        };

        _pool.Add(msg);
        _active.Add(new TimedBanner { Msg = msg, StayMs = stayMs });
    }

    private void OnTick(object sender, EventArgs e)
    {
        _pool.Process();                               // animate banners

        // The cast truncates, so a 16.7 ms frame counts as 16 and the timers run slightly long.
        int dt = (int)(Game.LastFrameTime * 1000f);        // ms since last frame
        if (_helpFramesRemaining > 0 && !string.IsNullOrEmpty(_helpMessage))
        {
            BeginHelp(_helpMessage, _helpDurationMs);
            _helpFramesRemaining--;
        }

        /* iterate old banners, fade / remove them.
           Big message fade-out takes ~1.5 sec. */
        for (int i = _active.Count - 1; i >= 0; --i)
        {
            // The loop walks backwards so RemoveAt does not skip the next entry. With the 7000 ms
            // default stay of ShowMissionPassed, fading begins after about 7 s and removal follows
            // 1.7 s later.
            var tb = _active[i];
            tb.Elapsed += dt;

            if (!tb.Fading && tb.Elapsed >= tb.StayMs)
            {
                tb.Msg.FadeOut(1500);
                tb.Fading = true;
                // Elapsed restarts so the 1700 ms check measures the time since the fade began.
                tb.Elapsed = 0;
            }
            else if (tb.Fading && tb.Elapsed >= 1700)
            {
                _pool.Remove(tb.Msg);
                _active.RemoveAt(i);
            }
        }

        // ─── sentence banner cleanup ───────────────────────────────
        if (_sentenceBanner != null && _sentenceBannerExpires > 0)
        {
            _sentenceBannerExpires -= dt;
            if (_sentenceBannerExpires <= 0)
            {
                _pool.Remove(_sentenceBanner);
                _sentenceBanner = null;
                _sentenceBannerExpires = 0;
            }
        }
    }
}
