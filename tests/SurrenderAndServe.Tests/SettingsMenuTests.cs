/*
 * Checks the start-up notice, the two ini files written with defaults, navigation and saving in
 * the settings menu, the pad chord that toggles it, and the timing of help, notify and banner
 * output. One test shares a folder between two Game runs, so a value saved by the first is read by
 * the second, then deletes the folder.
 */
using System.IO;
using Xunit;

/// <summary>Issue 2: start, the settings menu, and MessageHub's output.</summary>
public class SettingsMenuTests
{
    [Fact]
    public void StartSaysStandardModeAndWritesBothIniFilesWithDefaults()
    {
        using (var game = new Game())
        {
            game.Run("wait 100");
            // With no optional chase script present, the start notice reports standard mode, and
            // no script error may be printed.
            Assert.Contains("[notify] ~y~Better Chases+ not detected. Running in standard mode.", game.Output);
            Assert.DoesNotContain("[script error]", game.Output);
            // Both ini files are written under scripts in the game folder.
            string settings = File.ReadAllText(Path.Combine(game.Folder, "scripts", "SurrenderAndServeSettings.ini"));
            Assert.Contains("MenuKey = F11", settings);
            Assert.Contains("JailEscapeEnabled = True", settings);
            Assert.Contains("UsePoliceTransport = True", settings);
            Assert.Contains("SurrenderOnlyMode = False", settings);
            string lockpick = File.ReadAllText(Path.Combine(game.Folder, "scripts", "LockpickVSettings.ini"));
            Assert.Contains("PickKey = Space", lockpick);
            Assert.Contains("PickButton = Context", lockpick);
        }
    }

    [Fact]
    public void MenuNavigatesTogglesSavesAndShowsTheSavedValueOnTheNextStart()
    {
        // The folder is made up front so it outlives the first Game and the second can read what
        // was saved.
        string folder = Game.NewFolder();
        string ini = Path.Combine(folder, "scripts", "SurrenderAndServeSettings.ini");
        using (var game = new Game(folder: folder))
        {
            Assert.Contains("[menu] Surrender & Serve - Settings: > Features | Custody | Debug actions | Bounty hunters | Extras", game.Run("press F11"));
            // Down, Down, Up lands on the second entry, Custody.
            Assert.Contains("Surrender & Serve - Settings: Features | > Custody |", game.Run("press Down", "press Down", "press Up"));
            Assert.Contains("Surrender & Serve - Custody: > [x] Police transport", game.Run("press Enter"));
            Assert.Contains("Surrender & Serve - Settings: Features | > Custody |", game.Run("press Back"));
            Assert.Contains("Surrender & Serve - Debug: > Force 1-star jail |", game.Run("press Down", "press Enter"));
            Assert.Contains("Surrender & Serve - Bounty Hunters: > Place bounty 1★ (2 hunters) |", game.Run("press Back", "press Down", "press Enter"));
            Assert.Contains("Surrender & Serve - Extras: > [ ] Surrender-only (vanilla busted)", game.Run("press Back", "press Down", "press Enter"));

            string features = game.Run("press Back", "press Down", "press Enter");
            Assert.Contains("Surrender & Serve - Features: > [x] Jail escape | [x] Prison escape | [x] Community service | [x] Bounty hunters", features);
            // Enter on the first Features entry clears Jail escape and writes it to the ini at
            // once, before the menu is closed.
            Assert.Contains("> [ ] Jail escape", game.Run("press Enter"));
            Assert.Contains("JailEscapeEnabled = False", File.ReadAllText(ini));
            // Back closes the submenu, then F11 closes the main menu.
            Assert.Contains("[menu] closed Surrender & Serve - Settings", game.Run("press Back", "press F11"));
        }

        // Changes the menu key between runs, so the second Game must answer F10 and ignore F11.
        File.WriteAllText(ini, File.ReadAllText(ini).Replace("MenuKey = F11", "MenuKey = F10"));
        using (var game = new Game(folder: folder))
        {
            Assert.DoesNotContain("[menu]", game.Run("press F11"));
            game.Run("press F10");
            Assert.Contains("Surrender & Serve - Features: > [ ] Jail escape | [x] Prison escape", game.Run("press Enter"));
        }
        // Runs only after both Games are disposed; a failing assert above skips it.
        Game.Delete(folder);
    }

    [Fact]
    public void PadChordOfMenuButtonsTogglesTheMenuAndTheToggleClosesAnOpenSubmenu()
    {
        using (var game = new Game())
        {
            // Each control sent in its own command opens nothing; only both in one command open
            // the menu.
            Assert.DoesNotContain("[menu]", game.Run("control FrontendLeft", "control Reload"));
            Assert.Contains("[menu] Surrender & Serve - Settings: > Features", game.Run("control FrontendLeft Reload"));
            Assert.Contains("[menu] closed Surrender & Serve - Settings", game.Run("control FrontendLeft Reload"));

            // With a submenu open, the toggle closes it instead of opening the main menu on top of it.
            game.Run("press F11", "press Enter");
            // F11 with Features open closes that submenu and leaves no menu drawn.
            string toggled = game.Run("press F11", "wait 100", "screen");
            Assert.Contains("[menu] closed Surrender & Serve - Features", toggled);
            Assert.DoesNotContain("menu: ", toggled);
        }
    }

    [Fact]
    public void HelpNotificationsAndABannerThatShowsFadesAndGoes()
    {
        using (var game = new Game())
        {
            string jailed = game.Run(Menu.Pick(Menu.Debug, 0));
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to open the jail menu.", jailed);
            game.Run(Menu.Close);
            // E then Enter pays bail from the jail menu.
            game.Run("press E", "press Enter");
            game.RunUntil("[banner] ~r~Released~s~ | ");
            Assert.Contains("[notify] Bail paid – you're free!", game.Output);

            // Timed from the release banner: still shown at 6 s, fading at 8.2 s and gone by 9.8
            // s.
            string shown = game.Run("wait 6000", "screen");
            Assert.Contains("[screen] banner: ~r~Released~s~ | ", shown);
            Assert.DoesNotContain("(fading)", shown);
            Assert.Contains("[screen] banner: ~r~Released~s~ |  (fading)", game.Run("wait 2200", "screen"));
            Assert.DoesNotContain("Released", game.Run("wait 1600", "screen"));
        }
    }
}
