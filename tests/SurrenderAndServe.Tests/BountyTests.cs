/*
 * Xunit tests that drive the mod through a scripted Game harness: each Run takes text commands and
 * returns what was printed, and RunUntil keeps running frames until a given line appears. Bounty
 * menu items are chosen with Menu.Pick and closed again through the Bounty helper, while Hunters
 * reads the handles of bounty hunters out of a "peds" listing so they can be killed by handle.
 * Each test builds its own Game inside a using block. The persistence test instead points two
 * Games in turn at one folder, then deletes that folder.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Issue 6: bounties, hunter waves, the bail office, persistence and Better Chases+.</summary>
public class BountyTests
{
    /// <summary>
    /// Positions of items in the bounty menu, as passed to Menu.Pick; Status prints the script's
    /// state line and Clear clears the bounty.
    /// </summary>
    private const int PlaceOneStar = 0, PlaceThreeStars = 2, SpawnWave = 5, Status = 6, Clear = 7;
    /// <summary>
    /// Host command that moves the player to the bail office, at the same point the Bail
    /// Enforcement blip is asserted at, rounded to 485.8, -944.2, 27.1.
    /// </summary>
    private const string BailOffice = "teleport 485.751 -944.165 27.148";

    /// <summary>
    /// Returns only the output of picking the item; the menu is then closed in a separate Run, so
    /// later commands and key presses do not go to the menu.
    /// </summary>
    private static string Bounty(Game game, int item)
    {
        string printed = game.Run(Menu.Pick(Menu.Bounty, item));
        game.Run(Menu.Close);
        return printed;
    }

    /// <summary>
    /// Each match takes the handle from a "[ped]" line whose group is BOUNTY_HUNTER, and \S+ skips
    /// the single token between the handle and the group.
    /// </summary>
    private static string[] Hunters(string peds) =>
        Regex.Matches(peds, @"\[ped\] (\d+) \S+ BOUNTY_HUNTER").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

    [Fact]
    public void AWantedLevelPlacesABountyThatGrowsWithStarsAndKillsAndTheDebugItemsClearIt()
    {
        using (var game = new Game())
        {
            // The 300 ms wait gives the script frames to react to the new level before the screen
            // is printed.
            string placed = game.Run("wanted 2", "wait 300", "screen");
            Assert.Contains("[notify] ~r~A ~y~$2,000~r~ bounty has been placed on your head.", placed);
            Assert.Contains("[help] Bounty hunters will come for you. Surrender, turn yourself in, or pay it off at Mission Row.", placed);
            Assert.Contains("bar: BOUNTY $2,000", placed);

            string spawned = game.Run("wanted 3", "spawn cop 10", "companion 5");
            // The host echoes the handles of the peds it spawns, and those handles are read here
            // so the two peds can be killed.
            string cop = Regex.Match(spawned, @"\[host\] cop (\d+)").Groups[1].Value;
            string companion = Regex.Match(spawned, @"\[host\] companion (\d+)").Groups[1].Value;
            game.Run("wait 1200", $"kill {cop}", $"kill {companion}", "wait 1200");
            // 2,000 + 3,000 for the third star + 750 for the officer + 250 for the other killing.
            Assert.Contains("[Bounty] ~s~BountyPlaced $6,000 Stars=4", Bounty(game, Status));
            game.Run("wanted 0");
            Assert.Contains("[notify] ~g~Your bounty has been cleared.", Bounty(game, Clear));

            // Placed without Better Chases+, three stars cost the first three stars' prices: 500 + 1,500 + 3,000.
            Assert.Contains("[notify] ~r~A ~y~$5,000~r~ bounty has been placed on your head.", Bounty(game, PlaceThreeStars));
        }
    }

    [Fact]
    public void AWaveDrivesInFromAfarGetsOutNearThePlayerAndEndsWhenAllHuntersAreDead()
    {
        using (var game = new Game())
        {
            Bounty(game, PlaceThreeStars);
            Bounty(game, SpawnWave);
            string spawned = game.Run("peds", "screen");
            string[] hunters = Hunters(spawned);
            Assert.Equal(6, hunters.Length);
            // Only lines ending "in <handle>" match, that is hunters still seated in a vehicle,
            // and every one must be 45 to 125 m from the player.
            foreach (Match distance in Regex.Matches(spawned, @"BOUNTY_HUNTER \(.*?\) ([\d.]+)m in \d+"))
                Assert.InRange(float.Parse(distance.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 45f, 125f);
            Assert.Contains("bar: HUNTERS 100%", spawned);
            Assert.Equal(6, Regex.Matches(spawned, @"blip: Bounty Hunter \(480, Red\)").Count);

            string near = game.Run("wait 9000", "peds");
            // After 9 s no hunter is listed in a vehicle, and at least one is under 40 m away: the
            // pattern accepts 0.0m to 39.9m.
            Assert.DoesNotMatch(@"BOUNTY_HUNTER .* in \d+ ", near);
            Assert.Matches(@"BOUNTY_HUNTER \(.*?\) ([0-9]|[1-3]\d)\.\dm", near);

            // All six kill commands go in a single Run, so the wave ends only once every hunter is
            // dead.
            game.Run(hunters.Select(h => "kill " + h).ToArray());
            game.RunUntil("[notify] ~o~You've dealt with this wave — but the bounty still stands.");
            Assert.DoesNotContain("HUNTERS", game.Run("wait 200", "screen"));
        }
    }

    [Fact]
    public void GettingAwayFromTheHuntersEndsTheWaveQuietly()
    {
        using (var game = new Game())
        {
            Bounty(game, PlaceOneStar);
            Bounty(game, SpawnWave);
            // Teleporting to a far point and waiting 14 s lets the wave end without any hunter
            // dying. The asserts below check that the bounty stays at the one-star $500 and that
            // no "dealt with" notice is printed.
            game.Run("wait 300", "teleport 2500 2500 40", "wait 14000");
            Assert.DoesNotContain("BOUNTY_HUNTER", game.Run("peds"));
            Assert.Contains("[Bounty] ~s~WaveCooldown $500", Bounty(game, Status));
            Assert.DoesNotContain("dealt with this wave", game.Output);
        }
    }

    [Fact]
    public void AHunterTacklesThePlayerWhoIsSubduedArrestedAndBookedWhichClearsTheBounty()
    {
        using (var game = new Game())
        {
            Bounty(game, PlaceOneStar);
            game.Run(Menu.Pick(Menu.Bounty, SpawnWave).Concat(new[] { "press Back", "press Back", "wait 25000", "state" }).ToArray());
            Assert.Contains("[notify] ~r~You've been subdued.", game.Output);
            game.RunUntil("[notify] ~g~Bounty cleared. You've been taken in.", 30000);
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to open the jail menu.", game.Output);
        }
    }

    [Fact]
    public void TappingSurrenderDuringAWaveGivesUpToTheHunters()
    {
        using (var game = new Game())
        {
            Bounty(game, PlaceOneStar);
            Bounty(game, SpawnWave);
            // Once the hunters have got out near the player, before any of them is close enough to tackle.
            Assert.Contains("[notify] You surrender to the bounty hunters.", game.Run("wait 5000", "press X", "wait 300"));
            game.RunUntil("[banner] ~b~Busted~s~", 40000);
            game.RunUntil("[notify] ~g~Bounty cleared. You've been taken in.", 20000);
        }
    }

    [Fact]
    public void BailOfficeTakesPaymentWhenAffordableAndATurnIn()
    {
        using (var game = new Game())
        {
            Bounty(game, PlaceThreeStars);
            Assert.Contains("blip: Bail Enforcement (Garage, Blue) at (485.8, -944.2, 27.1)", game.Run("screen"));
            // With $1,000 the $5,000 payoff fails. The menu opens with the cursor on Turn yourself
            // in, so Down then Enter picks Pay off.
            string menu = game.Run(BailOffice, "wait 300", "money 1000", "press E");
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to open the bail enforcement menu.", menu);
            Assert.Contains("[menu] Bail Enforcement - Settle Your Record: > Turn yourself in | Pay off bounty ($5,000)", menu);
            Assert.Contains("[notify] ~r~You can't afford the $5,000 bounty.", game.Run("press Down", "press Enter"));

            // With $7,000 the payoff succeeds, leaving 7,000 - 5,000 = $2,000, which is checked
            // two lines below.
            game.Run("money 7000", "wait 300", "press E", "press Down", "press Enter");
            Assert.Contains("[Bounty] ~s~Idle $0", Bounty(game, Status));
            Assert.Contains("[state] money $2,000", game.Run("state"));

            // Once the bounty is paid, a new star and Enter on the first item take the turn-in
            // path to the jail menu.
            game.Run("wanted 1", BailOffice, "wait 300", "press E", "press Enter");
            game.RunUntil("[notify] ~b~You turn yourself in.");
            game.RunUntil("[help] Press ~INPUT_CONTEXT~ to open the jail menu.");
        }
    }

    [Fact]
    public void TheBountyIsSavedAndRestoredOnTheNextStart()
    {
        string folder = Game.NewFolder();
        using (var game = new Game(folder: folder))
            Bounty(game, PlaceThreeStars);
        // The first Game writes the bounty to the scripts folder when it ends; the second Game, on
        // the same folder, reads it back as three stars and $5,000.
        Assert.Contains("<Dollars>5000</Dollars>", File.ReadAllText(Path.Combine(folder, "scripts", "SurrenderAndServeBounty.xml")));
        using (var game = new Game(folder: folder))
            Assert.Contains("[Bounty] ~s~BountyPlaced $5,000 Stars=3", Bounty(game, Status));
        Game.Delete(folder);
    }

    [Fact]
    public void BetterChasesGetsTheWantedLevelsAndChargesCrimesOnceAndWarrantsBecomeBounties()
    {
        using (var game = new Game(betterChases: true))
        {
            Assert.Contains("[notify] ~g~Better Chases+ detected! Enhanced surrender features enabled.", game.Output);
            // With Better Chases+, pressing X at two stars shows 1/1 while the surrender is
            // pending; pressing X again cancels it, and 2/5 with deadly force comes back.
            Assert.Contains("[state] better chases+ wanted 1/1", game.Run("wanted 2", "press X", "wait 800", "state"));
            game.Run("press X");
            game.RunUntil("[notify] Surrender cancelled.");
            Assert.Contains("[state] better chases+ wanted 2/5 deadly force True", game.Run("state"));

            game.Run("crime Shooting", "wait 1500", "crime Shooting", "wait 1500");
            // $2,350 is the two-star $2,000 plus $350 charged for the shooting, which is reported
            // twice 1.5 s apart.
            Assert.Contains("[Bounty] ~s~BountyPlaced $2,350", Bounty(game, Status));

            game.Run(new[] { "wanted 0" }.Concat(Menu.Pick(Menu.Debug, 0)).ToArray());
            game.Run(Menu.Close);
            // A warrant still standing when the player is released turns into a $1,000 bounty, and
            // the warrant count stays at 1 until debug item 9 clears crimes and warrants.
            game.Run("warrant", "press E", "press Enter");
            game.RunUntil("[banner] ~r~Released~s~");
            game.RunUntil("[notify] ~r~A ~y~$1,000~r~ bounty has been placed on your head.");

            Assert.Contains("warrants 1", game.Run("state"));
            game.Run(Menu.Pick(Menu.Debug, 9));
            Assert.Contains("crimes [] warrants 0", game.Run("state"));
        }
    }
}
