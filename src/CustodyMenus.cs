/*
 * Static front for two LemonUI menus, jail and prison, each a Script reached through its static
 * Inst. Show creates the menu on first use, stores the bail price function and a callback, then
 * rebuilds and opens it. Choosing an item hides the menu, invokes the callback with the choice and
 * drops the callback, so each Show yields at most one choice. Both Open properties are false until
 * their menu exists.
 */
using System;
using GTA;
using GTA.Native;
using LemonUI;
using LemonUI.Menus;
public static class CustodyMenus
{
    public static void ShowJailMenu(Func<int> bailPriceFunc, Action<JailChoice> cb) => JailMenu.Show(bailPriceFunc, cb);
    /// <summary>
    /// Callers poll this so the jail menu is not reopened while it is visible.
    /// </summary>
    public static bool JailMenuOpen => JailMenu.Inst != null && JailMenu.Inst.IsOpen;
        public static void ShowPrisonMenu(Func<int> bailPriceFunc, Action<PrisonChoice> cb) => PrisonMenu.Show(bailPriceFunc, cb);
    public static bool PrisonMenuOpen => PrisonMenu.Inst != null && PrisonMenu.Inst.IsOpen;
    public enum JailChoice    { BailOut, Escape }
    public enum PrisonChoice  { BailOut, Escape, CommunityService }

    // ─────────────────────────────────────────────────────────────────────
    // JAIL  (short local lock-up – bail or escape)
    // ─────────────────────────────────────────────────────────────────────
    public sealed class JailMenu : Script
    {
        /// <summary>
        /// Set by the constructor, so whichever instance was built last is the one Show and
        /// JailMenuOpen use.
        /// </summary>
        public static JailMenu Inst;
        private Action<JailChoice> callback;
        private Func<int> bailCalculator;
        public  bool IsOpen => menu.Visible;

        /* ---- LemonUI plumbing ---- */
        private readonly ObjectPool   pool = new ObjectPool();
        private readonly NativeMenu     menu = new NativeMenu("County Jail");

        public JailMenu()
        {
            Inst = this;
            // The pool must be processed on every tick for the menu to draw and take input.
            Tick += (_, __) => pool.Process();
            Interval = 0;
            pool.Add(menu);
        }

        /// <summary>
        /// Each call replaces the previous callback. A menu closed without a choice keeps its
        /// callback until the next Show.
        /// </summary>
        public static void Show(Func<int> getBailPrice, Action<JailChoice> cb)
        {
            if (Inst == null) new JailMenu();
            Inst.bailCalculator = getBailPrice;
            Inst.callback       = cb;
            Inst.BuildAndOpen();
        }

        /// <summary>
        /// Items are rebuilt on every open, so the bail label and escape status reflect the moment
        /// of opening. Without a price function the label shows $0.
        /// </summary>
        private void BuildAndOpen()
        {
            menu.Clear();

            // dynamic bail price
            int cost = bailCalculator?.Invoke() ?? 0;
            var bailItem = new NativeItem($"Bail Out  (${cost:N0})");
            bailItem.Activated += (_, __) => Select(JailChoice.BailOut);

            // Check escape status
            bool escapeAttempted = JailEscapeSystem.Instance != null && JailEscapeSystem.Instance.HasEscapeBeenAttempted();
            bool escapeAvailable = JailEscapeSystem.Instance != null && JailEscapeSystem.Instance.HasLockpickForCurrentArrest();
            // Labels are checked in order: disabled in settings, already attempted, lockpick held,
            // otherwise no lockpick. For example, with escape enabled and a failed attempt, the
            // label shows "(Failed)" even if a lockpick is held.
            string escapeText = !ModSettings.JailEscapeEnabled   ? "Attempt Escape (Disabled)" :
                               escapeAttempted ? "Attempt Escape (Failed)" :
                               escapeAvailable ? "Attempt Escape" : "Attempt Escape (No Lockpick)";

            var escapeItem = new NativeItem(escapeText);
            escapeItem.Activated += (_, __) => Select(JailChoice.Escape);

            // Disable escape option if already attempted, not available, or disabled in settings
            if (!ModSettings.JailEscapeEnabled || escapeAttempted || !escapeAvailable)
            {
                escapeItem.Enabled = false;
            }

            menu.Add(bailItem);
            menu.Add(escapeItem);

            menu.Visible = true;
        }

        /// <summary>
        /// Clearing the callback means a second activation before the next Show does nothing.
        /// </summary>
        private void Select(JailChoice c) { menu.Visible = false; callback?.Invoke(c); callback = null; }
    }


    // ─────────────────────────────────────────────────────────────────────
    // PRISON  (long-term sentence – optional escape or CS)
    // ─────────────────────────────────────────────────────────────────────
    public sealed class PrisonMenu : Script
    {
        public static PrisonMenu Inst;
        private Action<PrisonChoice> callback;
        private Func<int> bailCalculator;
        public bool IsOpen => menu.Visible;

        private readonly ObjectPool   pool = new ObjectPool();
        private readonly NativeMenu     menu = new NativeMenu("State Prison");
        public  PrisonMenu()
        {
            Inst = this;
            Tick += (_, __) => pool.Process();
            Interval = 0;
            pool.Add(menu);
        }

        public static void Show(Func<int> getBailPrice, Action<PrisonChoice> cb)
        {
            if (Inst == null) new PrisonMenu();
            Inst.bailCalculator = getBailPrice;
            Inst.callback       = cb;
            Inst.BuildAndOpen();
        }

        /// <summary>
        /// Works like the jail menu but has no lockpick or attempt checks; only the settings grey
        /// out the escape and community service items.
        /// </summary>
        private void BuildAndOpen()
        {
            menu.Clear();

            int cost = bailCalculator?.Invoke() ?? 0;
            var bailItem = new NativeItem($"Pay Bail  (${cost:N0})");
            bailItem.Activated += (_, __) => Select(PrisonChoice.BailOut);

            string escapeText = !ModSettings.PrisonEscapeEnabled ? "Attempt Escape (Disabled)" :
                               "Attempt Escape";
            var escapeItem = new NativeItem(escapeText);
            escapeItem.Activated += (_, __) => Select(PrisonChoice.Escape);

            // Disable escape option if prison escape is disabled
            if (!ModSettings.PrisonEscapeEnabled)
            {
                escapeItem.Enabled = false;
            }

            // The label and the Enabled flag both follow the same setting, so a greyed-out item
            // always reads "(Disabled)".
            var csItem   = new NativeItem(ModSettings.CommunityServiceEnabled ? "Community Service" : "Community Service (Disabled)");
            csItem.Activated += (_, __) => Select(PrisonChoice.CommunityService);
            // Disable if CS is disabled
            csItem.Enabled = ModSettings.CommunityServiceEnabled;

            menu.Add(bailItem);
            menu.Add(escapeItem);
            menu.Add(csItem);
            menu.Visible = true;
        }

        /// <summary>
        /// Same one-shot pattern as the jail menu: hide, invoke once, drop the callback.
        /// </summary>
        private void Select(PrisonChoice c) { menu.Visible = false; callback?.Invoke(c); callback = null; }
    }

}
