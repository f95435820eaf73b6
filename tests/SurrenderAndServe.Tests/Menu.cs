using System.Linq;

/// <summary>Key presses that reach the settings menu's items, as a player types them.</summary>
public static class Menu
{
    public const int Features = 0, Custody = 1, Debug = 2, Bounty = 3, Extras = 4;

    /// <summary>Opens the settings menu, the submenu and activates its item (indexes from the top).</summary>
    public static string[] Pick(int submenu, int item) =>
        new[] { "press F11" }.Concat(Down(submenu)).Concat(new[] { "press Enter" })
                             .Concat(Down(item)).Concat(new[] { "press Enter" }).ToArray();

    /// <summary>Back out of a submenu and the main menu.</summary>
    public static readonly string[] Close = { "press Back", "press Back" };

    private static string[] Down(int count) => Enumerable.Repeat("press Down", count).ToArray();
}
