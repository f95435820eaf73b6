/*  ModSettings.cs ─ Static, in-memory settings shared by every script.
 *
 *  • Centralises all tunable values so gameplay and menu code read/write one place.
 *  • The settings menu loads these from and saves them to its ini file.
 *  • Thread‑safe simply because everything runs on GTA V’s single script thread.
 */

internal static class ModSettings
{
    /* ──────────  DEFAULTS  ────────── */
    public const int DefaultLockpickChancePercent = 35;   // 0‑100 %

    /* ──────────  USER‑CHANGEABLE AT RUNTIME  ──────────
     * Change these fields from anywhere (the settings menu already does so) and
     * the new value takes effect on the next frame. */

    public static bool JailEscapeEnabled { get; set; } = true;
    /// <summary>
    /// Menu code writes these when it loads or saves the ini file, so the defaults apply only until
    /// LoadSettings runs.
    /// </summary>
    public static bool PrisonEscapeEnabled { get; set; } = true;
    public static bool CommunityServiceEnabled { get; set; } = true;
    public static bool UsePoliceTransport { get; set; } = true;
    public static bool BountyHuntersEnabled { get; set; } = true;

    /// <summary>
    /// When true the mod auto-releases immediately on surrender and only gives
    /// a small cash fine — i.e. vanilla "busted and released" behaviour.
    /// </summary>
    public static bool SurrenderOnlyMode { get; set; } = false;
}
