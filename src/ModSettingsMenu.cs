/*
 * Builds an in-game settings menu with LemonUI and keeps the shared ModSettings flags in step with
 * an ini file. The constructor loads the file into ModSettings, writes it straight back, builds
 * the menu tree and registers all six menus in one pool. Each checkbox sets its flag and saves the
 * whole file at once. The menu toggles when the configured key is released or when both controller
 * controls become held, and it is rebuilt before each toggle. Debug and bounty entries call into
 * other systems through their Instance properties.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using LemonUI;
using LemonUI.Extensions;
using LemonUI.Menus;

/// <summary>
/// GTA-style settings menu implemented with LemonUI.
/// Toggle with the configured menu key or the controller button combo.
/// </summary>
public class ModSettingsMenu : Script
{
    /// <summary>
    /// Holds the ini contents. LoadSettings reads from it, and SaveSettings writes every value back
    /// and saves the file.
    /// </summary>
    private readonly ScriptSettings _settings;
    private const string SettingsPath = @"scripts\SurrenderAndServeSettings.ini";
    /// <summary>
    /// The section for input keys; only MenuKey is stored here.
    /// </summary>
    private const string InputSection = "Settings";
    /// <summary>
    /// Used both as the ini section for feature flags and as the Features menu subtitle and submenu
    /// title.
    /// </summary>
    private const string FeatureSection = "Features";

    private Keys _menuKey;
    /// <summary>
    /// Whether both menu controls were held on the previous frame, for edge detection in OnTick.
    /// </summary>
    private bool _menuButtonsDown;

    private readonly ObjectPool _pool = new ObjectPool();
    private readonly NativeMenu _mainMenu = new NativeMenu("Surrender & Serve", "Settings");
    private readonly NativeMenu _featuresMenu = new NativeMenu("Surrender & Serve", FeatureSection);
    private readonly NativeMenu _custodyMenu = new NativeMenu("Surrender & Serve", "Custody");
    private readonly NativeMenu _debugMenu = new NativeMenu("Surrender & Serve", "Debug");
    private readonly NativeMenu _bountyMenu = new NativeMenu("Surrender & Serve", "Bounty Hunters");
    private readonly NativeMenu _extrasMenu = new NativeMenu("Surrender & Serve", "Extras");

    public ModSettingsMenu()
    {
        // Settings load before BuildMenus so the checkboxes start with the stored values.
        _settings = ScriptSettings.Load(SettingsPath);
        LoadSettings();
        BuildMenus();

        _pool.Add(_mainMenu);
        _pool.Add(_featuresMenu);
        _pool.Add(_custodyMenu);
        _pool.Add(_debugMenu);
        _pool.Add(_bountyMenu);
        _pool.Add(_extrasMenu);

        Tick += OnTick;
        KeyUp += OnKeyUp;
        Interval = 0;
    }

    private void LoadSettings()
    {
        // A missing key falls back to F11, and each flag below falls back to its listed default.
        _menuKey = _settings.GetValue<Keys>(InputSection, "MenuKey", Keys.F11);
        ModSettings.JailEscapeEnabled = _settings.GetValue(FeatureSection,
                                                           nameof(ModSettings.JailEscapeEnabled),
                                                           true);
        ModSettings.PrisonEscapeEnabled = _settings.GetValue(FeatureSection,
                                                             nameof(ModSettings.PrisonEscapeEnabled),
                                                             true);
        ModSettings.CommunityServiceEnabled = _settings.GetValue(FeatureSection,
                                                                 nameof(ModSettings.CommunityServiceEnabled),
                                                                 true);
        ModSettings.UsePoliceTransport = _settings.GetValue(FeatureSection,
                                                            nameof(ModSettings.UsePoliceTransport),
                                                            true);
        ModSettings.BountyHuntersEnabled = _settings.GetValue(FeatureSection,
                                                               nameof(ModSettings.BountyHuntersEnabled),
                                                               true);
        ModSettings.SurrenderOnlyMode = _settings.GetValue(FeatureSection,
                                                            nameof(ModSettings.SurrenderOnlyMode),
                                                            false);
        // Writing the values back at once adds any missing keys to the file with their defaults.
        SaveSettings();
    }

    private void SaveSettings()
    {
        _settings.SetValue(InputSection, "MenuKey", _menuKey);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.JailEscapeEnabled),
                           ModSettings.JailEscapeEnabled);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.PrisonEscapeEnabled),
                           ModSettings.PrisonEscapeEnabled);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.CommunityServiceEnabled),
                           ModSettings.CommunityServiceEnabled);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.UsePoliceTransport),
                           ModSettings.UsePoliceTransport);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.BountyHuntersEnabled),
                           ModSettings.BountyHuntersEnabled);
        _settings.SetValue(FeatureSection,
                           nameof(ModSettings.SurrenderOnlyMode),
                           ModSettings.SurrenderOnlyMode);
        _settings.Save();
    }

    private void BuildMenus()
    {
        // Every toggle calls this, so clearing first stops items and submenu links from being
        // added again on each open.
        _mainMenu.Clear();
        _featuresMenu.Clear();
        _custodyMenu.Clear();
        _debugMenu.Clear();
        _bountyMenu.Clear();
        _extrasMenu.Clear();

        // Each checkbox reads ModSettings now for its initial state. On change it sets the flag
        // and saves the file.
        var jailToggle = Checkbox("Jail escape", ModSettings.JailEscapeEnabled, value =>
        {
            ModSettings.JailEscapeEnabled = value;
            SaveSettings();
        });

        var prisonToggle = Checkbox("Prison escape", ModSettings.PrisonEscapeEnabled, value =>
        {
            ModSettings.PrisonEscapeEnabled = value;
            SaveSettings();
        });

        var communityServiceToggle = Checkbox("Community service",
                                               ModSettings.CommunityServiceEnabled,
                                               value =>
                                               {
                                                   ModSettings.CommunityServiceEnabled = value;
                                                   SaveSettings();
                                               });

        var transportToggle = Checkbox("Police transport", ModSettings.UsePoliceTransport, value =>
        {
            ModSettings.UsePoliceTransport = value;
            SaveSettings();
        });

        var bountyToggle = Checkbox("Bounty hunters", ModSettings.BountyHuntersEnabled, value =>
        {
            ModSettings.BountyHuntersEnabled = value;
            SaveSettings();
        });

        _featuresMenu.Add(jailToggle);
        _featuresMenu.Add(prisonToggle);
        _featuresMenu.Add(communityServiceToggle);
        _featuresMenu.Add(bountyToggle);
        // Transport is the only item in the Custody menu; the other flags, apart from
        // surrender-only, sit in Features.
        _custodyMenu.Add(transportToggle);

        var surrenderOnlyToggle = Checkbox("Surrender-only (vanilla busted)",
                                            ModSettings.SurrenderOnlyMode,
                                            value => { ModSettings.SurrenderOnlyMode = value; SaveSettings(); });
        _extrasMenu.Add(surrenderOnlyToggle);

        // AddSubMenu adds an entry to the main menu that opens the given menu, and its Title is
        // the label shown.
        var featuresSubmenu = _mainMenu.AddSubMenu(_featuresMenu);
        featuresSubmenu.Title = FeatureSection;

        var custodySubmenu = _mainMenu.AddSubMenu(_custodyMenu);
        custodySubmenu.Title = "Custody";

        var debugSubmenu = _mainMenu.AddSubMenu(_debugMenu);
        debugSubmenu.Title = "Debug actions";

        var bountySubmenu = _mainMenu.AddSubMenu(_bountyMenu);
        bountySubmenu.Title = "Bounty hunters";

        var extrasSubmenu = _mainMenu.AddSubMenu(_extrasMenu);
        extrasSubmenu.Title = "Extras";

        // The null-conditional call does nothing when the custody system has no instance.
        AddDebugItem("Force 1-star jail", () =>
                     CustodyManager.Instance?.BookPlayer(1));

        AddDebugItem("Start prison sentence", StartPrisonSentence);
        AddDebugItem("Teleport to jail cell", TeleportToJailCell);
        AddDebugItem("Start jail escape", StartJailEscape);
        AddDebugItem("Play lockpick minigame", PlayLockpickMinigame);
        AddDebugItem("Lock jail door", CellDoorLock.Lock);

        AddDebugItem("Unlock jail door", CellDoorLock.Unlock);

        AddDebugItem("Equip jail outfit", () =>
                     ClothesManager.EquipPrisonJumpsuit(Game.Player.Character));
        AddDebugItem("Restore outfit", () => ClothesManager.Restore(Game.Player.Character));
        AddDebugItem("Clear wanted level", ClearWantedLevel);

        /* Bounty hunter debug items */
        AddBountyItem("Place bounty 1★ (2 hunters)", () => BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.WantedLevel, 1));
        AddBountyItem("Place bounty 2★ (4 hunters)", () => BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.WantedLevel, 2));
        AddBountyItem("Place bounty 3★ (6 hunters)", () => BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.WantedLevel, 3));
        AddBountyItem("Place bounty 4★ (8 hunters)", () => BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.WantedLevel, 4));
        AddBountyItem("Place bounty 5★ (10 hunters)", () => BountyHunterSystem.Instance?.PlaceBounty(BountyTrigger.WantedLevel, 5));
        AddBountyItem("Spawn wave now", () => BountyHunterSystem.Instance?.DebugSpawnWaveNow());
        AddBountyItem("Show bounty status", ShowBountyStatus);
        // Clearing resolves the bounty as not delivered.
        AddBountyItem("Clear bounty", () => BountyHunterSystem.Instance?.ResolveBounty(delivered: false));
    }

    private static NativeCheckboxItem Checkbox(string title, bool initialValue, Action<bool> onChanged)
    {
        var item = new NativeCheckboxItem(title, initialValue);
        // The handler reads item.Checked, so the callback always gets the box's new state.
        item.CheckboxChanged += (_, __) => onChanged(item.Checked);
        return item;
    }

    private void AddDebugItem(string title, Action action)
    {
        var item = new NativeItem(title);
        item.Activated += (_, __) => action();
        _debugMenu.Add(item);
    }

    private void AddBountyItem(string title, Action action)
    {
        var item = new NativeItem(title);
        item.Activated += (_, __) => action();
        _bountyMenu.Add(item);
    }

    private static void ShowBountyStatus()
    {
        // Falls back to a fixed message when the bounty system has no instance.
        string status = BountyHunterSystem.Instance?.GetDebugStatus()
                        ?? "Bounty system unavailable.";
        MessageHub.ShowNotification("~y~[Bounty] ~s~" + status);
    }

    private void OnTick(object sender, EventArgs e)
    {
        _pool.Process();

        // Both controls must be held in the same frame.
        bool buttonsDown = Game.IsControlPressed(SurrenderMechanic.MenuButton1)
                            && Game.IsControlPressed(SurrenderMechanic.MenuButton2);

        // Toggles only on the frame the pair becomes held, so keeping both held does not flip the
        // menu every frame.
        if (buttonsDown && !_menuButtonsDown)
            ToggleMainMenu();

        _menuButtonsDown = buttonsDown;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        // Key-up fires once per press, so one press toggles the menu once.
        if (e.KeyCode == _menuKey)
            ToggleMainMenu();
    }

    /// <summary>
    /// Rebuilding the menus before showing them makes the items reflect the current settings. With
    /// any of the menus open, a submenu included, the toggle closes them all.
    /// </summary>
    private void ToggleMainMenu()
    {
        BuildMenus();
        if (_pool.AreAnyVisible) _pool.HideAll(); else _mainMenu.Visible = true;
    }

    private static void TeleportToJailCell()
    {
        var player = Game.Player.Character;
        // Places the player at JailCellPos facing 180 degrees, then locks the cell door so the
        // player starts shut inside.
        player.Position = JailCellPos;
        player.Heading = 180f;
        CellDoorLock.Lock();
    }

    private static void StartJailEscape()
    {
        // Unlike StartPrisonSentence, this respects the setting and only shows a notification when
        // it is off.
        if (!ModSettings.JailEscapeEnabled)
        {
            MessageHub.ShowNotification("Jail escape is disabled in settings.");
            return;
        }

        JailEscapeSystem.Instance?.StartEscapeMission();
    }

    private static void PlayLockpickMinigame()
    {
        try
        {
            // The instance is built on demand. The second check covers a construction that leaves
            // Instance unset.
            if (LockpickMinigame.Instance == null)
                new LockpickMinigame();

            if (LockpickMinigame.Instance == null)
            {
                MessageHub.ShowNotification("~r~Unable to start lockpick minigame.");
                return;
            }

            // Stopping any running session and dropping earlier handlers before subscribing keeps
            // repeated tests from stacking callbacks.
            LockpickMinigame.Instance.Stop();
            LockpickMinigame.Instance.ClearResultHandlers();
            LockpickMinigame.Instance.OnSuccess += OnDebugLockpickSuccess;
            LockpickMinigame.Instance.OnFailure += OnDebugLockpickFailure;
            LockpickMinigame.Instance.Start();
        }
        catch (Exception ex)
        {
            // Any exception from setup or start is shown as a red notification instead of reaching
            // the script host.
            MessageHub.ShowNotification($"~r~Lockpick test failed:~s~ {ex.Message}");
        }
    }

    private static void OnDebugLockpickSuccess()
    {
        MessageHub.ShowNotification("~g~Lockpick test succeeded.");
        // Each result handler stops the minigame after reporting.
        LockpickMinigame.Instance?.Stop();
    }

    private static void OnDebugLockpickFailure()
    {
        MessageHub.ShowNotification("~r~Lockpick test failed.");
        LockpickMinigame.Instance?.Stop();
    }

    private void StartPrisonSentence()
    {
        // Ensure the feature is enabled for debug purposes.
        ModSettings.PrisonEscapeEnabled = true;
        // Saving persists the forced flag to the ini file.
        SaveSettings();
        // PrisonSystem is created when it is missing, then told to start the sentence.
        if (PrisonSystem.Instance == null)
            new PrisonSystem();

        PrisonSystem.Instance?.SendToPrison(7);
    }

    private static void ClearWantedLevel()
    {
        BCPlusIntegration.ClearWantedState(5, true, true);
    }

    /// <summary>
    /// The cell location used by the teleport debug action.
    /// </summary>
    private static readonly Vector3 JailCellPos =
        new Vector3(459.6233f, -994.4921f, 24.91f);
}
