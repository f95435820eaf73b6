/*
 * Runs the trial and prison scenarios. An arrest is staged by surrendering beside spawned cops,
 * and the lawyer menu leads to a trial whose verdict is fixed by seeding Trial.Instance._rng with
 * a seed from Verdict. Prison tests then check placement, bail, community service and the
 * transport escape. Private state is read and set by path to shorten jobs and to measure the
 * sentence, and assertions on game.Output split the full log at a banner to check what was printed
 * before and after it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Issue 5: trial, prison, the prison menu and the prison transport escape.</summary>
public class PrisonTests
{
    /// <summary>
    /// The prisoner is held at PrisonCell, and every prison release path ends at PrisonGate.
    /// </summary>
    private const string PrisonCell = "[state] position (1827.9, 2545.2, 45.9)";
    private const string PrisonGate = "[state] position (1852.5, 2586.6, 45.7)";

    /// <summary>A seed whose first roll is below 0.05 (acquitted at any odds) or at least 0.95 (guilty at any odds).</summary>
    private static int Verdict(bool guilty)
    {
        // Tries seeds from 0 upward and returns the first whose first draw fits.
        for (int seed = 0; ; seed++)
        {
            double roll = new Random(seed).NextDouble();
            if (guilty ? roll >= 0.95 : roll < 0.05) return seed;
        }
    }

    /// <summary>Surrenders at the given stars and is arrested and booked straight away (police transport off).</summary>
    private static void Arrest(Game game, int stars, params string[] first)
    {
        // Toggles the first Custody entry before surrendering.
        game.Run(Menu.Pick(Menu.Custody, 0));
        game.Run(Menu.Close);
        // Commands in first, such as weapons, run before the stars are set. X surrenders, and
        // three cops are spawned to make the arrest.
        game.Run(first.Concat(new[] { $"wanted {stars}", "press X", "wait 700", "spawn cop 3" }).ToArray());
        // Waits up to 30 s for the lawyer-menu hint that marks booking as done.
        game.RunUntil("[help] Press ~INPUT_CONTEXT~ to open the lawyer menu.", 30000);
    }

    [Fact]
    public void TrialPricesLawyersByStarsRefusesWhatThePlayerCannotPayAndAcquits()
    {
        using (var game = new Game())
        {
            // Toggles Features entry 2, Community service in the settings list, before a 3-star
            // arrest.
            game.Run(Menu.Pick(Menu.Features, 2));
            game.Run(Menu.Close);
            Arrest(game, 3);
            // Money is set to $5,000 before the menu opens, so the $9,000 lawyer is out of reach
            // and the free one leaves the balance unchanged.
            string trial = game.Run("state", "money 5000", "press E");
            Assert.Contains("[state] position (459.6, -994.5, 24.9)", trial);
            Assert.Contains("3:12/5 4:11/5", trial);
            // At 3 stars the lawyer costs $9,000 and the expensive lawyer $65,000.
            Assert.Contains("[menu] Choose a Lawyer: > Public Defender (Free) | Lawyer ($9,000) | Expensive Lawyer ($65,000)", trial);

            string refused = game.Run("press Down", "press Enter", "wait 200");
            Assert.Contains("[notify] You can’t afford this lawyer.", refused);
            // A refusal keeps the menu open for another choice.
            Assert.DoesNotContain("closed Choose a Lawyer", refused);

            // Seeds the trial's generator for an acquittal before the choice is confirmed.
            game.Seed("Trial.Instance._rng", Verdict(guilty: false));
            string court = game.Run("press Up", "press Enter", "wait 2500", "screen");
            Assert.Contains("camera: script camera at (232.4, -365.7, 44.3)", court);
            game.RunUntil("[banner] Not Guilty~s~");
            Assert.Contains("[state] position (444.7, -983.7, 30.7)", game.RunUntil("[banner] ~r~Released~s~") + game.Run("state"));
            // The free defender cost nothing, so money is still $5,000.
            Assert.Contains("[state] money $5,000", game.Run("state"));
        }
    }

    [Fact]
    public void GuiltyGoesToPrisonWhichKeepsThePlayerAndHisWeaponsUntilBailAndThenEndsCustody()
    {
        using (var game = new Game())
        {
            Arrest(game, 4, "weapon Pistol 30", "weapon Nightstick 1");
            game.Seed("Trial.Instance._rng", Verdict(guilty: true));
            // E opens the lawyer menu, and Enter takes the free defender.
            string verdict = game.Run("press E", "press Enter");
            verdict += game.RunUntil("[banner] Guilty~s~ | Sentenced");
            Match months = Regex.Match(game.RunUntil("game-months."), @"Prison sentence: (\d+) game-months\.");
            // At 4 stars the sentence is 10 to 12 game-months.
            Assert.InRange(int.Parse(months.Groups[1].Value), 10, 12);

            // Past the verdict's 8 s, the prisoner stays as the prison placed him.
            string prison = game.Run("wait 9000", "state", "screen");
            Assert.Contains(PrisonCell, prison);
            Assert.Contains("frozen yes invincible yes", prison);
            Assert.Contains("[state] weapons none", prison);
            // Time left shows as 200 to 399 days.
            Assert.Matches(@"banner: [23]\d\d days \d+h left", prison);

            // With no money set, bail is refused.
            Assert.Contains("[notify] You can’t afford the bail.", game.Run("press E", "press Enter", "wait 200"));
            // $400,000 covers the bail, which ends the term at the gate.
            game.Run("money 400000", "press E", "press Enter");
            string served = game.RunUntil("[banner] Sentence Served") + game.Run("state");
            Assert.Contains(PrisonGate, served);
            Assert.Contains("3:1/0 4:2/1", served);
            // The pistol comes back with its 30 rounds.
            Assert.Contains("[state] weapons Pistol(30)", served);

            // Custody ended with the term, so a new bounty stands.
            game.Run("wanted 2");
            // A new wanted level after release must place a bounty that is not cleared shortly
            // after.
            game.RunUntil("bounty has been placed on your head.");
            Assert.DoesNotContain("Bounty cleared", game.Run("wait 1500"));
        }
    }

    [Fact]
    public void DebugPrisonSentenceCountsDownAndReleasesAtTheGateWithTheWeapons()
    {
        using (var game = new Game())
        {
            // Debug entry 1 sends the player straight to prison, with a pistol to be taken away.
            string sent = game.Run(new[] { "weapon Pistol 30" }.Concat(Menu.Pick(Menu.Debug, 1)).ToArray());
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to open the prison menu.", sent);
            string serving = game.Run("wait 1500", "state", "screen");
            Assert.Contains(PrisonCell, serving);
            Assert.Contains("frozen yes invincible yes", serving);
            Assert.Contains("[state] weapons none", serving);
            // The debug sentence shows 6 or 7 days, yet is served within the 15000 timeout below.
            Assert.Matches(@"banner: [67] days \d+h left", serving);
            Assert.Contains("camera: script camera at (1877.7, 2629.3, 45.7)", serving);

            string served = game.RunUntil("[banner] Sentence Served", 15000) + game.Run("state", "screen");
            Assert.Contains(PrisonGate, served);
            // Release undoes the freeze, the invincibility, the confiscation and the script
            // camera.
            Assert.Contains("frozen no invincible no", served);
            Assert.Contains("[state] weapons Pistol(30) holding Pistol", served);
            Assert.Contains("camera: gameplay", served);
        }
    }

    [Fact]
    public void PrisonCommunityServiceReleasesAtThePrisonGateWhenDone()
    {
        using (var game = new Game())
        {
            game.Run(Menu.Pick(Menu.Debug, 1));
            game.Run(Menu.Close);
            // In the prison menu, two entries down starts community service.
            game.Run("wait 300", "press E", "press Down", "press Down", "press Enter");
            game.RunUntil("[subtitle] Collect ");
            // The trash positions come back as a ';'-separated list of "x y z" strings, each
            // usable after teleport.
            string[] litter = game.Read("PrisonSystem.Instance._communityServiceJob._trash").Split(';');
            // The target leaves all but one piece, so picking litter[0] completes the job.
            game.Set("PrisonSystem.Instance._communityServiceJob._targetRemaining", litter.Length - 1);
            game.Run("teleport " + litter[0], "wait 200", "press E");
            game.RunUntil("[banner] ~y~Community Service Complete~s~");
            // The extra 3000 wait checks the player is still at the gate afterwards.
            Assert.Contains(PrisonGate, game.RunUntil("[banner] Sentence Served", 25000) + game.Run("wait 3000", "state"));
        }
    }

    [Fact]
    public void TransportEscapeBreaksOutWithTheCrewAndLosingTheStarsWinsWithTheBountyStanding()
    {
        using (var game = new Game())
        {
            // The hand-off a guilty verdict makes: CustodyManager waits on the prison.
            game.Call("CustodyManager.Instance.StartPrisonByWantedLevel");
            // In the prison menu, the entry one down puts the player on the transport.
            game.Run("wait 300", "press E", "press Down", "press Enter");
            string riding = game.RunUntil("[help] Press ~INPUT_CONTEXT~ to begin prison escape.") + game.Run("state", "peds");
            // The player rides in seat 1 with door lock state 4, and a guard in seat -1 drives.
            Assert.Matches(@"\[state\] vehicle \d+ policet seat 1 doors locked 4 for the player", riding);
            Assert.Matches(@"s_m_m_prisguard_01 SECURITY_GUARD .* seat -1 task drive to", riding);

            // E begins the escape, and a getaway crew blip appears.
            Assert.Contains("blip: Getaway Crew", game.Run("press E", "wait 500", "screen"));
            // Poll repeats the state dump until 3 stars show, for up to 30 s.
            game.Poll("state", "[state] wanted 3/5", 30000);
            // The lock state is now 1. The newline anchors the match so 1 cannot be the start of a
            // longer number.
            Assert.Matches(@"vehicle \d+ policet seat 1 doors locked 1\n", game.Run("state"));

            // Teleporting far off and clearing the stars counts as losing them.
            game.Run("teleport 2500 2300 33", "wanted 0");
            game.RunUntil("[banner] ~y~Prison Break~s~ | ~y~You escaped custody.~s~", 10000);
            string free = game.Run("wait 1000", "state");
            // The stars of the run place no bounty while in custody; custody ended with the escape,
            // so the PrisonEscape bounty is placed and stands.
            Assert.DoesNotContain("bounty has been placed", game.Output.Substring(0, game.Output.IndexOf("Prison Break")));
            string afterwards = game.Output.Substring(game.Output.IndexOf("Prison Break"));
            Assert.Contains("[notify] ~r~A ~y~$4,000~r~ bounty has been placed on your head.", afterwards);
            Assert.DoesNotContain("Bounty cleared", afterwards);
            Assert.Contains("frozen no invincible no", free);
            // After the escape, E opens no menu.
            Assert.DoesNotContain("[menu]", game.Run("press E", "wait 300"));
        }
    }

    [Fact]
    public void SurrenderingDuringTheEscapeSendsThePlayerBackWithALongerSentence()
    {
        using (var game = new Game())
        {
            game.Call("CustodyManager.Instance.StartPrisonByWantedLevel");
            game.Run("wait 300", "press E", "press Down", "press Enter");
            // Days left before the escape, read as an integer so the extension can be measured.
            int before = Days(game.Read("PrisonSystem.Instance._daysLeft"));
            game.Run("wait 500", "press E");
            game.Poll("state", "[state] wanted 3/5", 30000);
            // X during the run, away from the transport, is a surrender that fails the escape.
            game.Run("teleport 2500 2300 33", "press X");
            string back = game.RunUntil("Escape Failed") + game.RunUntil("[help] Press ~INPUT_CONTEXT~ to open the prison menu.") + game.Run("state");
            Assert.Contains("[banner] ~b~Escape Failed~s~ | ~b~You surrendered during the escape. Sentence extended.~s~", back);
            Assert.Contains(PrisonCell, back);
            Assert.Equal(before + 1, Days(game.Read("PrisonSystem.Instance._daysLeft")));
            // No bounty appears anywhere in the log, since the player went back into custody.
            Assert.DoesNotContain("bounty has been placed", game.Output);
        }
    }

    private static int Days(string text) => int.Parse(text);
}
