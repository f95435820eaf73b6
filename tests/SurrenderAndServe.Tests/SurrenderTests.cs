/*
 * Exercises surrender from the first key press to booking: the hint and its wording, tapping and
 * cancelling, the ways a surrender is broken, holding to force an arrest, arrest with police
 * transport, companions, and surrender-only mode. Cops and companions are spawned by command and
 * inspected with peds, while state lines report stars, weapons, animation and flags.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Issue 3: surrender, arrest, police transport and booking. An arrest runs inside one script tick,
/// so what a test looks at during it is queued in the same Run as what starts it.
/// </summary>
public class SurrenderTests
{
    private const string Surrendered = "[notify] Player has surrendered.";

    /// <summary>
    /// Escapes the part so that its brackets and tildes match literally.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void HintShowsOncePerWantedEpisodeAndInPadWordsAfterAPadInput()
    {
        using (var game = new Game())
        {
            // The hint stays up about five seconds; showing it again prints it again.
            Assert.Equal(1, Count(game.Run("wanted 1", "wait 5500"), "[help] Press ~y~[X]~s~ to surrender."));
            // Going to 0 and back to 2 starts a new episode, which again prints exactly one hint.
            Assert.Equal(1, Count(game.Run("wanted 0", "wait 300", "wanted 2", "wait 5500"), "[help] Press ~y~[X]~s~ to surrender."));
            // After a pad control is used, the hint names the pad chord instead of the key.
            Assert.Contains("[help] Press ~y~[Left D-Pad+A / X]~s~ to surrender.", game.Run("wanted 0", "control Reload", "wait 300", "wanted 1", "wait 500"));
        }
    }

    [Fact]
    public void TapSurrenderDropsTheWeaponHoldsOneStarAndATapCancelsIt()
    {
        using (var game = new Game())
        {
            // X with no stars does nothing.
            Assert.DoesNotContain(Surrendered, game.Run("press X", "wait 500"));
            game.Run("wanted 3", "weapon Pistol 30", "press X");
            string state = game.RunUntil(Surrendered) + game.Run("wait 300", "state");
            // While surrendered, the level is held at 1/1.
            Assert.Contains("[state] wanted 1/1", state);
            Assert.Contains("[state] weapons none holding Unarmed", state);
            Assert.Contains("anim missminuteman_1ig_2/handsup_base", state);

            game.Run("wait 500", "press X");
            // A second tap cancels and restores the original 3 stars.
            Assert.Contains("[state] wanted 3/5", game.RunUntil("[notify] Surrender cancelled.") + game.Run("state"));
        }
    }

    [Fact]
    public void NoSurrenderFromInsideAVehicle()
    {
        using (var game = new Game())
        {
            // Debug prison followed by the transport ride puts the player in a vehicle, where X is
            // refused.
            game.Run(Menu.Pick(Menu.Debug, 1));
            game.Run(Menu.Close);
            game.Run("wait 300", "press E", "press Down", "press Enter");
            Assert.Contains("[help] Exit the vehicle before surrendering.", game.Run("wait 500", "press X", "wait 300"));
            Assert.DoesNotContain(Surrendered, game.Output);
        }
    }

    [Fact]
    public void DrawingAWeaponCancelsTheSurrenderAndCopsAim()
    {
        using (var game = new Game())
        {
            // Drawing a pistol 800 ms into the surrender cancels it at 2 stars, and the spawned
            // cops switch to aiming.
            game.Run("wanted 2", "spawn cop 20", "press X", "wait 800", "weapon Pistol");
            game.RunUntil("[notify] ~r~Weapon drawn.~s~ Surrender cancelled.");
            string after = game.Run("state", "peds");
            Assert.Contains("[state] wanted 2/5", after);
            Assert.Matches(@"\[ped\] \d+ s_m_y_cop_01 COP .* task aim 100", after);
        }
    }

    [Fact]
    public void AttackingBreaksTheSurrenderOneStarHigherAndCopsFight()
    {
        using (var game = new Game())
        {
            // Attacking during the surrender raises 1 star to 2, and the cops fight.
            game.Run("wanted 1", "spawn cop 20", "press X", "wait 800", "control Attack");
            game.RunUntil("[notify] ~r~Surrender broken.~s~ Officers are engaging.");
            string after = game.Run("state", "peds");
            Assert.Contains("[state] wanted 2/5", after);
            Assert.Matches(@"\[ped\] \d+ s_m_y_cop_01 COP .* task combat 100", after);
        }
    }

    [Fact]
    public void HoldingXFillsTheBarAndForcesAnArrestWithNoCopNear()
    {
        using (var game = new Game())
        {
            game.Run(Menu.Pick(Menu.Custody, 0));
            game.Run(Menu.Close);
            // After a 500 ms hold, the bar shows 10% to 99%.
            Assert.Matches(@"bar: Hold to force arrest [1-9]\d%", game.Run("wanted 1", "hold X 500", "wait 300", "screen"));
            // Released early, the hold is a tap: the bar goes and the player surrenders.
            Assert.DoesNotContain("Hold to force arrest", game.Run("wait 400", "screen"));
            game.RunUntil(Surrendered);
            game.Run("wait 600", "press X");
            game.RunUntil("[notify] Surrender cancelled.");

            // A 2000 ms hold completes the bar and, with no cop near, forces an arrest. The waits
            // cover the busted sequence and booking.
            string arrest = game.Run("hold X 2000", "wait 9500", "screen", "wait 9000", "state");
            Assert.Contains("[banner] ~b~Busted~s~ | ", arrest);
            // The busted effect slows time to 0.35 with a black-and-white camera filter.
            Assert.Contains("time scale: 0.35 filter: CAMERA_BW", arrest);
            Assert.Contains("[help] Press ~INPUT_CONTEXT~ to open the jail menu.", arrest);
            Assert.Contains("[state] wanted 0/5", arrest);
            // Booked straight away: standing, and custody keeps the invincibility it sets.
            Assert.Contains("invincible yes police ignore no ragdoll no anim none", arrest);
        }
    }

    [Fact]
    public void ThePadChordTappedTogglesTheSurrenderAndHeldForcesAnArrest()
    {
        using (var game = new Game())
        {
            game.Run(Menu.Pick(Menu.Custody, 0));
            game.Run(Menu.Close);
            // FrontendLeft with FrontendAccept in one command acts as the X tap.
            game.Run("wanted 1", "control FrontendLeft FrontendAccept");
            game.RunUntil(Surrendered);
            game.Run("wait 600", "control FrontendLeft FrontendAccept");
            game.RunUntil("[notify] Surrender cancelled.");

            Assert.Matches(@"bar: Hold to force arrest [1-9]\d%", game.Run("holdcontrol FrontendLeft FrontendAccept 2500", "wait 500", "screen"));
            game.RunUntil("[banner] ~b~Busted~s~ | ");
            // The held chord forces the arrest without a second surrender notice.
            Assert.Equal(1, Count(game.Output, Surrendered));
        }
    }

    [Fact]
    public void ACopArrestsThePlayerWhoIsDrivenToMissionRowAndBookedAtTheStarsHeldBefore()
    {
        using (var game = new Game())
        {
            game.Run(Menu.Pick(Menu.Features, 2));
            game.Run(Menu.Close);
            // Four cops arrive after the surrender. The 24 s wait covers the arrest and part of
            // the ride, then the horn is held for 3 s.
            string arrest = game.Run("wanted 2", "weapon Pistol 40", "weapon Nightstick 1", "press X", "wait 700", "spawn cop 4",
                                     "wait 24000", "state", "screen", "holdcontrol VehicleHorn 3000", "wait 3500", "state");
            Assert.Contains("[banner] ~b~Busted~s~ | ", arrest);
            // In the police car, in seat 1 or 2, with door lock state 4.
            Assert.Matches(@"\[state\] vehicle \d+ police seat [12] doors locked 4", arrest);
            // During the ride, x is between 210 and 399 and y is in the -900s.
            Assert.Matches(@"position \((2[1-9]\d|3\d\d)\.\d, -9\d\d", arrest);
            Assert.Contains("blip: Transport Unit (PoliceCar, Blue)", arrest);
            // The hold (the horn: E in a car, L3 on a pad) skips the rest of the ride: booked into the cell well
            // before the car would arrive. Held well past the 1.25 s it needs, as ticks are 250 ms apart.
            Assert.Contains("[help] Hold ~INPUT_CONTEXT~ to skip police transport.", arrest);
            Assert.Contains("[state] position (459.6, -994.5, 24.9)", arrest);
            Assert.Contains("[state] wanted 0/5", arrest);
            // Booked at the 2 stars held before the surrender, bail is $5,000, which $9,000
            // covers.
            Assert.Contains("[menu] County Jail: > Bail Out  ($5,000)", game.Run("money 9000", "press E"));
            game.Run("press Enter");
            game.RunUntil("[banner] ~r~Released~s~");
            // The nightstick in hand was dropped at the surrender; the pistol was taken and is given back.
            Assert.Contains("[state] weapons Pistol(40) holding Unarmed", game.Run("state"));
        }
    }

    [Fact]
    public void CompanionsRaiseTheirHandsKneelAndAreDismissedAtBookingAndACancelReleasesThem()
    {
        using (var game = new Game())
        {
            game.Run(Menu.Pick(Menu.Custody, 0));
            game.Run(Menu.Close);
            game.Run("companion 3", "wanted 1", "press X", "wait 500");
            // Companions raise their hands during the surrender and drop the animation when it is
            // cancelled.
            Assert.Matches(@"a_m_y_business_01 PLAYER .* player's group task none anim handsup_base", game.Run("peds"));
            game.Run("wait 500", "press X");
            game.RunUntil("[notify] Surrender cancelled.");
            Assert.DoesNotContain("anim", game.Run("peds"));

            // Once a cop arrives, the companions kneel.
            Assert.Matches(@"a_m_y_business_01 PLAYER .* task none anim kneeling_arrest_idle",
                           game.Run("wanted 1", "press X", "wait 700", "spawn cop 4", "wait 2500", "peds"));
            game.RunUntil("[help] Press ~INPUT_CONTEXT~ to open the jail menu.");
            // After booking and a teleport, no companion is listed.
            Assert.DoesNotContain("a_m_y_business_01", game.Run("teleport 195 -933.8 30.7", "peds"));
        }
    }

    [Fact]
    public void SurrenderOnlyModeEndsThePoseAtACopWithoutAnArrest()
    {
        using (var game = new Game())
        {
            // Extras entry 0 turns on surrender-only mode.
            game.Run(Menu.Pick(Menu.Extras, 0));
            game.Run(Menu.Close);
            // When the cop arrives the pose ends, invincibility and police ignore are off, and the
            // log shows no arrest and no jail.
            string after = game.Run("wanted 1", "press X", "wait 700", "spawn cop 4", "wait 3000", "state", "wait 6000");
            Assert.Contains("anim none", after);
            Assert.Contains("invincible no police ignore no", after);
            Assert.DoesNotContain("Busted", game.Output);
            Assert.DoesNotContain("jail menu", game.Output);
        }
    }
}
