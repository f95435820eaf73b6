/*
 * Drives a scripted game through the jail scenarios with xUnit. Each test opens a Game, sends it
 * text commands such as key presses, waits, teleports and state dumps, and asserts on the printed
 * lines that come back. Set and Call reach private members by path, to grant a lockpick or to
 * shorten a sentence instead of waiting it out. The helpers Jail and OpenCellDoorLockpick chain
 * menu steps so a test reaches the cell and the door in a fixed order. Pick reads the on-screen
 * bar each frame to time one press, and Seconds parses the jail bar so changes to the sentence can
 * be measured.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Issue 4: jail, the jail menu, jail escape, the lockpick minigame, community service and the debug actions.</summary>
public class JailTests
{
    /// <summary>
    /// Outfit strings as the state dump prints them: Jumpsuit is what jailing puts on, and
    /// OwnClothes is what release or escape must restore, so the pair checks that clothes are saved
    /// and given back.
    /// </summary>
    private const string Jumpsuit = "3:12/5 4:11/5 5:0/0 6:7/2";
    private const string OwnClothes = "3:1/0 4:2/1 5:0/0 6:3/0";
    private const string Cell = "[state] position (459.6, -994.5, 24.9)";
    /// <summary>
    /// The same door is printed in both states, differing only in the last word, so Contains can
    /// tell locked from unlocked.
    /// </summary>
    private const string DoorLocked = "[state] door 631614199 at (461.8, -994.4, 25.1) locked";
    private const string DoorUnlocked = "[state] door 631614199 at (461.8, -994.4, 25.1) unlocked";

    /// <summary>
    /// Parses with the invariant culture, so the dotted decimals in screen text parse the same
    /// under any machine locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Debug 'Force 1-star jail', with a pistol in hand; returns what the jailing printed.</summary>
    private static string Jail(Game game)
    {
        // Gives a pistol with 25 rounds first, so later checks can see it taken while jailed and
        // returned as Pistol(25). It then picks the first Debug entry.
        string jailed = game.Run(new[] { "weapon Pistol 25" }.Concat(Menu.Pick(Menu.Debug, 0)).ToArray());
        // Closes the menu after jailing so that later presses such as E reach the jail rather than
        // the settings menu.
        game.Run(Menu.Close);
        return jailed;
    }

    /// <summary>
    /// Plays the lockpick by the bar on the screen: presses once the pick is inside the green zone
    /// (a hit) or well outside it (a miss). The screen shows the frame before, and a key release
    /// lands two frames later, so the pick is led by one or three frames.
    /// </summary>
    private static void Pick(Game game, bool hit, string press = "press E")
    {
        // E gets one frame of lead and any other key gets three.
        int lead = press.StartsWith("press E") ? 1 : 3;
        // NaN on the first frame makes the predicted position NaN, so both comparisons fail and no
        // hit press can happen until two readings give a speed.
        float last = float.NaN;
        for (int frame = 0; frame < 3000; frame++)
        {
            string screen = game.Run("screen");
            // The green zone is told apart by its size and colour on row 0.780, and the pick by
            // its narrower width. Only the x centre is captured.
            Match zone = Regex.Match(screen, @"rect: centre \(([\d.]+), 0\.780\) size 0\.035 x 0\.038 colour 70,210,90");
            Match dot = Regex.Match(screen, @"rect: centre \(([\d.]+), 0\.780\) size 0\.008");
            // Frames where the bar is not drawn yet are skipped without touching last.
            if (!zone.Success || !dot.Success) continue;
            float centre = Number(zone.Groups[1].Value), pick = Number(dot.Groups[1].Value);
            // Linear extrapolation: with pick 0.50, last 0.49 and lead 1, at is 0.51, the x
            // expected when the press lands.
            float at = pick + lead * (pick - last);
            // A hit needs the prediction within 0.01 of the zone centre and strictly between 0.295
            // and 0.705, so a prediction near the bar ends is never used.
            bool inside = Math.Abs(at - centre) < 0.01f && at > 0.295f && at < 0.705f;
            // A miss is judged on the current position, not the prediction, and needs it more than
            // 0.1 from the centre, ten times the hit tolerance.
            bool outside = Math.Abs(pick - centre) > 0.1f;
            // last moves only on frames where both rects were found, so the speed always spans two
            // successful readings.
            last = pick;
            if (hit ? inside : outside)
            {
                // Returns after a single press, so each call plays exactly one pin or one miss.
                game.Run(press);
                return;
            }
        }
        // After 3000 screens without a chance, the helper fails the test here instead of looping
        // forever.
        Assert.True(false, "the pick never got where it was wanted");
    }

    [Fact]
    public void OneStarJailLocksThePlayerInAJumpsuitAndReleasesWithClothesAndWeaponsWhenTheTimeIsUp()
    {
        using (var game = new Game())
        {
            Jail(game);
            string jailed = game.Run("state", "screen");
            Assert.Contains(Cell, jailed);
            Assert.Contains(Jumpsuit, jailed);
            Assert.Contains("[state] weapons none holding Unarmed", jailed);
            Assert.Contains(DoorLocked, jailed);
            // Accepts 01:00 through 01:39 on the bar, that is 60 to 99 seconds, for a 1-star
            // jailing.
            Assert.Matches(@"bar: Jail time 01:[0-3]\d", jailed);

            // Lowers the timer by 90, so the term ends at once instead of after the full sentence.
            game.Call("CustodyManager.Instance.IncreaseTimer", -90);
            // RunUntil waits for the release banner. The state dump is appended so one string
            // holds both the fade and the final position.
            string released = game.RunUntil("[banner] ~r~Released~s~") + game.Run("state");
            Assert.Contains("[fade] out", released);
            Assert.Contains("[state] position (444.7, -983.7, 30.7)", released);
            Assert.Contains(OwnClothes, released);
            Assert.Contains("[state] weapons Pistol(25) holding Pistol", released);
        }
    }

    [Fact]
    public void JailMenuBailsOutWhenAffordableAndExplainsWhyEscapeIsNotOffered()
    {
        using (var game = new Game())
        {
            Jail(game);
            // Without a lockpick, the escape entry must be listed as disabled, with its reason.
            game.Set("JailEscapeSystem.Instance._hasLockpick", false);
            // $999 is one dollar short of the $1,000 bail, so Enter on the first entry must be
            // refused.
            Assert.Contains("[menu] County Jail: > Bail Out  ($1,000) | Attempt Escape (No Lockpick) (disabled)", game.Run("money 999", "press E"));
            Assert.Contains("[notify] You can't afford bail.", game.Run("press Enter"));
            // After the refusal and a wait, the player is still in the cell.
            Assert.Contains(Cell, game.Run("wait 300", "state"));

            game.Set("JailEscapeSystem.Instance._hasLockpick", true);
            // With a lockpick, escape is listed without a disabled suffix.
            Assert.Contains("County Jail: > Bail Out  ($1,000) | Attempt Escape", game.Run("press E"));
            game.Run("press Back");
            // Toggles the first Features entry, Jail escape in the settings list, so the jail menu
            // must now show escape as disabled by the setting.
            game.Run(Menu.Pick(Menu.Features, 0));
            game.Run(Menu.Close);
            Assert.Contains("Attempt Escape (Disabled) (disabled)", game.Run("press E"));

            // $1,500 less the $1,000 bail leaves the $500 checked after release.
            game.Run("money 1500", "press Enter");
            game.RunUntil("[banner] ~r~Released~s~");
            Assert.Contains("[state] money $500", game.Run("state"));
        }
    }

    [Fact]
    public void PickingTheCellDoorOpensTheWayToTheArmoryAndTheGearForAJailbreak()
    {
        using (var game = new Game())
        {
            Jail(game);
            game.Set("JailEscapeSystem.Instance._hasLockpick", true);
            // Opens the jail menu, moves down to Attempt Escape and accepts it. The screen then
            // shows the help line and a red blip at the cell door.
            string started = game.Run("press E", "press Down", "press Enter", "wait 200", "screen");
            Assert.Contains("[help] Reach the cell door and press ~INPUT_CONTEXT~ to pick the lock.", started);
            Assert.Contains("blip: Cell Door (Standard, Red) at (461.2, -993.8, 24.9)", started);

            // At the door blip's position, E opens the minigame.
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ when the pick reaches the green zone.", game.Run("teleport 461.2 -993.8 24.9", "wait 300", "press E", "wait 100"));
            // Three hits in a row unlock the door.
            for (int pin = 0; pin < 3; pin++) Pick(game, hit: true);
            string unlocked = game.RunUntil("[help] Retrieve your belongings from the armory.") + game.Run("wait 100", "state", "screen");
            Assert.Contains(DoorUnlocked, unlocked);
            Assert.Contains("blip: Armory (Standard, Green) at (457.8, -991.1, 30.7) flashing", unlocked);

            // Moves to the armory blip. E there returns the gear and completes the escape.
            game.Run("teleport 457.8 -991 30.69", "wait 300", "press E");
            string escaped = game.RunUntil("bounty has been placed on your head.") + game.Run("state");
            Assert.Contains("[banner] ~y~Jailbreak~s~ | ~y~You escaped custody.~s~", escaped);
            Assert.Contains(OwnClothes, escaped);
            Assert.Contains("[state] weapons Pistol(25) holding Pistol", escaped);
            // Escaping leaves the player at 3 stars, and a bounty is placed.
            Assert.Contains("[state] wanted 3/5", escaped);
        }
    }

    [Fact]
    public void ABrokenLockpickAddsAMinuteOfJailAndUsesUpTheAttempt()
    {
        using (var game = new Game())
        {
            Jail(game);
            // Sentence in seconds before the attempt, so the penalty can be measured.
            int before = Seconds(game.Run("screen"));
            OpenCellDoorLockpick(game);
            // Two misses in a row break the lockpick.
            Pick(game, hit: false);
            Pick(game, hit: false);
            game.RunUntil("[notify] ~r~Lockpick broke.~s~ Your sentence was increased.");
            // The sentence must grow by 50 to 61 seconds: the added minute, less whatever ran down
            // in the meantime.
            Assert.InRange(Seconds(game.Run("wait 100", "screen")) - before, 50, 61);
            Assert.Contains(DoorLocked, game.Run("state"));
            // A broken lockpick disables escape for the rest of this term.
            Assert.Contains("Attempt Escape (Failed) (disabled)", game.Run("press E"));

            // The next term's attempt: the E that opens the minigame is not a pick, so one miss does not break it.
            game.Run("press Back");
            // Lowers the timer by 300, more than the lengthened sentence, so the term ends.
            game.Call("CustodyManager.Instance.IncreaseTimer", -300);
            game.RunUntil("[banner] ~r~Released~s~");
            Jail(game);
            OpenCellDoorLockpick(game);
            Pick(game, hit: false);
            // A single miss, followed by 1200 of waiting, must not print the break.
            Assert.DoesNotContain("Lockpick broke", game.Run("wait 1200"));
        }
    }

    /// <summary>With a lockpick in jail: the jail menu's Attempt Escape, then E at the cell door opens the minigame.</summary>
    private static void OpenCellDoorLockpick(Game game)
    {
        game.Set("JailEscapeSystem.Instance._hasLockpick", true);
        // Down then Enter selects Attempt Escape. The teleport target is the cell door blip's
        // position, and E after the wait opens the minigame.
        game.Run("press E", "press Down", "press Enter", "teleport 461.2 -993.8 24.9", "wait 300", "press E", "wait 100");
    }

    private static int Seconds(string screen)
    {
        // Reads MM:SS from the jail bar. If the bar is absent, it fails with the whole screen as
        // the message.
        Match time = Regex.Match(screen, @"bar: Jail time (\d\d):(\d\d)");
        Assert.True(time.Success, screen);
        // For example, 01:25 gives 1 * 60 + 25 = 85.
        return int.Parse(time.Groups[1].Value) * 60 + int.Parse(time.Groups[2].Value);
    }

    [Fact]
    public void LockpickMinigameWinsOnThreeHitsAndLosesOnTwoMissesFiringOnce()
    {
        using (var game = new Game())
        {
            // Debug entry 4 starts the minigame on its own, outside jail.
            game.Run(Menu.Pick(Menu.Debug, 4));
            game.Run(Menu.Close);
            // A miss first, then a hit with Space and two with E. This shows either key picks and
            // one miss does not lose.
            Pick(game, hit: false);
            Pick(game, hit: true, press: "press Space");
            Pick(game, hit: true);
            Pick(game, hit: true);
            game.RunUntil("[notify] ~g~Lockpick test succeeded.");

            game.Run(Menu.Pick(Menu.Debug, 4));
            game.Run(Menu.Close);
            // One hit followed by two misses loses.
            Pick(game, hit: true);
            Pick(game, hit: false);
            Pick(game, hit: false);
            game.RunUntil("[notify] ~r~Lockpick test failed.");
            // game.Output holds the whole log, so counting over it after a further wait shows each
            // result notice printed exactly once.
            game.Run("wait 1500");
            Assert.Single(Regex.Matches(game.Output, "Lockpick test succeeded"));
            Assert.Single(Regex.Matches(game.Output, "Lockpick test failed"));
        }
    }

    [Fact]
    public void CommunityServiceKeepsThePlayerOnSiteAndReleasesWhenEnoughLitterIsPicked()
    {
        using (var game = new Game())
        {
            game.Run("weapon Pistol 25");
            // Books the player with argument 2, which here must start community service rather
            // than the cell.
            game.Call("CustodyManager.Instance.BookPlayer", 2);
            string started = game.RunUntil("[subtitle] Collect ") + game.Run("state", "screen");
            Assert.Contains(Jumpsuit, started);
            // Bags left, read from the subtitle so the drop by one can be checked.
            Match left = Regex.Match(started, @"Collect (\d+) more bags");
            Assert.True(left.Success, started);

            // Each litter marker's coordinates become an "x y z" string ready to append to a
            // teleport command.
            string[] litter = Regex.Matches(started, @"marker: UpsideDownCone at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")
                                   .Cast<Match>().Select(m => $"{m.Groups[1]} {m.Groups[2]} {m.Groups[3]}").ToArray();
            // The site must hold between 25 and 50 pieces.
            Assert.InRange(litter.Length, 25, 50);
            // Picking the first piece lowers the count in the subtitle by exactly one.
            Assert.Contains($"[subtitle] Collect {int.Parse(left.Groups[1].Value) - 1} more bags", game.Run("teleport " + litter[0], "wait 200", "press E", "wait 1200"));

            // Teleporting far away brings the warning, and the player must be moved back, so the
            // position no longer starts with (0.0, 0.0.
            Assert.Contains("[subtitle] Stay in the service area!", game.Run("teleport 0 0 70", "wait 3000"));
            Assert.DoesNotContain("[state] position (0.0, 0.0", game.Run("state"));

            // Leave one piece to pick up before the target is reached.
            int remaining = litter.Length - 1;
            // Sets the target one below the pieces still lying, so the next pickup finishes the
            // job without collecting everything.
            game.Set("CustodyManager.Instance._job._targetRemaining", remaining - 1);
            game.Run("teleport " + litter[1], "wait 200", "press E");
            game.RunUntil("[banner] ~y~Community Service Complete~s~");
            // Release after completion may take longer, so a 25000 timeout is passed.
            string released = game.RunUntil("[banner] ~r~Released~s~", 25000) + game.Run("state");
            Assert.Contains(OwnClothes, released);
            Assert.Contains("[state] weapons Pistol(25) holding Pistol", released);
        }
    }

    [Fact]
    public void DebugActionsMoveTheDoorClothesAndWantedLevel()
    {
        using (var game = new Game())
        {
            // No Menu.Close here: the following presses walk the Debug list from the entry just
            // picked, which puts the player in the cell.
            game.Run(Menu.Pick(Menu.Debug, 2));
            Assert.Contains(Cell, game.Run("wait 100", "state"));
            Assert.Contains(DoorLocked, game.Run("wait 100", "state"));
            // Four entries down unlocks the door.
            Assert.Contains(DoorUnlocked, game.Run("press Down", "press Down", "press Down", "press Down", "press Enter", "wait 100", "state"));
            // The entry above locks it again.
            Assert.Contains(DoorLocked, game.Run("press Up", "press Enter", "wait 100", "state"));
            // Two entries below that put on the jumpsuit, and the next one restores the player's
            // own clothes.
            Assert.Contains(Jumpsuit, game.Run("press Down", "press Down", "press Enter", "state"));
            Assert.Contains(OwnClothes, game.Run("press Down", "press Enter", "state"));
            // Wanted is raised to 3 first, so the next entry visibly clears it to 0.
            Assert.Contains("[state] wanted 0/5", game.Run("wanted 3", "press Down", "press Enter", "state"));
        }
    }
}
