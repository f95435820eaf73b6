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
            Assert.Contains("[notify] ~y~Better Chases+ not detected. Running in standard mode.", game.Output);
            string settings = File.ReadAllText(Path.Combine(game.Folder, "scripts", "SurrenderAndServeSettings.ini"));
            Assert.Contains("MenuKey = F11", settings);
            Assert.Contains("JailEscapeEnabled = True", settings);
            Assert.Contains("SurrenderOnlyMode = False", settings);
            string lockpick = File.ReadAllText(Path.Combine(game.Folder, "scripts", "LockpickVSettings.ini"));
            Assert.Contains("PickKey = Space", lockpick);
        }
    }
}
