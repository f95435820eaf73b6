/*
 * Runs a bounty system as a per-frame script. A wanted level, or an outside call to PlaceBounty,
 * puts a dollar bounty and a 1–5 star severity on the player. After a delay counted in in-game
 * clock minutes, waves of hunters spawn on nearby roads, and a helicopter joins at five stars.
 * OnTick advances the game-minute counter, loads the saved bounty once and runs the bail office,
 * then moves the state from Idle to BountyPlaced to WaveActive and WaveCooldown, returning to Idle
 * when the bounty is paid, resolved or the player is taken into custody. During a wave,
 * MaintainHunters re-tasks each hunter from detection, hostility and vehicle state. Crimes raise
 * the dollars, the dollars raise the stars, and the result is written to an XML file on placement,
 * each raise and resolution.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LemonUI;
using LemonUI.Menus;
using LemonUI.TimerBars;

public class BountyHunterSystem : Script
{
    /// <summary>
    /// Lifecycle that OnTick switches on: Idle means no bounty, BountyPlaced waits for the first
    /// wave, WaveActive runs while hunters are out, and WaveCooldown waits between waves.
    /// </summary>
    private enum BountyState
    {
        Idle,
        BountyPlaced,
        WaveActive,
        WaveCooldown,
        Resolving
    }

    /// <summary>
    /// Caps the size of a normal wave; StartWave asks for twice the wave's stars, so a 5-star wave
    /// hits this cap at 10.
    /// </summary>
    private const int MaxHuntersPerWave = 10;
    /// <summary>
    /// Sets how many vehicles SpawnWave creates: 10 hunters gives ceil(10/4) = 3 vehicles carrying
    /// 4, 4 and 2.
    /// </summary>
    private const int HuntersPerVehicle = 4;
    /// <summary>
    /// Game minutes between placing or restoring a bounty and the first wave becoming due.
    /// </summary>
    private const double FirstWaveGameMinutes = 60.0;
    /// <summary>
    /// Cooldowns after a wave are computed as this minimum plus a random fraction of another 720,
    /// which gives 12 to 24 in-game hours.
    /// </summary>
    private const double WaveIntervalMinGameMinutes = 720.0;
    private const double WaveIntervalMaxGameMinutes = 1440.0;
    /// <summary>
    /// FindSpawnPosition guesses points on a ring 80–120 m from the player, then snaps them to road
    /// nodes and drops any node closer than 48 m.
    /// </summary>
    private const float SpawnDistanceMin = 80.0f;
    private const float SpawnDistanceMax = 120.0f;
    /// <summary>
    /// Hunters in a vehicle get out when the player is on foot within 35 m, or when the player's
    /// vehicle has nearly stopped within 8 m.
    /// </summary>
    private const float DismountDistance = 35.0f;
    private const float ArrestApproachDistance = 8.0f;
    private const int AggressiveDriveStyle = 786469;
    private const int PatrolDriveStyle = 786603;
    private const int BossBlipSprite = 480;

    /// <summary>
    /// Spawn table for one group of hunters, chosen by star level in FactionForLevel. Peds and
    /// Vehicles are picked at random. Accuracy and Armor are applied to each ped. MaxReinforcements
    /// limits the extra spawns per wave. CanBreak allows a morale break. Dogs sets how many K9
    /// units spawn when a wave starts.
    /// </summary>
    private sealed class Faction
    {
        public string Name;
        public Model[] Peds;
        public Model[] Vehicles;
        public Model Heli;
        public int Accuracy;
        public int Armor;
        public int MaxReinforcements;
        public bool CanBreak;
        public int Dogs;
    }

    /// <summary>
    /// Used for waves of one and two stars.
    /// </summary>
    private static readonly Faction ThugFaction = new Faction
    {
        Name = "Street thugs",
        Peds = new[] { new Model("g_m_y_lost_01"), new Model("g_m_y_lost_02"), new Model("g_m_y_mexgoon_01") },
        Vehicles = new[] { new Model("policet3") },
        Heli = new Model("polmav"),
        Accuracy = 15,
        Armor = 0,
        MaxReinforcements = 0,
        CanBreak = true,
        Dogs = 0
    };

    /// <summary>
    /// Used for waves of three and four stars.
    /// </summary>
    private static readonly Faction MercFaction = new Faction
    {
        Name = "Mercenaries",
        Peds = new[] { new Model("s_m_y_blackops_01"), new Model("s_m_y_blackops_02"), new Model("s_m_y_blackops_03") },
        Vehicles = new[] { new Model("mesa"), new Model("moonbeam"), new Model("cavalcade") },
        Heli = new Model("polmav"),
        Accuracy = 40,
        Armor = 50,
        MaxReinforcements = 1,
        CanBreak = false,
        Dogs = 0
    };

    /// <summary>
    /// Used for five-star waves. Its five ped models are also used for the helicopter crew.
    /// </summary>
    private static readonly Faction MerryweatherFaction = new Faction
    {
        Name = "Merryweather",
        Peds = new[]
        {
            new Model("s_m_y_blackops_01"), new Model("s_m_y_blackops_02"), new Model("s_m_y_blackops_03"),
            new Model("csb_mweather"), new Model("csb_ramp_marine")
        },
        Vehicles = new[] { new Model("insurgent"), new Model("squaddie") },
        Heli = new Model("buzzard"),
        Accuracy = 60,
        Armor = 100,
        MaxReinforcements = 2,
        CanBreak = false,
        Dogs = 0
    };

    /// <summary>
    /// A wave ends as escaped once every living hunter has been more than 320 m away for
    /// EscapeSeconds. The same 12 seconds is the threshold MaybeRecoverStuck uses for a stalled
    /// driver.
    /// </summary>
    private const float EscapeDistance = 320.0f;
    private const double EscapeSeconds = 12.0;

    /// <summary>
    /// Set once by the constructor so that other scripts can reach the single running instance.
    /// </summary>
    public static BountyHunterSystem Instance { get; private set; }

    private BountyState _state = BountyState.Idle;
    private BountyTrigger _trigger;
    /// <summary>
    /// Severity from 1 to 5. It only rises while a bounty stands, through PlaceBounty or AddBounty.
    /// </summary>
    private int _bountyStars = 1;
    /// <summary>
    /// Counts waves since placement. Each wave beyond the first adds one star to the wave, and the
    /// rollbacks in SuspendWaveForMission and TryEscape undo that.
    /// </summary>
    private int _waveNumber = 0;
    private bool _passive = false;
    /// <summary>
    /// Relationship group hash returned by ADD_RELATIONSHIP_GROUP and assigned to every hunter, dog
    /// and heli crew member; _relationshipReady keeps the group from being created twice.
    /// </summary>
    private int _bountyGroup;
    private bool _relationshipReady = false;

    /// <summary>
    /// Hunters, their vehicles and their blips keyed by ped handle; DespawnAllHunters empties all
    /// three together.
    /// </summary>
    private readonly List<Ped> _hunters = new List<Ped>();
    private readonly List<Vehicle> _hunterVehicles = new List<Vehicle>();
    private readonly Dictionary<int, Blip> _hunterBlips = new Dictionary<int, Blip>();

    /// <summary>
    /// Total in-game minutes that UpdateGameClock has added up since the script started; all wave
    /// timing compares against it rather than the time of day.
    /// </summary>
    private double _gameMinutes = 0;
    /// <summary>
    /// Stays -1 until the first clock sample, so that the first tick records a baseline and adds
    /// nothing.
    /// </summary>
    private int _lastClockMinutes = -1;
    private double _nextWaveAtGameMinutes = 0;

    /// <summary>
    /// MaintainHunters re-tasks hunters only after this time, every 2.5 seconds;
    /// ApproachSurrenderingPlayer shares it at 1.5 seconds.
    /// </summary>
    private DateTime _nextAiRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Becomes true once the player fights. Hunters then switch from the stun gun to
    /// _currentWaveLethal, and passengers and the heli gunner may shoot.
    /// </summary>
    private bool _huntersWentLethal = false;
    private int _currentWaveStars = 1;
    private WeaponHash _currentWaveLethal = WeaponHash.Pistol;
    /// <summary>
    /// DateTime.MinValue means no escape timer is running.
    /// </summary>
    private DateTime _evadeSinceUtc = DateTime.MinValue;

    private int _bountyDollars;
    /// <summary>
    /// Wanted level already charged for, so that TrackCrimes only bills stars gained after it.
    /// </summary>
    private int _crimeWantedBaseline;
    private DateTime _nextCrimeCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Handles of dead peds already billed, so that each body adds to the bounty once.
    /// </summary>
    private readonly HashSet<int> _countedKills = new HashSet<int>();
    /// <summary>
    /// Crime flags already billed during the current chase; cleared whenever the chase token held
    /// in _lastBcChase changes.
    /// </summary>
    private readonly HashSet<string> _countedCrimeFlags = new HashSet<string>();
    private object _lastBcChase = null;

    /// <summary>
    /// Relative path under the scripts folder; written by SaveBounty and read once by LoadBounty on
    /// the first tick.
    /// </summary>
    private static readonly string BountySavePath = Path.Combine("scripts", "SurrenderAndServeBounty.xml");
    /// <summary>
    /// Makes the load happen on the first tick instead of in the constructor.
    /// </summary>
    private bool _bountyLoaded = false;

    /// <summary>
    /// The bail menu opens only within 2.5 m of this point.
    /// </summary>
    private static readonly Vector3 BailOfficePos = new Vector3(485.751f, -944.165f, 27.148f);
    private const int WarrantPayoffCost = 2500;
    private Blip _bailBlip;
    private readonly ObjectPool _menuPool = new ObjectPool();
    private NativeMenu _bailMenu;
    /// <summary>
    /// Throttles the bail-office help prompt to one every 2 seconds.
    /// </summary>
    private DateTime _nextBailHintUtc = DateTime.MinValue;

    private readonly List<Ped> _dogs = new List<Ped>();
    private readonly Dictionary<int, Blip> _dogBlips = new Dictionary<int, Blip>();

    private static readonly Model DogModel = new Model("a_c_shepherd");
    /// <summary>
    /// Beyond 45 m a hunter must have line of sight to detect the player, and detection stops at
    /// this range.
    /// </summary>
    private const float DetectionRange = 80.0f;
    /// <summary>
    /// Vehicles spawned ahead of a moving player. Their occupants get no tasks until the player
    /// comes within AmbushActivationRange.
    /// </summary>
    private readonly HashSet<int> _ambushVehicles = new HashSet<int>();
    /// <summary>
    /// Vehicle each hunter spawned in; TryReboard prefers it over the nearest hunter vehicle.
    /// </summary>
    private readonly Dictionary<int, Vehicle> _homeVehicle = new Dictionary<int, Vehicle>();
    /// <summary>
    /// Hunters already given a wander or patrol task, so that refreshes do not restart it. It is
    /// cleared when the search target moves.
    /// </summary>
    private readonly HashSet<int> _patrolling = new HashSet<int>();
    /// <summary>
    /// Where hunters search when they lose the player. It is updated on detection and nudged by
    /// civilian tips.
    /// </summary>
    private Vector3 _lastKnownPlayerPos = Vector3.Zero;
    private bool _hasLastKnown = false;
    private DateTime _lastDetectUtc = DateTime.MinValue;
    /// <summary>
    /// An ambush vehicle stays idle until the player is this close to one of its occupants.
    /// </summary>
    private const float AmbushActivationRange = 95.0f;
    private const float ReboardRange = 55.0f;
    /// <summary>
    /// Lethal hunters on foot between 8 m and 55 m move to flank points instead of plain combat.
    /// </summary>
    private const float FlankCloseRange = 8.0f;
    private const float FlankApproachRange = 55.0f;
    private const uint FiringPatternFullAuto = 0xC6EE6B4C;

    private const float TaseRange = 8.0f;
    /// <summary>
    /// Non-lethal hunters further than 12 m run to the player, and closer ones walk in aiming. It
    /// is also the radius MaybeCivilianTip searches around each hunter.
    /// </summary>
    private const float TaserFireRange = 12.0f;
    private const float HunterMoveRate = 1.15f;
    /// <summary>
    /// A non-lethal hunter within 1.8 m of a player on foot tackles instead of closing in.
    /// </summary>
    private const float TackleRange = 1.8f;
    /// <summary>
    /// Set by TryTackle. OnTick forces surrender once the player is no longer ragdolled after
    /// _tackleSubdueAtUtc.
    /// </summary>
    private bool _tacklePending;
    private DateTime _tackleSubdueAtUtc;

    /// <summary>
    /// After the last detection, hunters stay in pursuit mode for 5 more seconds before falling
    /// back to search.
    /// </summary>
    private const double DetectGraceSeconds = 5.0;

    /// <summary>
    /// Stuck detection per driver handle for MaybeRecoverStuck. It holds the last position sample
    /// and when the driver stopped moving.
    /// </summary>
    private readonly Dictionary<int, Vector3> _driverLastPos = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, DateTime> _driverStuckSince = new Dictionary<int, DateTime>();
    /// <summary>
    /// Drivers already given a chase task. HashSet.Add returns true only the first time, so the
    /// chase is issued once and not restarted every refresh.
    /// </summary>
    private readonly HashSet<int> _chasingDrivers = new HashSet<int>();
    /// <summary>
    /// Reset at wave start and compared with the faction's MaxReinforcements.
    /// </summary>
    private int _reinforcementsUsed = 0;

    private readonly Random _rng = new Random();

    /// <summary>
    /// Cooldowns for hunter speech (6 s), civilian tips (5 s), and the moment morale broke (the
    /// wave ends 5 s later).
    /// </summary>
    private DateTime _nextCalloutUtc = DateTime.MinValue;
    private DateTime _nextTipUtc = DateTime.MinValue;
    private DateTime _moraleBreakUtc = DateTime.MinValue;

    /// <summary>
    /// Speech names passed to PLAY_PED_AMBIENT_SPEECH_NATIVE by HunterCallout, one picked at random
    /// per call.
    /// </summary>
    private static readonly string[] SpottedLines =
    {
        "GENERIC_WAR_CRY", "CHALLENGE_THREATEN", "GENERIC_INSULT_HIGH"
    };
    private static readonly string[] LostLines =
    {
        "GENERIC_FRUSTRATED_HIGH", "GENERIC_CURSE_HIGH"
    };
    private static readonly string[] LethalLines =
    {
        "GENERIC_WAR_CRY", "GENERIC_INSULT_HIGH"
    };
    private static readonly string[] BackupLines =
    {
        "COVER_ME", "GENERIC_FRUSTRATED_HIGH"
    };
    /// <summary>
    /// Detection state from the last refresh, so that spotted and lost callouts fire only on a
    /// change.
    /// </summary>
    private bool _wasDetected = false;
    /// <summary>
    /// Hunters at wave start plus any reinforcements. It is the denominator for the hunters bar and
    /// the morale-break threshold.
    /// </summary>
    private int _waveStartCount = 1;
    private bool _moraleBroken = false;

    /// <summary>
    /// The dollar value of the fifth wanted star in WantedStarBounty.
    /// </summary>
    private const int AirSupportDollars = 5000;
    /// <summary>
    /// While the helicopter is within 260 m of the player it counts as detection, with no
    /// line-of-sight check.
    /// </summary>
    private const float HeliSightRange = 260.0f;
    private Vehicle _heli;
    private Ped _heliPilot;
    private Ped _heliGunner;
    private Blip _heliBlip;

    /// <summary>
    /// LemonUI timer bars. _bars.Process must run every frame for them to draw.
    /// </summary>
    private readonly TimerBarCollection _bars = new TimerBarCollection();
    private TimerBar _bountyBar;
    private TimerBarProgress _huntersBar;

    /// <summary>
    /// A second instance throws. Interval 0 runs OnTick every frame.
    /// </summary>
    public BountyHunterSystem()
    {
        if (Instance != null) throw new Exception("BountyHunterSystem already exists");
        Instance = this;
        Tick += OnTick;
        Interval = 0;
    }

    public bool IsActive => _state != BountyState.Idle;
    public bool IsWaveActive => _state == BountyState.WaveActive;
    public int GroupHash => _bountyGroup;
    public int Severity => _bountyStars;

    /// <summary>
    /// Maps severity to a faction: 5 stars gives Merryweather, 3–4 gives mercenaries, and anything
    /// lower gives street thugs.
    /// </summary>
    private Faction FactionForLevel(int stars)
    {
        if (stars >= 5)
            return MerryweatherFaction;
        if (stars >= 3)
            return MercFaction;
        return ThugFaction;
    }

    /// <summary>
    /// Replaced by StartWave. Reinforcements and the helicopter use whatever faction the current
    /// wave chose.
    /// </summary>
    private Faction _currentFaction = MercFaction;

    /// <summary>
    /// Starts a bounty, or adds to one that already stands. On an active bounty the severity only
    /// goes up, and $1000 per normalized star is added; for example PlaceBounty(Warrant, 4) on a
    /// 3-star bounty normalizes to 2, keeps 3 stars and adds $2000.
    /// </summary>
    public void PlaceBounty(BountyTrigger trigger, int stars)
    {
        if (!ModSettings.BountyHuntersEnabled) return;

        int normalized = NormalizeStars(trigger, stars);

        if (_state != BountyState.Idle)
        {
            if (normalized > _bountyStars) _bountyStars = normalized;
            AddBounty(normalized * 1000, null);
            return;
        }

        _trigger = trigger;
        _bountyStars = normalized;
        // A wanted-level trigger without BCPlus uses the cumulative star table: 3 stars gives 500
        // + 1500 + 3000 = $5000. Every other case gives $1000 per star, so $3000 for 3 stars.
        _bountyDollars = trigger == BountyTrigger.WantedLevel && !BCPlusIntegration.IsAvailable
            ? CumulativeWantedStarBounty(normalized)
            : normalized * 1000;
        // Takes the current wanted level as the baseline, so that TrackCrimes does not bill again
        // for stars already in the starting amount.
        _crimeWantedBaseline = Game.Player.WantedLevel;
        _waveNumber = 0;
        _passive = false;
        _countedKills.Clear();
        _countedCrimeFlags.Clear();
        _lastBcChase = null;

        // The relationship group must exist before any hunter is created, since CreateHunter
        // assigns it.
        EnsureRelationship();
        _nextWaveAtGameMinutes = _gameMinutes + FirstWaveGameMinutes;
        _state = BountyState.BountyPlaced;
        SaveBounty();

        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Lose_1st", "GTAO_FM_Events_Soundset");
        MessageHub.ShowNotification($"~r~A ~y~${_bountyDollars:N0}~r~ bounty has been placed on your head.");
        MessageHub.ShowHelp("Bounty hunters will come for you. Surrender, turn yourself in, " +
                            "or pay it off at Mission Row.", 4000, true);
    }

    /// <summary>
    /// Clears the bounty in every state except Idle. Hunters, dogs and the helicopter are deleted
    /// rather than released. The save runs after _state is Idle, so the file records no bounty.
    /// delivered only chooses the message.
    /// </summary>
    public void ResolveBounty(bool delivered)
    {
        if (_state == BountyState.Idle) return;
        DespawnAllHunters(delete: true);
        HideBars();
        _state = BountyState.Idle;
        _bountyStars = 1;
        _bountyDollars = 0;
        _crimeWantedBaseline = 0;
        _waveNumber = 0;
        _passive = false;
        _evadeSinceUtc = DateTime.MinValue;
        _hasLastKnown = false;
        _lastBcChase = null;
        _countedKills.Clear();
        _countedCrimeFlags.Clear();
        _ambushVehicles.Clear();
        SaveBounty();
        MessageHub.ShowNotification(delivered ? "~g~Bounty cleared. You've been taken in." : "~g~Your bounty has been cleared.");
    }

    /// <summary>
    /// Adds dollars and raises the stars from the new total with stars = min(5, 1 + dollars /
    /// 2000). For example $5000 gives 1 + 2 = 3, and $8000 or more gives 5. Stars never drop here.
    /// Zero or negative amounts, and calls with no bounty, are ignored.
    /// </summary>
    private void AddBounty(int dollars, string reason)
    {
        if (dollars <= 0 || _state == BountyState.Idle) return;
        _bountyDollars += dollars;
        int stars = Math.Min(5, 1 + _bountyDollars / 2000);
        if (stars > _bountyStars) _bountyStars = stars;
        SaveBounty();
    }

    /// <summary>
    /// Writes the current dollars and stars. When idle it writes 0 and 1, which LoadBounty treats
    /// as no bounty. Any I/O or XML failure is swallowed.
    /// </summary>
    private void SaveBounty()
    {
        try
        {
            bool active = _state != BountyState.Idle;
            XElement x = new XElement("Bounty",
                new XElement("Dollars", active ? _bountyDollars : 0),
                new XElement("Stars", active ? _bountyStars : 1));
            x.Save(BountySavePath);
        }
        catch { }
    }

    /// <summary>
    /// Runs once, on the first tick. Missing elements default to 0 dollars and 1 star, and only a
    /// positive amount restores a bounty. A missing or malformed file leaves the state Idle.
    /// </summary>
    private void LoadBounty()
    {
        try
        {
            if (!File.Exists(BountySavePath)) return;
            XElement x = XElement.Load(BountySavePath);
            int dollars = (int?)x.Element("Dollars") ?? 0;
            int stars = (int?)x.Element("Stars") ?? 1;
            if (dollars > 0)
                RestoreBounty(dollars, stars);
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds a loaded bounty like PlaceBounty but quietly, with no sound, message or save. The
    /// stars are clamped to 1–5 and the trigger is recorded as WantedLevel. Does nothing if a
    /// bounty already stands or the feature is off.
    /// </summary>
    private void RestoreBounty(int dollars, int stars)
    {
        if (dollars <= 0 || !ModSettings.BountyHuntersEnabled) return;
        if (_state != BountyState.Idle) return;

        _trigger = BountyTrigger.WantedLevel;
        _bountyStars = Math.Max(1, Math.Min(5, stars));
        _bountyDollars = dollars;
        _crimeWantedBaseline = Game.Player.WantedLevel;
        _waveNumber = 0;
        _passive = false;
        _countedKills.Clear();
        _countedCrimeFlags.Clear();
        _lastBcChase = null;

        EnsureRelationship();
        // On the first tick _gameMinutes is still 0, so a restored bounty's first wave is due at
        // 60 game minutes.
        _nextWaveAtGameMinutes = _gameMinutes + FirstWaveGameMinutes;
        _state = BountyState.BountyPlaced;
    }

    private bool HasWarrant => BCPlusIntegration.HasActiveWarrant();

    /// <summary>
    /// Runs every tick. The blip is shown while there is a bounty, a wanted level or a warrant. The
    /// menu can only be opened on foot, within 2.5 m of the office, and while the player is neither
    /// surrendered nor under arrest; stepping away hides an open menu.
    /// </summary>
    private void HandleBailOffice()
    {
        bool showBlip = _state != BountyState.Idle || Game.Player.WantedLevel > 0 || HasWarrant;
        if (showBlip)
        {
            if (!(_bailBlip?.Exists() == true))
            {
                _bailBlip = World.CreateBlip(BailOfficePos);
                _bailBlip.Sprite = BlipSprite.Garage;
                _bailBlip.Color = BlipColor.Blue;
                _bailBlip.Name = "Bail Enforcement";
                _bailBlip.IsShortRange = true;
            }
        }
        else if (_bailBlip?.Exists() == true)
        {
            _bailBlip.Delete();
            _bailBlip = null;
        }

        Ped player = Game.Player.Character;
        bool busy = SurrenderMechanic.Instance?.IsSurrendered == true
                    || SurrenderMechanic.Instance?.IsArrestActive == true;
        bool nearOffice = player?.Exists() == true && !player.IsInVehicle() && !busy
                          && player.Position.DistanceTo(BailOfficePos) <= 2.5f;

        if (!nearOffice)
        {
            if (_bailMenu != null) _bailMenu.Visible = false;
            return;
        }
        if (!showBlip) return;

        // While the menu is closed the prompt repeats at most every 2 seconds, and the context key
        // opens the menu.
        if (!(_bailMenu != null && _bailMenu.Visible))
        {
            if (DateTime.UtcNow >= _nextBailHintUtc)
            {
                MessageHub.ShowHelp("Press ~INPUT_CONTEXT~ to open the bail enforcement menu.", 4000, false);
                _nextBailHintUtc = DateTime.UtcNow.AddSeconds(2);
            }
            if (Game.IsControlJustPressed(GTA.Control.Context))
                OpenBailMenu();
        }
    }

    /// <summary>
    /// The items are rebuilt on every open, so the bounty amount and which payment items appear
    /// match the state at that moment. The bounty item needs an active bounty, and the warrant item
    /// needs HasWarrant.
    /// </summary>
    private void OpenBailMenu()
    {
        if (_bailMenu == null)
        {
            _bailMenu = new NativeMenu("Bail Enforcement", "Settle Your Record");
            _menuPool.Add(_bailMenu);
        }
        _bailMenu.Clear();

        NativeItem surrenderItem = new NativeItem("Turn yourself in", "Surrender to custody and serve your time.");
        surrenderItem.Activated += (s, e) =>
        {
            _bailMenu.Visible = false;
            TurnYourselfIn();
        };
        _bailMenu.Add(surrenderItem);

        if (_state != BountyState.Idle)
        {
            NativeItem payBounty = new NativeItem($"Pay off bounty (${_bountyDollars:N0})",
                "Clear the bounty on your head — hunters stand down.");
            payBounty.Activated += (s, e) =>
            {
                _bailMenu.Visible = false;
                PayBounty();
            };
            _bailMenu.Add(payBounty);
        }

        if (HasWarrant)
        {
            NativeItem payWarrant = new NativeItem($"Pay off warrant (${WarrantPayoffCost:N0})",
                "Settle your outstanding arrest warrant.");
            payWarrant.Activated += (s, e) =>
            {
                _bailMenu.Visible = false;
                PayWarrant();
            };
            _bailMenu.Add(payWarrant);
        }

        _bailMenu.Visible = true;
    }

    /// <summary>
    /// Books the player at the bounty's stars if one stands, otherwise at the wanted level, with a
    /// minimum of 1. The wanted state is cleared first. Once CustodyManager reports custody, OnTick
    /// resolves any bounty as delivered.
    /// </summary>
    private void TurnYourselfIn()
    {
        int stars = _state != BountyState.Idle
            ? Math.Max(1, _bountyStars)
            : Math.Max(1, Game.Player.WantedLevel);
        BCPlusIntegration.ClearWantedState(5, true, true);
        MessageHub.ShowNotification("~b~You turn yourself in.");
        CustodyManager.Instance?.BookPlayer(stars);
    }

    /// <summary>
    /// Takes the full amount or nothing. ResolveBounty(false) then deletes the hunters and saves
    /// the cleared state.
    /// </summary>
    private void PayBounty()
    {
        if (_state == BountyState.Idle) return;
        if (Game.Player.Money < _bountyDollars)
        {
            MessageHub.ShowNotification($"~r~You can't afford the ${_bountyDollars:N0} bounty.");
            return;
        }
        Game.Player.Money -= _bountyDollars;
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
        MessageHub.ShowNotification($"~g~Bounty of ${_bountyDollars:N0} paid in full. You're a free citizen.");
        ResolveBounty(false);
    }

    /// <summary>
    /// Charges the flat fee only when a warrant exists and the player can cover it.
    /// </summary>
    private void PayWarrant()
    {
        if (!HasWarrant) return;
        if (Game.Player.Money < WarrantPayoffCost)
        {
            MessageHub.ShowNotification($"~r~You can't afford the ${WarrantPayoffCost:N0} warrant fee.");
            return;
        }
        Game.Player.Money -= WarrantPayoffCost;
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "PURCHASE", "HUD_LIQUOR_STORE_SOUNDSET");
        BCPlusIntegration.ClearWarrants();
        MessageHub.ShowNotification($"~g~Warrant settled for ${WarrantPayoffCost:N0}.");
    }

    /// <summary>
    /// Returns the closest living hunter within maxDistance, or null. Because only a distance
    /// strictly greater than the best is skipped, a later hunter at an equal distance replaces an
    /// earlier one.
    /// </summary>
    public Ped GetNearestHunter(Vector3 position, float maxDistance)
    {
        Ped best = null;
        float bestDist = maxDistance;
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || h.IsDead) continue;
            float d = h.Position.DistanceTo(position);
            if (d > bestDist) continue;
            best = h;
            bestDist = d;
        }
        return best;
    }

    public string GetDebugStatus()
    {
        bool heli = _heli?.Exists() ?? false;
        return $"{_state} ${_bountyDollars:N0} Stars={_bountyStars} Wave={_waveNumber} Alive={AliveHunterCount()} " +
               $"Passive={_passive} Heli={heli} Ambush={_ambushVehicles.Count} GameMin={_gameMinutes:0}";
    }

    /// <summary>
    /// Makes the next wave due now. OnTick still requires no wanted level and CanSpawnNow before
    /// StartWave runs. Nothing changes while Idle or during an active wave.
    /// </summary>
    public void DebugSpawnWaveNow()
    {
        switch (_state)
        {
            case BountyState.BountyPlaced:
            case BountyState.WaveCooldown:
                _nextWaveAtGameMinutes = _gameMinutes;
                break;
            case BountyState.WaveActive:
                break;
        }
    }

    /// <summary>
    /// The clock is updated first so that wave timing uses this frame's minutes. The bars and menu
    /// pool are processed before the state checks because they must draw every frame. While Idle
    /// only the wanted watch runs.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        UpdateGameClock();

        if (!_bountyLoaded)
        {
            _bountyLoaded = true;
            LoadBounty();
        }
        _bars.Process();

        _menuPool.Process();
        HandleBailOffice();

        if (_state == BountyState.Idle)
        {
            UpdateBars(Game.Player.WantedLevel > 0);
            WatchWantedLevel();
            return;
        }

        // Custody ends the bounty before any wave logic, whichever state it is in.
        if (CustodyManager.Instance?.IsInCustody == true)
        {
            ResolveBounty(delivered: true);
            return;
        }

        // On death, hunters still alive or an active wave are deleted and a cooldown starts;
        // nothing else runs that tick.
        if (Game.Player.Character?.IsDead == true)
        {
            if (_state == BountyState.WaveActive || AliveHunterCount() > 0)
                EndWaveOnDeath();
            return;
        }

        TrackCrimes(Game.Player.Character);

        bool wanted = Game.Player.WantedLevel > 0;
        UpdateBars(wanted);

        switch (_state)
        {
            case BountyState.BountyPlaced:
            case BountyState.WaveCooldown:
                // A due wave waits while the player has any wanted level, so hunters only come
                // once the police are not chasing.
                if (_gameMinutes >= _nextWaveAtGameMinutes && !wanted && CanSpawnNow())
                    StartWave();
                break;

            case BountyState.WaveActive:
                // A mission or cutscene removes the wave at once and reschedules it.
                if (IsInMissionContext())
                {
                    SuspendWaveForMission();
                    break;
                }

                // The hide only lasts for the current frame, so it is repeated every tick of the
                // wave.
                Function.Call(Hash.HIDE_HUD_COMPONENT_THIS_FRAME, 1);

                // A hunter's stun gun hit turns into a forced surrender, unless a surrender or
                // arrest is already under way.
                if ((SurrenderMechanic.Instance?.IsSurrendered != true) &&
                    SurrenderMechanic.Instance?.IsArrestActive != true &&
                    Function.Call<bool>(Hash.IS_PED_BEING_STUNNED, Game.Player.Character, 0))
                {
                    SurrenderMechanic.Instance?.ForceSurrender();
                }

                // Surrender is forced only after the tackle delay has passed and the player has
                // left ragdoll. Until then the flag stays set and is checked again each tick.
                if (_tacklePending && DateTime.UtcNow >= _tackleSubdueAtUtc)
                {
                    Ped p = Game.Player.Character;
                    if (p?.Exists() == true && !Function.Call<bool>(Hash.IS_PED_RAGDOLL, p))
                    {
                        _tacklePending = false;
                        SurrenderMechanic.Instance?.ForceSurrender();
                    }
                }

                // After a morale break the fleeing hunters get 5 seconds before they are released
                // and a cooldown begins. During that time, and on the tick the break happens, no
                // normal AI or cleanup runs.
                if (_moraleBroken)
                {
                    if ((DateTime.UtcNow - _moraleBreakUtc).TotalSeconds > 5.0) EnterCooldown();
                }
                else if (MaybeMoraleBreak())
                {
                    _moraleBreakUtc = DateTime.UtcNow;
                }
                else
                {
                    MaintainHunters(wanted: false);
                    CleanupDeadHunters();
                    CleanupDeadDogs();
                    PruneDeadAirSupport();

                    // With no hunters and no dogs left, the wave counts as dealt with.
                    if (AliveHunterCount() == 0 && AliveDogCount() == 0)
                    {
                        EnterCooldown();
                    }
                    else
                    {
                        bool busy = SurrenderMechanic.Instance?.IsSurrendered == true
                                    || SurrenderMechanic.Instance?.IsArrestActive == true;
                        // Reinforcements arrive once two or fewer hunters are alive, up to the
                        // faction's limit. The count is max(2, wave stars), so a 3-star wave gets
                        // 3 more. They are added to _waveStartCount so the bar and the morale
                        // threshold include them, and the detection time is refreshed.
                        if (!busy && AliveHunterCount() <= 2
                            && _reinforcementsUsed < _currentFaction.MaxReinforcements && CanSpawnNow())
                        {
                            _reinforcementsUsed++;
                            int rStars = Math.Max(2, _currentWaveStars);
                            SpawnWave(rStars, _currentWaveStars);
                            _waveStartCount += rStars;
                            _lastDetectUtc = DateTime.UtcNow;
                        }
                        if (!busy)
                            TryEscape();
                    }
                }
                break;
        }
    }

    private static bool IsInMissionContext()
    {
        return Function.Call<bool>(Hash.GET_MISSION_FLAG) || Function.Call<bool>(Hash.IS_CUTSCENE_ACTIVE);
    }

    /// <summary>
    /// Called only while Idle. Any wanted star places a bounty, at the current level, unless a
    /// mission or cutscene is running.
    /// </summary>
    private void WatchWantedLevel()
    {
        if (!ModSettings.BountyHuntersEnabled) return;
        if (IsInMissionContext()) return;
        if (Game.Player.WantedLevel < 1) return;
        // Custody already counts as delivery, so stars gained while held (an escape run) place none.
        if (CustodyManager.Instance?.IsInCustody == true) return;
        PlaceBounty(BountyTrigger.WantedLevel, Game.Player.WantedLevel);
    }

    /// <summary>
    /// Blocks spawning while the screen is faded out, during missions or cutscenes, while
    /// surrendered, during a prison transport escape, and while the player is missing or dead.
    /// </summary>
    private bool CanSpawnNow()
    {
        if (Function.Call<bool>(Hash.IS_SCREEN_FADED_OUT)) return false;
        if (IsInMissionContext()) return false;
        if (SurrenderMechanic.Instance?.IsSurrendered == true) return false;
        if (PrisonTransportEscapeController.Instance?.IsActive == true) return false;
        Ped player = Game.Player.Character;
        if (player?.Exists() != true || !player.IsAlive || player.IsDead) return false;
        return true;
    }

    /// <summary>
    /// Deletes everything, moves the wave number back one so the same wave repeats, and tries again
    /// 15 game minutes later.
    /// </summary>
    private void SuspendWaveForMission()
    {
        DespawnAllHunters(delete: true);
        RemoveHuntersBar();
        _passive = false;
        _evadeSinceUtc = DateTime.MinValue;
        _ambushVehicles.Clear();
        _hasLastKnown = false;
        _waveNumber = Math.Max(0, _waveNumber - 1);
        _nextWaveAtGameMinutes = _gameMinutes + 15.0;
        _state = BountyState.WaveCooldown;
    }

    /// <summary>
    /// Each wave adds a star to the wave, up to 5, and spawns two hunters per star, capped at 10.
    /// For example a 2-star bounty on its third wave gives min(5, 2 + 2) = 4 stars and 8 hunters,
    /// and a first wave at 1 star gives 2 hunters.
    /// </summary>
    private void StartWave()
    {
        _waveNumber++;
        int stars = Math.Min(5, _bountyStars + Math.Max(0, _waveNumber - 1));
        int count = Math.Min(MaxHuntersPerWave, Math.Max(2, stars * 2));
        _currentWaveStars = stars;
        _currentWaveLethal = LethalForStars(stars);
        _huntersWentLethal = false;
        _currentFaction = FactionForLevel(stars);
        SpawnWave(count, stars);
        // If nothing spawned (no road node, or a model failed to load), the state and the wave
        // number stay unchanged and the wave is tried again five game minutes later.
        if (AliveHunterCount() == 0)
        {
            _waveNumber--;
            _nextWaveAtGameMinutes = _gameMinutes + 5.0;
            return;
        }

        // The rest of the setup only runs once at least one hunter exists. The wave starts with
        // the player counted as detected at their current position.
        _state = BountyState.WaveActive;
        _nextAiRefreshUtc = DateTime.MinValue;
        _evadeSinceUtc = DateTime.MinValue;
        _passive = false;
        _reinforcementsUsed = 0;
        _moraleBroken = false;
        _tacklePending = false;
        _wasDetected = true;
        _lastDetectUtc = DateTime.UtcNow;
        _lastKnownPlayerPos = Game.Player.Character.Position;
        _hasLastKnown = true;
        _waveStartCount = AliveHunterCount();
        ShowHuntersBar();
        // The helicopter comes only on 5-star waves and is not doubled if one already exists.
        if (stars >= 5 && (_heli == null || !_heli.Exists()))
            SpawnAirSupport();
        SpawnDogs(_currentFaction.Dogs);
        Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, "Start_Touch", "GTAO_Land_Race_Start_Stop_Sounds");
    }

    /// <summary>
    /// Spawns hunters one vehicle load at a time. If the player is moving faster than 3 m/s, the
    /// first vehicle is placed ahead of them as an ambush and turned 90 degrees from facing them. A
    /// slot with no spawn point is skipped and not retried, so a wave can come out smaller than
    /// count.
    /// </summary>
    private void SpawnWave(int count, int stars)
    {
        Ped player = Game.Player.Character;
        int vehicles = (int)Math.Ceiling(count / (double)HuntersPerVehicle);
        int spawned = 0;

        bool playerMoving = player.Velocity.Length() > 3.0f;

        for (int iV = 0; iV < vehicles && spawned < count; iV++)
        {
            bool ambush = (iV == 0) && playerMoving;
            Vector3 spawnPos = ambush
                ? FindAmbushPosition(player)
                : FindSpawnPosition(player.Position);
            if (spawnPos == Vector3.Zero) spawnPos = FindSpawnPosition(player.Position);
            if (spawnPos == Vector3.Zero) continue;

            // Hunters for this vehicle: the remainder, capped at 4; 10 requested gives groups of
            // 4, 4 and 2.
            int thisGroup = Math.Min(HuntersPerVehicle, count - spawned);
            float heading = (player.Position - spawnPos).ToHeading() + (ambush ? 90f : 0f);
            Vehicle v = CreateHunterVehicle(spawnPos, heading);

            Ped vDriver = null;
            for (int iP = 0; iP < thisGroup; iP++)
            {
                // With no vehicle the hunters stand in a staggered line behind the spawn point;
                // the first three get offsets (-1.5, -2), (0, -3) and (1.5, -4).
                Vector3 pedSpawn = v != null
                    ? spawnPos
                    : (spawnPos + new Vector3((iP - 1) * 1.5f, -2.0f - iP, 0f));
                Ped hunter = CreateHunter(pedSpawn, heading, stars);
                if (hunter == null) continue;
                if (v != null && v.Exists())
                {
                    // The first hunter takes the driver seat (-1) and the rest take seats 0, 1 and
                    // 2. Only hunters seated in a vehicle get a home vehicle for reboarding.
                    int seat = iP == 0 ? -1 : iP - 1;
                    Function.Call(Hash.SET_PED_INTO_VEHICLE, hunter, v, seat);
                    if (iP == 0) vDriver = hunter;
                    _homeVehicle[hunter.Handle] = v;
                }
                _hunters.Add(hunter);
                AddHunterBlip(hunter);
                spawned++;
            }

            if (v != null && v.Exists())
            {
                _hunterVehicles.Add(v);
                Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, false);
                // Ambush vehicles get no chase task. MaintainHunters keeps them idle until the
                // player is in range.
                if (ambush)
                {
                    _ambushVehicles.Add(v.Handle);
                }
                else if (vDriver != null && vDriver.Exists())
                {
                    AggressiveVehicleChase(vDriver, v, player);
                }
            }
            else
            {
                // On-foot hunters, including any from earlier slots, are sent straight into combat
                // with the player.
                foreach (Ped h in _hunters)
                {
                    if (h?.Exists() != true || !h.IsAlive || h.IsInVehicle()) continue;
                    Function.Call(Hash.TASK_COMBAT_PED, h, player, 0, 16);
                }
            }
        }
    }

    /// <summary>
    /// Looks for a road node 110 m ahead along the player's direction of travel, or ahead of where
    /// they face if slower than 3 m/s. It falls back to a random ring position.
    /// </summary>
    private Vector3 FindAmbushPosition(Ped player)
    {
        Vector3 dir = player.Velocity.Length() > 3.0f
            ? player.Velocity.Normalized
            : player.ForwardVector;
        Vector3 guess = player.Position + dir * 110f;
        Vector3 node;
        if (TryGetRoadNode(guess, out node)) return node;
        return FindSpawnPosition(player.Position);
    }

    /// <summary>
    /// Makes two passes of ten random tries. The first pass only accepts nodes the camera cannot
    /// see, using a 6 m sphere. The second accepts any node at least 48 m away. A visible node from
    /// the first pass is returned only if the second pass found none; Vector3.Zero means all 20
    /// tries failed.
    /// </summary>
    private Vector3 FindSpawnPosition(Vector3 around)
    {
        Vector3 fallback = Vector3.Zero;
        for (int pass = 0; pass < 2; pass++)
        {
            bool requireClear = (pass == 0);
            for (int i = 0; i < 10; i++)
            {
                double angle = _rng.NextDouble() * Math.PI * 2.0;
                float dist = SpawnDistanceMin + (float)_rng.NextDouble() * (SpawnDistanceMax - SpawnDistanceMin);
                Vector3 guess = around + new Vector3((float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);
                Vector3 node;
                if (!TryGetRoadNode(guess, out node)) continue;
                if (node.DistanceTo(around) < 48f) continue;
                if (fallback == Vector3.Zero) fallback = node;
                if (requireClear &&
                    Function.Call<bool>(Hash.IS_SPHERE_VISIBLE, node.X, node.Y, node.Z, 6f))
                    continue;
                return node;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Snaps a guess to the closest vehicle node and accepts it only if the native succeeds, the
    /// point is non-zero and it lies on a road.
    /// </summary>
    private bool TryGetRoadNode(Vector3 guess, out Vector3 node)
    {
        node = Vector3.Zero;
        OutputArgument result = new OutputArgument();
        if (!Function.Call<bool>(Hash.GET_CLOSEST_VEHICLE_NODE, guess.X, guess.Y, guess.Z,
                result, 1, 3f, 0f)) return false;
        Vector3 res = result.GetResult<Vector3>();
        if (res == Vector3.Zero) return false;
        if (!Function.Call<bool>(Hash.IS_POINT_ON_ROAD, res.X, res.Y, res.Z, 0)) return false;
        node = res;
        return true;
    }

    /// <summary>
    /// Tries the faction's vehicles in random order, waiting up to a second for each to load. The
    /// fallback model can also fail to load, in which case CreateHunterVehicle returns null and
    /// SpawnWave puts the hunters on foot.
    /// </summary>
    private Model ResolveVehicleModel()
    {
        foreach (Model candidate in _currentFaction.Vehicles.OrderBy(_ => _rng.Next()))
        {
            candidate.Request(1000);
            if (candidate.IsLoaded) return candidate;
        }
        Model fallback = new Model("burrito");
        fallback.Request(1000);
        return fallback;
    }

    /// <summary>
    /// Makes the vehicle persistent and a mission entity so the game keeps it. Its power and top
    /// speed are raised so it can keep up in a chase.
    /// </summary>
    private Vehicle CreateHunterVehicle(Vector3 pos, float heading)
    {
        Model model = ResolveVehicleModel();
        if (!model.IsLoaded) return null;
        Vehicle v = World.CreateVehicle(model, pos, heading);
        if (v == null || !v.Exists()) return null;
        v.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, v, true, true);
        Function.Call(Hash.SET_VEHICLE_ENGINE_ON, v, true, true, false);
        Function.Call(Hash.SET_VEHICLE_CHEAT_POWER_INCREASE, v, 1.6f);
        Function.Call(Hash.MODIFY_VEHICLE_TOP_SPEED, v, 25.0f);
        return v;
    }

    /// <summary>
    /// Uses a random faction model and returns null if it does not load within 1.2 seconds, leaving
    /// that seat empty. The ped joins the bounty group, gets the faction's accuracy and armor, and
    /// gets the faster move rate.
    /// </summary>
    private Ped CreateHunter(Vector3 pos, float heading, int stars)
    {
        Model model = _currentFaction.Peds[_rng.Next(_currentFaction.Peds.Length)];
        model.Request(1200);
        if (!model.IsLoaded) return null;

        Ped p = World.CreatePed(model, pos, heading);
        if (p == null || !p.Exists()) return null;
        p.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, p, true, true);
        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, _bountyGroup);
        Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, p, 0, false);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 46, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 5, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 17, false);
        Function.Call(Hash.SET_PED_COMBAT_ABILITY, p, 2);
        Function.Call(Hash.SET_PED_COMBAT_RANGE, p, 2);
        Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, p, 2);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 1, false);
        Function.Call(Hash.SET_PED_SEEING_RANGE, p, 130.0f);
        Function.Call(Hash.SET_PED_HEARING_RANGE, p, 130.0f);
        Function.Call(Hash.SET_PED_KEEP_TASK, p, true);
        Function.Call(Hash.SET_PED_ACCURACY, p, _currentFaction.Accuracy);
        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, p, HunterMoveRate);

        p.CanSwitchWeapons = true;
        p.Armor = _currentFaction.Armor;
        GiveHunterWeapons(p, stars);
        return p;
    }

    /// <summary>
    /// Both weapons are given but the stun gun is selected, so hunters start non-lethal until
    /// EquipHuntersLethal switches them.
    /// </summary>
    private static void GiveHunterWeapons(Ped hunter, int stars)
    {
        hunter.Weapons.Give(WeaponHash.StunGun, 1, false, true);
        hunter.Weapons.Give(LethalForStars(stars), 200, false, true);
        hunter.Weapons.Select(WeaponHash.StunGun, true);
    }

    /// <summary>
    /// Weapon by severity: a pistol for 1–2 stars, a micro SMG for 3, a carbine rifle for 4, and a
    /// combat MG for anything else.
    /// </summary>
    private static WeaponHash LethalForStars(int stars)
    {
        switch (stars)
        {
            case 1:
            case 2: return WeaponHash.Pistol;
            case 3: return WeaponHash.MicroSMG;
            case 4: return WeaponHash.CarbineRifle;
            default: return WeaponHash.CombatMG;
        }
    }

    /// <summary>
    /// Shooting always counts as hostile. On foot, being armed or having damaged any hunter also
    /// counts; in a vehicle only shooting does.
    /// </summary>
    private bool PlayerIsHostile()
    {
        Ped player = Game.Player.Character;
        if (player?.Exists() != true) return false;
        if (Function.Call<bool>(Hash.IS_PED_SHOOTING, player)) return true;
        if (!player.IsInVehicle())
        {
            if (Function.Call<bool>(Hash.IS_PED_ARMED, player, 6))
                return true;
            foreach (Ped h in _hunters)
            {
                if (h?.Exists() != true) continue;
                if (Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, h, player, true))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Equips the wave's lethal weapon on every living hunter and raises accuracy to at least 35,
    /// so street thugs go from 15 to 35.
    /// </summary>
    private void EquipHuntersLethal()
    {
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive) continue;
            h.Weapons.Give(_currentWaveLethal, 200, true, true);
            h.CanSwitchWeapons = true;
            Function.Call(Hash.SET_PED_ACCURACY, h, Math.Max(_currentFaction.Accuracy, 35));
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 46, true);
            Function.Call(Hash.SET_PED_COMBAT_MOVEMENT, h, 2);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 20, true);
        }
        HunterCallout(LethalLines);
    }

    /// <summary>
    /// Surrender and arrest take priority and stop the dogs. The lethal switch is checked on every
    /// call, but the full re-tasking below runs at most every 2.5 seconds.
    /// </summary>
    private void MaintainHunters(bool wanted)
    {
        if (SurrenderMechanic.Instance?.IsArrestActive == true)
        {
            StopDogs();
            return;
        }

        if (SurrenderMechanic.Instance?.IsSurrendered == true)
        {
            StopDogs();
            ApproachSurrenderingPlayer();
            return;
        }

        if (!_huntersWentLethal && PlayerIsHostile())
        {
            _huntersWentLethal = true;
            EquipHuntersLethal();
        }

        // When wanted, hunters are set to wander once and the dogs are called off; leaving that
        // state forces an immediate refresh.
        if (wanted)
        {
            if (!_passive)
            {
                SetHuntersPassive();
                _passive = true;
                StopDogs();
            }
            return;
        }

        if (_passive)
        {
            _passive = false;
            _nextAiRefreshUtc = DateTime.MinValue;
        }

        if (DateTime.UtcNow < _nextAiRefreshUtc) return;
        _nextAiRefreshUtc = DateTime.UtcNow.AddSeconds(2.5);

        Ped player = Game.Player.Character;
        // The helicopter is maintained first, and its range check alone can count as detection.
        bool airDetect = MaintainAirSupport(player);
        bool detected = airDetect || IsPlayerDetected(player);
        if (detected)
        {
            _lastDetectUtc = DateTime.UtcNow;
            _lastKnownPlayerPos = player.Position;
            _hasLastKnown = true;
            _patrolling.Clear();
        }
        // Active means detected now or within the last 5 seconds, so a brief loss of sight does
        // not send hunters searching.
        bool active = detected || (DateTime.UtcNow - _lastDetectUtc).TotalSeconds < DetectGraceSeconds;

        if (detected && !_wasDetected) HunterCallout(SpottedLines);
        else if (!active && _wasDetected) HunterCallout(LostLines);
        _wasDetected = active;

        // While searching, a hunter within 20 m of the last known point moves the search to a new
        // random point 25–60 m away and clears patrols so they are re-issued there.
        if (!active)
        {
            MaybeCivilianTip(player);
            if (HuntersReached(_lastKnownPlayerPos, 20f))
            {
                _lastKnownPlayerPos = RandomSearchPoint(_lastKnownPlayerPos);
                _patrolling.Clear();
            }
        }

        // _hasLastKnown is set when a wave starts, so during a wave this is normally the last
        // known position, not the live one.
        Vector3 target = _hasLastKnown ? _lastKnownPlayerPos : player.Position;
        Vehicle pVeh = player.CurrentVehicle;
        bool pInVeh = pVeh?.Exists() == true;
        float pSpeed = pInVeh ? pVeh.Speed : 0f;
        // Below 2.5 m/s the player's vehicle counts as stopped, and above 5 m/s as hauling; on
        // foot both are false.
        bool playerStopped = pInVeh && pSpeed < 2.5f;
        bool playerHauling = pInVeh && pSpeed > 5f;

        // The index counts every list entry, dead ones included, so flank slots keep their
        // positions as hunters die.
        int hunterIndex = -1;

        foreach (Ped h in _hunters)
        {
            hunterIndex++;
            if (h?.Exists() != true || !h.IsAlive) continue;

            Function.Call(Hash.SET_PED_KEEP_TASK, h, true);
            float dist = h.Position.DistanceTo(player.Position);

            if (h.IsInVehicle())
            {
                Vehicle v = h.CurrentVehicle;
                bool isDriver = v != null && v.Exists() && v.Driver == h;

                // An ambush vehicle's occupant does nothing until within 95 m of the player. The
                // first occupant to get that close releases the whole vehicle.
                if (v != null && _ambushVehicles.Contains(v.Handle))
                {
                    if (dist <= AmbushActivationRange)
                    {
                        _ambushVehicles.Remove(v.Handle);
                    }
                    else
                    {
                        continue;
                    }
                }

                bool playerOnFoot = !player.IsInVehicle();
                // Passengers may fire only after the wave has gone lethal and while active: within
                // 70 m of a player on foot, or while a player in a vehicle is shooting.
                bool hostileEngage = _huntersWentLethal && active &&
                                     (playerOnFoot ? dist <= 70.0f : Function.Call<bool>(Hash.IS_PED_SHOOTING, player));

                // Drivers never fight and ignore events so they keep driving. Passengers fight and
                // react only while hostileEngage holds.
                if (isDriver)
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 1, false);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
                }
                else
                {
                    Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, h, 1, hostileEngage);
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, !hostileEngage);
                }

                // && binds tighter than ||, so this reads as (on foot within 35 m) or (stopped
                // vehicle within 8 m).
                if (playerOnFoot && dist <= DismountDistance ||
                    (playerStopped && dist <= ArrestApproachDistance))
                {
                    _chasingDrivers.Remove(h.Handle);
                    if (v != null && v.Exists())
                        Function.Call(Hash.TASK_LEAVE_VEHICLE, h, v, 0);
                }
                else if (isDriver && v != null && v.Exists())
                {
                    if (active)
                    {
                        // A driver stuck for 12 seconds is moved to a fresh spawn point and given
                        // a new chase. Otherwise the chase task is issued once.
                        if (!MaybeRecoverStuck(h, v, player))
                        {
                            if (_chasingDrivers.Add(h.Handle))
                                AggressiveVehicleChase(h, v, player);
                        }
                    }
                    else
                    {
                        _chasingDrivers.Remove(h.Handle);
                        // Out of contact, a driver more than 80 m from the search point drives
                        // there. Closer than that, it starts a single wander patrol.
                        if (h.Position.DistanceTo(target) > 80f)
                        {
                            DriveToPoint(h, v, target);
                            _patrolling.Remove(h.Handle);
                        }
                        else if (_patrolling.Add(h.Handle))
                        {
                            Function.Call(Hash.TASK_VEHICLE_DRIVE_WANDER, h, v, 17f, PatrolDriveStyle);
                        }
                    }
                }
                else if (!isDriver && hostileEngage)
                {
                    Function.Call(Hash.TASK_DRIVE_BY, h, player, 0, 0f, 0f, 0f, 55f, 100, true, FiringPatternFullAuto);
                }
            }
            else
            {
                // A hunter on foot goes back to a vehicle when the player drives off fast or gets
                // beyond 55 m. TryReboard returns false when no usable vehicle is within 90 m, and
                // the hunter then carries on below.
                bool towardCover = player.Velocity.Length() > 4.0f;
                if (pInVeh && (playerHauling || dist > ReboardRange) && TryReboard(h, player))
                    continue;
                // When the player's vehicle has nearly stopped and contact is live, hunters move
                // to enter that vehicle, with their usual move rate.
                if (playerStopped && active)
                {
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, false);
                    Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, h, HunterMoveRate);
                    Function.Call(Hash.TASK_ENTER_VEHICLE, h, pVeh, 20000, -1, 3f, 524296, 0);
                }
                else if (!active)
                {
                    Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
                    if (h.Position.DistanceTo(target) > 25f)
                    {
                        Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, h, target.X, target.Y, target.Z, 1.5f, 12000, 3f, 0, 0f);
                        _patrolling.Remove(h.Handle);
                    }
                    else if (_patrolling.Add(h.Handle))
                    {
                        Function.Call(Hash.TASK_WANDER_IN_AREA, h, target.X, target.Y, target.Z, 40f, 5f, 10f);
                    }
                }
                else if (!_huntersWentLethal)
                {
                    if (!player.IsInVehicle() && dist <= TackleRange && !_tacklePending)
                    {
                        TryTackle(h, player);
                    }
                    else if (dist > TaserFireRange)
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
                        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, h, HunterMoveRate);
                        Function.Call(Hash.TASK_GO_TO_ENTITY, h, player, -1, 4.0f, 3f, 0x40000000, 0);
                    }
                    else
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
                        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, h, HunterMoveRate);
                        Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, h,
                            player.Position.X, player.Position.Y, player.Position.Z, player, 2.0f, true, TackleRange, 0.5f, true, 0, false,
                            FiringPatternFullAuto, false);
                    }
                }
                else
                {
                    // After the wave goes lethal, a hunter below 35% health within 40 m takes
                    // cover. The others chase a fast player who is beyond 55 m, flank between 8 m
                    // and 55 m, and otherwise fight directly. Combat is only issued when the
                    // hunter is not already in combat.
                    if (h.Health < h.MaxHealth * 0.35f && dist < 40f)
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, false);
                        Function.Call(Hash.TASK_SEEK_COVER_FROM_PED, h, player, 6000, -1);
                        HunterCallout(BackupLines);
                        continue;
                    }
                    else if (towardCover && dist > FlankApproachRange)
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
                        Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, h, HunterMoveRate);
                        Function.Call(Hash.TASK_GO_TO_ENTITY, h, player, -1, 2.0f, 3f, 0x40000000, 0);
                        continue;
                    }
                    else if (dist > FlankCloseRange && dist <= FlankApproachRange)
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, false);
                        Vector3 flank = FlankPosition(player, hunterIndex);
                        Function.Call(Hash.TASK_GO_TO_COORD_WHILE_AIMING_AT_ENTITY, h, flank.X, flank.Y, flank.Z,
                            player, 2.0f, true, 1.5f, 0f, true, 0, false, 0, false);
                        continue;
                    }
                    else
                    {
                        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, false);
                        if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, h, player))
                            Function.Call(Hash.TASK_COMBAT_PED, h, player, 0, 16);
                    }
                }
            }
        }

        MaintainDogs(player, active, target);
    }

    /// <summary>
    /// Dogs spawn at random ring positions and attack at once. Every faction shown sets Dogs to 0,
    /// so this returns immediately for each of them.
    /// </summary>
    private void SpawnDogs(int count)
    {
        if (count <= 0) return;
        DogModel.Request(1200);
        if (!DogModel.IsLoaded) return;

        Ped player = Game.Player.Character;
        for (int i = 0; i < count; i++)
        {
            Vector3 pos = FindSpawnPosition(player.Position);
            if (pos == Vector3.Zero) continue;
            Ped dog = World.CreatePed(DogModel, pos, 0f);
            if (dog == null || !dog.Exists()) continue;
            dog.IsPersistent = true;
            Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, dog, true, true);
            Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, dog, _bountyGroup);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, dog, 0, false);
            Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, dog, 17, false);
            Function.Call(Hash.SET_PED_KEEP_TASK, dog, true);
            Function.Call(Hash.SET_PED_MOVE_RATE_OVERRIDE, dog, 1.25f);
            _dogs.Add(dog);
            AddDogBlip(dog);
            Function.Call(Hash.TASK_COMBAT_PED, dog, player, 0, 16);
        }
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not skip entries. Dead or missing dogs lose their
    /// blip and are released to the game.
    /// </summary>
    private void CleanupDeadDogs()
    {
        for (int i = _dogs.Count - 1; i >= 0; i--)
        {
            Ped d = _dogs[i];
            if (d?.Exists() == true && d.IsAlive) continue;
            RemoveDogBlip(d);
            if (d?.Exists() == true) d.MarkAsNoLongerNeeded();
            _dogs.RemoveAt(i);
        }
    }

    /// <summary>
    /// The detected argument receives the active flag, so dogs keep attacking through the 5-second
    /// grace. Otherwise they head for the search point until within 8 m.
    /// </summary>
    private void MaintainDogs(Ped player, bool detected, Vector3 target)
    {
        foreach (Ped d in _dogs)
        {
            if (d?.Exists() != true || !d.IsAlive) continue;
            if (detected)
            {
                if (!Function.Call<bool>(Hash.IS_PED_IN_COMBAT, d, player))
                    Function.Call(Hash.TASK_COMBAT_PED, d, player, 0, 16);
            }
            else if (d.Position.DistanceTo(target) > 8f)
            {
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, d, target.X, target.Y, target.Z, 2.5f, 12000, 3f, 0, 0f);
            }
        }
    }

    private void StopDogs()
    {
        foreach (Ped d in _dogs)
        {
            if (d?.Exists() != true || !d.IsAlive) continue;
            Function.Call(Hash.CLEAR_PED_TASKS, d);
            Function.Call(Hash.TASK_WANDER_STANDARD, d, 10f, 10);
        }
    }

    private int AliveDogCount() => _dogs.Count(d => d?.Exists() == true && d.IsAlive);

    /// <summary>
    /// Turns the hunter to face the player and plays a takedown animation if its dictionary is
    /// already loaded; a first attempt may only request it. The player is ragdolled for one second,
    /// and OnTick forces surrender once that has passed and the ragdoll ends.
    /// </summary>
    private void TryTackle(Ped hunter, Ped player)
    {
        if (hunter?.Exists() != true || player?.Exists() != true) return;
        if (SurrenderMechanic.Instance?.IsSurrendered == true
            || SurrenderMechanic.Instance?.IsArrestActive == true)
            return;

        Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, hunter, true);
        Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, hunter, player, 500);
        Function.Call(Hash.REQUEST_ANIM_DICT, "melee@unarmed@streamed_core");
        if (Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, "melee@unarmed@streamed_core"))
            Function.Call(Hash.TASK_PLAY_ANIM, hunter, "melee@unarmed@streamed_core", "plyr_takedown_front_slap",
                8.0f, -8.0f, 900, 0, 0.0f, false, false, false);

        HunterCallout(SpottedLines);

        Function.Call(Hash.SET_PED_TO_RAGDOLL, player, 1000, 1000, 0, false, false, false);
        _tacklePending = true;
        _tackleSubdueAtUtc = DateTime.UtcNow.AddMilliseconds(1000);
    }

    private void AddDogBlip(Ped dog)
    {
        if (dog?.Exists() != true) return;
        Blip blip = dog.AddBlip();
        if (blip == null) return;
        blip.Sprite = BlipSprite.Standard;
        blip.Color = BlipColor.Red;
        blip.Scale = 0.7f;
        blip.Name = "K9 Unit";
        blip.IsShortRange = true;
        _dogBlips[dog.Handle] = blip;
    }

    private void RemoveDogBlip(Ped dog)
    {
        if (dog == null) return;
        Blip blip;
        if (_dogBlips.TryGetValue(dog.Handle, out blip))
        {
            if (blip != null && blip.Exists()) blip.Delete();
            _dogBlips.Remove(dog.Handle);
        }
    }

    private void DespawnDogs(bool delete)
    {
        foreach (Ped d in _dogs)
        {
            RemoveDogBlip(d);
            if (d?.Exists() != true) continue;
            if (delete) d.Delete();
            else d.MarkAsNoLongerNeeded();
        }
        _dogs.Clear();
    }

    /// <summary>
    /// Spreads hunters on a 6.5 m circle around the player, rotated by the player's heading. For
    /// example with 4 hunters and heading 0, index 1 gets angle π/2, which is (0, 6.5) from the
    /// player, and index 2 gets (-6.5, 0).
    /// </summary>
    private Vector3 FlankPosition(Ped player, int index)
    {
        int n = Math.Max(1, _hunters.Count);
        double angle = (Math.PI * 2.0 * index / n) + player.Heading * Math.PI / 180.0;
        return player.Position + new Vector3((float)Math.Cos(angle) * 6.5f, (float)Math.Sin(angle) * 6.5f, 0f);
    }

    /// <summary>
    /// The first living hunter says a random line from the pool. The 6-second cooldown is shared by
    /// all pools, and calls made during it are dropped rather than queued.
    /// </summary>
    private void HunterCallout(string[] pool)
    {
        if (DateTime.UtcNow < _nextCalloutUtc || pool == null || pool.Length == 0) return;
        Ped speaker = _hunters.FirstOrDefault(h => h?.Exists() == true && h.IsAlive);
        if (speaker == null) return;
        string line = pool[_rng.Next(pool.Length)];
        Function.Call(Hash.PLAY_PED_AMBIENT_SPEECH_NATIVE, speaker, line, "SPEECH_PARAMS_FORCE");
        _nextCalloutUtc = DateTime.UtcNow.AddSeconds(6.0);
    }

    /// <summary>
    /// At most every 5 seconds, any living human near an on-foot hunter who is not a hunter, a cop
    /// or the player counts as a witness. The search point then moves 45% toward the player's true
    /// position; for example a last known point at (0, 0) with the player at (100, 0) becomes (45,
    /// 0). One tip is taken per call.
    /// </summary>
    private void MaybeCivilianTip(Ped player)
    {
        if (DateTime.UtcNow < _nextTipUtc) return;
        _nextTipUtc = DateTime.UtcNow.AddSeconds(5.0);

        int copGroup = Game.GenerateHash("COP");
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive || h.IsInVehicle()) continue;
            foreach (Ped ped in World.GetNearbyPeds(h, TaserFireRange))
            {
                if (ped == null || !ped.Exists() || !ped.IsHuman || !ped.IsAlive || ped == player) continue;
                if (ped.RelationshipGroup == _bountyGroup || ped.RelationshipGroup == copGroup) continue;
                HunterCallout(SpottedLines);
                _lastKnownPlayerPos = _lastKnownPlayerPos + (player.Position - _lastKnownPlayerPos) * 0.45f;
                _patrolling.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// Only factions with CanBreak can break, once per wave. It triggers when the living hunters
    /// drop to max(1, start / 4) or fewer: a wave of 8 breaks at 2, and a wave of 3 breaks at 1.
    /// All remaining hunters then flee the player.
    /// </summary>
    private bool MaybeMoraleBreak()
    {
        if (_moraleBroken || !_currentFaction.CanBreak) return false;
        int alive = AliveHunterCount();
        if (alive <= 0 || alive > Math.Max(1, _waveStartCount / 4)) return false;

        _moraleBroken = true;
        Ped player = Game.Player.Character;
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive) continue;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, false);
            Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, h, 0, true);
            Function.Call(Hash.TASK_SMART_FLEE_PED, h, player, 200f, -1, false, false);
        }
        HunterCallout(LostLines);
        return true;
    }

    /// <summary>
    /// Prefers the hunter's own vehicle if it still exists and is driveable, otherwise the nearest
    /// driveable hunter vehicle. Fails if that vehicle is more than 90 m away. The driver seat is
    /// requested only when the vehicle has no living driver.
    /// </summary>
    private bool TryReboard(Ped h, Ped player)
    {
        Vehicle home = null;
        Vehicle homeTrack;
        if (_homeVehicle.TryGetValue(h.Handle, out homeTrack) && homeTrack?.Exists() == true && homeTrack.IsDriveable)
            home = homeTrack;

        if (home == null)
        {
            float best = float.MaxValue;
            foreach (Vehicle v in _hunterVehicles)
            {
                if (v?.Exists() != true || !v.IsDriveable) continue;
                float d = v.Position.DistanceTo(h.Position);
                if (d >= best) continue;
                best = d;
                home = v;
            }
        }
        if (home == null || home.Position.DistanceTo(h.Position) > 90f) return false;

        int seat = home.Driver == null || !home.Driver.Exists() || !home.Driver.IsAlive ? -1 : -2;
        Function.Call(Hash.TASK_ENTER_VEHICLE, h, home, 20000, seat, 2f, 1, 0);
        return true;
    }

    /// <summary>
    /// Any living hunter within 45 m detects the player outright; between 45 m and 80 m it needs a
    /// clear line of sight.
    /// </summary>
    private bool IsPlayerDetected(Ped player)
    {
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive) continue;
            float d = h.Position.DistanceTo(player.Position);
            if (d <= 45.0f) return true;
            if (d <= DetectionRange && Function.Call<bool>(Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY, h, player, 17))
                return true;
        }
        return false;
    }

    private bool HuntersReached(Vector3 point, float radius)
    {
        return _hunters.Any(h => h?.Exists() == true && h.IsAlive && h.Position.DistanceTo(point) <= radius);
    }

    /// <summary>
    /// Spawns the helicopter 90 m behind the player and 45 m up, with its engine, blades and
    /// searchlight on. Without a pilot the helicopter is released and _heli cleared. The gunner is
    /// optional and takes seat 0.
    /// </summary>
    private void SpawnAirSupport()
    {
        Ped player = Game.Player.Character;
        Model model = _currentFaction.Heli;
        model.Request(1500);
        if (!model.IsLoaded) return;

        Vector3 fwd = player.ForwardVector;
        Vector3 spot = player.Position - fwd * 90f + new Vector3(0f, 0f, 45f);
        _heli = World.CreateVehicle(model, spot, player.Heading);
        if (_heli == null || !_heli.Exists()) return;
        _heli.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, _heli, true, true);
        Function.Call(Hash.SET_VEHICLE_ENGINE_ON, _heli, true, true, false);
        Function.Call(Hash.SET_HELI_BLADES_FULL_SPEED, _heli);
        Function.Call(Hash.SET_VEHICLE_SEARCHLIGHT, _heli, true, true);

        _heliPilot = CreateHeliCrew(spot, -1);
        if (_heliPilot == null)
        {
            CleanupAirSupport(delete: false);
            return;
        }
        Function.Call(Hash.SET_PED_INTO_VEHICLE, _heliPilot, _heli, -1);
        _heliGunner = CreateHeliCrew(spot, 0);
        if (_heliGunner != null)
            Function.Call(Hash.SET_PED_INTO_VEHICLE, _heliGunner, _heli, 0);

        _heliBlip = _heli.AddBlip();
        if (_heliBlip != null)
        {
            _heliBlip.Sprite = BlipSprite.HelicopterAnimated;
            _heliBlip.Color = BlipColor.Red;
            _heliBlip.Name = "Bounty Chopper";
        }
    }

    /// <summary>
    /// Crew use the current faction's ped models, join the bounty group and carry a carbine rifle.
    /// They spawn a metre below the helicopter's position and are then set into their seats by the
    /// caller.
    /// </summary>
    private Ped CreateHeliCrew(Vector3 near, int unused)
    {
        Model model = _currentFaction.Peds[_rng.Next(_currentFaction.Peds.Length)];
        model.Request(1000);
        if (!model.IsLoaded) return null;
        Ped p = World.CreatePed(model, near + new Vector3(0f, 0f, -1f), 0f);
        if (p == null || !p.Exists()) return null;
        p.IsPersistent = true;
        Function.Call(Hash.SET_ENTITY_AS_MISSION_ENTITY, p, true, true);
        Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, p, _bountyGroup);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 1, true);
        Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 3, false);
        Function.Call(Hash.SET_PED_KEEP_TASK, p, true);
        p.Weapons.Give(WeaponHash.CarbineRifle, 200, false, true);
        return p;
    }

    /// <summary>
    /// Checked every tick of the wave: a missing or undriveable helicopter, or a missing or dead
    /// pilot, releases the whole unit.
    /// </summary>
    private void PruneDeadAirSupport()
    {
        if (_heli == null) return;
        bool lost = !(_heli.Exists() && _heli.IsDriveable) ||
                    (_heliPilot?.Exists() != true) || !_heliPilot.IsAlive;
        if (lost) CleanupAirSupport();
    }

    /// <summary>
    /// Runs with each AI refresh. It repeats the loss check, re-targets the helicopter on the
    /// player's current position, and lets the gunner fire only after the wave is lethal and within
    /// 120 m. Its return value counts as detection within 260 m.
    /// </summary>
    private bool MaintainAirSupport(Ped player)
    {
        if (_heli == null) return false;
        bool lost = !(_heli.Exists() && _heli.IsDriveable) ||
                    (_heliPilot?.Exists() != true) || !_heliPilot.IsAlive;
        if (lost)
        {
            CleanupAirSupport();
            return false;
        }

        Function.Call(Hash.TASK_HELI_MISSION, _heliPilot, _heli, 0, 0,
            player.Position.X, player.Position.Y, player.Position.Z, 4, 28f, 5f, -1f, 40, 20, -1f, 32);
        if (_heliGunner?.Exists() == true && _heliGunner.IsAlive && _huntersWentLethal && _heli.Position.DistanceTo(player.Position) <= 120f)
            Function.Call(Hash.TASK_DRIVE_BY, _heliGunner, player, 0, 0f, 0f, 0f, 60f, 100, true, FiringPatternFullAuto);
        return _heli.Position.DistanceTo(player.Position) <= HeliSightRange;
    }

    /// <summary>
    /// Defaults to releasing the crew and helicopter to the game. DespawnAllHunters passes true to
    /// delete them. The fields are nulled either way.
    /// </summary>
    private void CleanupAirSupport(bool delete = false)
    {
        if (_heliBlip != null && _heliBlip.Exists()) _heliBlip.Delete();
        _heliBlip = null;

        if (_heliGunner?.Exists() == true)
        {
            if (delete) _heliGunner.Delete(); else _heliGunner.MarkAsNoLongerNeeded();
        }
        _heliGunner = null;
        if (_heliPilot?.Exists() == true)
        {
            if (delete) _heliPilot.Delete(); else _heliPilot.MarkAsNoLongerNeeded();
        }
        _heliPilot = null;
        if (_heli?.Exists() == true)
        {
            if (delete) _heli.Delete(); else _heli.MarkAsNoLongerNeeded();
        }
        _heli = null;
    }

    /// <summary>
    /// Picks a point 25–60 m away in a random direction and snaps it to the nearest street. If the
    /// snap returns zero, the raw point is used.
    /// </summary>
    private Vector3 RandomSearchPoint(Vector3 around)
    {
        double angle = _rng.NextDouble() * Math.PI * 2.0;
        float dist = 25f + (float)_rng.NextDouble() * 35f;
        Vector3 guess = around + new Vector3((float)Math.Cos(angle) * dist, (float)Math.Sin(angle) * dist, 0f);
        Vector3 point = World.GetNextPositionOnStreet(guess, true);
        return point != Vector3.Zero ? point : guess;
    }

    /// <summary>
    /// Runs at most once a second. With BCPlus, each active crime flag is billed once per chase,
    /// and a new chase token clears the record so the same crime can be billed again. Murder flags
    /// are skipped here; ScanCrimes bills kills per body. ScanCrimes runs on both paths.
    /// </summary>
    private void TrackCrimes(Ped player)
    {
        if (DateTime.UtcNow < _nextCrimeCheckUtc) return;
        _nextCrimeCheckUtc = DateTime.UtcNow.AddSeconds(1.0);

        if (BCPlusIntegration.IsAvailable)
        {
            object chase = BCPlusIntegration.ActiveChaseToken;
            if (chase != _lastBcChase)
            {
                _lastBcChase = chase;
                _countedCrimeFlags.Clear();
            }

            foreach (string flag in BCPlusIntegration.GetActiveCrimeFlags())
            {
                if (flag == "Murder" || flag == "PoliceMurder") continue;
                if (!_countedCrimeFlags.Add(flag)) continue;
                int dollars = CrimeBounty(flag);
                if (dollars > 0) AddBounty(dollars, CrimeLabel(flag));
            }
            ScanCrimes(player);
        }
        else
        {
            ScanCrimes(player);

            // Without BCPlus, each star gained above the baseline is billed. For example going
            // from 1 to 3 stars adds 1500 + 3000 = $4500. A drop lowers the baseline, so regained
            // stars are billed again.
            int wanted = Game.Player.WantedLevel;
            if (wanted > _crimeWantedBaseline)
            {
                int earned = 0;
                for (int star = _crimeWantedBaseline + 1; star <= wanted; star++)
                    earned += WantedStarBounty(star);
                _crimeWantedBaseline = wanted;
                AddBounty(earned, "your rising wanted level");
            }
            else if (wanted < _crimeWantedBaseline)
            {
                _crimeWantedBaseline = wanted;
            }
        }
    }

    /// <summary>
    /// Dollar value of a single wanted star. Stars outside 1–5 are worth nothing.
    /// </summary>
    private static int WantedStarBounty(int star)
    {
        switch (star)
        {
            case 1: return 500;
            case 2: return 1500;
            case 3: return 3000;
            case 4: return 4500;
            case 5: return AirSupportDollars;
            default: return 0;
        }
    }

    /// <summary>
    /// Sum of the star values up to stars: 3 gives $5000 and 5 gives $14500.
    /// </summary>
    private static int CumulativeWantedStarBounty(int stars)
    {
        int total = 0;
        for (int star = 1; star <= stars; star++)
            total += WantedStarBounty(star);
        return total;
    }

    /// <summary>
    /// Dollar value of a crime flag, and 0 for unknown flags, which AddBounty then ignores. The two
    /// murder entries are never reached from TrackCrimes, which skips those flags.
    /// </summary>
    private static int CrimeBounty(string crime)
    {
        switch (crime)
        {
            case "PoliceMurder": return 3000;
            case "Murder": return 1500;
            case "PoliceAssault": return 800;
            case "Assault": return 400;
            case "Shooting": return 350;
            case "GrandTheftAuto": return 500;
            case "Stolen": return 250;
            case "Reckless": return 100;
            case "Armed": return 150;
            case "Aiming": return 100;
            default: return 0;
        }
    }

    /// <summary>
    /// Text for each crime flag, passed to AddBounty as the reason.
    /// </summary>
    private static string CrimeLabel(string crime)
    {
        switch (crime)
        {
            case "PoliceMurder": return "killing a lawman";
            case "Murder": return "murder";
            case "PoliceAssault": return "assaulting an officer";
            case "Assault": return "assault";
            case "Shooting": return "opening fire";
            case "GrandTheftAuto": return "grand theft auto";
            case "Stolen": return "a stolen vehicle";
            case "Reckless": return "reckless driving";
            case "Armed": return "going armed";
            case "Aiming": return "brandishing a weapon";
            default: return "a crime";
        }
    }

    /// <summary>
    /// Bills dead humans within 60 m that the player damaged, once per handle. Dead hunters are
    /// excluded because CleanupDeadHunters bills them at $500. A dead cop adds $750 and anyone else
    /// $250.
    /// </summary>
    private void ScanCrimes(Ped player)
    {
        foreach (Ped ped in World.GetNearbyPeds(player, 60.0f))
        {
            if (ped == null || !ped.Exists() || ped == player) continue;
            if (!ped.IsHuman) continue;

            if (ped.IsAlive) continue;
            if (_countedKills.Contains(ped.Handle)) continue;
            if (ped.RelationshipGroup == _bountyGroup)
                continue;
            if (!Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, ped, player, true)) continue;

            _countedKills.Add(ped.Handle);
            if (ped.RelationshipGroup == Game.GenerateHash("COP")) AddBounty(750, "killing a lawman");
            else AddBounty(250, "a killing");
        }
    }

    /// <summary>
    /// Sets full driving ability and aggressiveness, then chases with an ideal pursuit distance of
    /// 0.
    /// </summary>
    private static void AggressiveVehicleChase(Ped driver, Vehicle vehicle, Ped player)
    {
        Function.Call(Hash.SET_DRIVER_ABILITY, driver, 1f);
        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver, 1f);
        Function.Call(Hash.TASK_VEHICLE_CHASE, driver, player);
        Function.Call(Hash.SET_TASK_VEHICLE_CHASE_IDEAL_PURSUIT_DISTANCE, driver, 0f);
        Function.Call(Hash.SET_DRIVE_TASK_DRIVING_STYLE, driver, AggressiveDriveStyle);
    }

    /// <summary>
    /// Samples the driver's position on each active refresh. Moving more than 3 m resets the sample
    /// and the timer. The first stationary sample starts the timer, and 12 seconds later the
    /// vehicle is placed at a fresh ring position facing the player and given a new chase. With no
    /// position found, the timer restarts.
    /// </summary>
    private bool MaybeRecoverStuck(Ped driver, Vehicle vehicle, Ped player)
    {
        int h = driver.Handle;
        Vector3 last;
        if (!_driverLastPos.TryGetValue(h, out last))
        {
            _driverLastPos[h] = driver.Position;
            return false;
        }

        if (driver.Position.DistanceTo(last) > 3.0f)
        {
            _driverLastPos[h] = driver.Position;
            _driverStuckSince.Remove(h);
            return false;
        }

        DateTime stuckSince;
        if (!_driverStuckSince.TryGetValue(h, out stuckSince))
        {
            _driverStuckSince[h] = DateTime.UtcNow;
            return false;
        }
        if ((DateTime.UtcNow - stuckSince).TotalSeconds < EscapeSeconds) return false;

        Vector3 spawn = FindSpawnPosition(player.Position);
        if (spawn == Vector3.Zero)
        {
            _driverStuckSince[h] = DateTime.UtcNow;
            return false;
        }

        vehicle.Position = spawn;
        vehicle.Heading = (player.Position - spawn).ToHeading();
        Function.Call(Hash.SET_VEHICLE_ON_GROUND_PROPERLY, vehicle);
        _driverLastPos[h] = vehicle.Position;
        _driverStuckSince.Remove(h);
        AggressiveVehicleChase(driver, vehicle, player);
        return true;
    }

    /// <summary>
    /// A long-range drive to a fixed point at 28 m/s, using the same driving style as the chase.
    /// </summary>
    private static void DriveToPoint(Ped driver, Vehicle vehicle, Vector3 point)
    {
        Function.Call(Hash.SET_DRIVER_ABILITY, driver, 1f);
        Function.Call(Hash.SET_DRIVER_AGGRESSIVENESS, driver, 1f);
        Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, driver, vehicle,
            point.X, point.Y, point.Z, 28f, AggressiveDriveStyle, 18f);
    }

    /// <summary>
    /// Clears each living hunter's tasks and sets them wandering.
    /// </summary>
    private void SetHuntersPassive()
    {
        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive) continue;
            Function.Call(Hash.CLEAR_PED_TASKS, h);
            Function.Call(Hash.TASK_WANDER_STANDARD, h, 10.0f, 10);
        }
    }

    /// <summary>
    /// Every 1.5 seconds, hunters in vehicles get out and hunters on foot walk to the player's
    /// current position. It shares the refresh timer with MaintainHunters.
    /// </summary>
    private void ApproachSurrenderingPlayer()
    {
        if (DateTime.UtcNow < _nextAiRefreshUtc) return;
        _nextAiRefreshUtc = DateTime.UtcNow.AddSeconds(1.5);

        Ped player = Game.Player.Character;
        Vector3 playerPos = player.Position;

        foreach (Ped h in _hunters)
        {
            if (h?.Exists() != true || !h.IsAlive) continue;
            Function.Call(Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, h, true);
            Function.Call(Hash.SET_PED_KEEP_TASK, h, true);
            if (h.IsInVehicle())
            {
                Vehicle v = h.CurrentVehicle;
                if (v != null && v.Exists())
                    Function.Call(Hash.TASK_LEAVE_VEHICLE, h, v, 0);
            }
            else
            {
                Function.Call(Hash.TASK_FOLLOW_NAV_MESH_TO_COORD, h,
                    playerPos.X, playerPos.Y, playerPos.Z, 1.3f, 8000, 2.0f, 0, 0f);
            }
        }
    }

    /// <summary>
    /// Ends a wave the player survived. Hunters and their vehicles are released to the game rather
    /// than deleted. The wave number is kept, so the next wave escalates, and it comes 12 to 24
    /// in-game hours later.
    /// </summary>
    private void EnterCooldown()
    {
        DespawnAllHunters(delete: false);
        _passive = false;
        _tacklePending = false;
        _evadeSinceUtc = DateTime.MinValue;
        _ambushVehicles.Clear();
        _hasLastKnown = false;
        RemoveHuntersBar();

        double wait = WaveIntervalMinGameMinutes + _rng.NextDouble() * WaveIntervalMinGameMinutes;
        _nextWaveAtGameMinutes = _gameMinutes + wait;
        _state = BountyState.WaveCooldown;

        MessageHub.ShowNotification("~o~You've dealt with this wave — but the bounty still stands.");
    }

    /// <summary>
    /// Same reset as a survived wave, but everything is deleted, morale is reset and no message is
    /// shown. The wave number is kept.
    /// </summary>
    private void EndWaveOnDeath()
    {
        DespawnAllHunters(delete: true);
        RemoveHuntersBar();
        _passive = false;
        _tacklePending = false;
        _moraleBroken = false;
        _evadeSinceUtc = DateTime.MinValue;
        _ambushVehicles.Clear();
        _hasLastKnown = false;
        double wait = WaveIntervalMinGameMinutes + _rng.NextDouble() * WaveIntervalMinGameMinutes;
        _nextWaveAtGameMinutes = _gameMinutes + wait;
        _state = BountyState.WaveCooldown;
    }

    /// <summary>
    /// The timer starts on the first tick with every hunter beyond 320 m, and any hunter coming
    /// back in range resets it. After 12 seconds the wave is deleted and its number rolled back, so
    /// the same wave comes again after a 12 to 24 in-game-hour cooldown.
    /// </summary>
    private void TryEscape()
    {
        Ped player = Game.Player.Character;
        bool nearHunter = _hunters.Any(h =>
            h?.Exists() == true && h.IsAlive && h.Position.DistanceTo(player.Position) <= EscapeDistance);

        if (nearHunter)
        {
            _evadeSinceUtc = DateTime.MinValue;
            return;
        }

        if (_evadeSinceUtc == DateTime.MinValue)
        {
            _evadeSinceUtc = DateTime.UtcNow;
            return;
        }

        if ((DateTime.UtcNow - _evadeSinceUtc).TotalSeconds < EscapeSeconds) return;

        DespawnAllHunters(delete: true);
        RemoveHuntersBar();
        _evadeSinceUtc = DateTime.MinValue;
        _passive = false;
        _ambushVehicles.Clear();
        _hasLastKnown = false;
        _waveNumber = Math.Max(0, _waveNumber - 1);
        double wait = WaveIntervalMinGameMinutes + _rng.NextDouble() * WaveIntervalMinGameMinutes;
        _nextWaveAtGameMinutes = _gameMinutes + wait;
        _state = BountyState.WaveCooldown;
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt is safe. A dead hunter the player damaged adds $500
    /// once and makes the wave go lethal. Every per-handle tracking entry is removed with the
    /// hunter before it is released.
    /// </summary>
    private void CleanupDeadHunters()
    {
        Ped player = Game.Player.Character;
        for (int i = _hunters.Count - 1; i >= 0; i--)
        {
            Ped h = _hunters[i];
            if (h?.Exists() == true && h.IsAlive) continue;

            if (h?.Exists() == true && !_countedKills.Contains(h.Handle)
                && Function.Call<bool>(Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, h, player, true))
            {
                _countedKills.Add(h.Handle);
                AddBounty(500, "killing a bounty hunter");
                if (!_huntersWentLethal)
                {
                    _huntersWentLethal = true;
                    EquipHuntersLethal();
                }
            }

            RemoveHunterBlip(h);
            _homeVehicle.Remove(h.Handle);
            _patrolling.Remove(h.Handle);
            _driverLastPos.Remove(h.Handle);
            _driverStuckSince.Remove(h.Handle);
            _chasingDrivers.Remove(h.Handle);
            if (h?.Exists() == true) h.MarkAsNoLongerNeeded();
            _hunters.RemoveAt(i);
        }
    }

    /// <summary>
    /// Empties every hunter collection together, including the per-handle tracking, the vehicles
    /// and any leftover blips. delete removes entities at once, otherwise they are only released to
    /// the game. Dogs and the helicopter follow the same choice.
    /// </summary>
    private void DespawnAllHunters(bool delete)
    {
        foreach (Ped h in _hunters)
        {
            RemoveHunterBlip(h);
            if (h?.Exists() != true) continue;
            if (delete) h.Delete();
            else h.MarkAsNoLongerNeeded();
        }
        _hunters.Clear();
        _homeVehicle.Clear();
        _patrolling.Clear();
        _driverLastPos.Clear();
        _driverStuckSince.Clear();
        _chasingDrivers.Clear();
        foreach (Vehicle v in _hunterVehicles)
        {
            if (v?.Exists() != true) continue;
            if (delete) v.Delete();
            else v.MarkAsNoLongerNeeded();
        }
        _hunterVehicles.Clear();

        foreach (Blip b in _hunterBlips.Values)
            if (b != null && b.Exists()) b.Delete();
        _hunterBlips.Clear();
        DespawnDogs(delete);
        CleanupAirSupport(delete);
    }

    private int AliveHunterCount() => _hunters.Count(h => h?.Exists() == true && h.IsAlive);

    /// <summary>
    /// Gives each hunter a short-range red blip using BossBlipSprite, keyed by ped handle so it can
    /// be removed with the hunter.
    /// </summary>
    private void AddHunterBlip(Ped hunter)
    {
        if (hunter?.Exists() != true) return;
        Blip blip = hunter.AddBlip();
        if (blip == null) return;
        Function.Call(Hash.SET_BLIP_SPRITE, blip, BossBlipSprite);
        blip.Color = BlipColor.Red;
        blip.Scale = 0.9f;
        blip.Name = "Bounty Hunter";
        blip.IsShortRange = true;
        _hunterBlips[hunter.Handle] = blip;
    }

    private void RemoveHunterBlip(Ped hunter)
    {
        if (hunter == null) return;
        Blip blip;
        if (_hunterBlips.TryGetValue(hunter.Handle, out blip))
        {
            if (blip != null && blip.Exists()) blip.Delete();
            _hunterBlips.Remove(hunter.Handle);
        }
    }

    private void HideBars()
    {
        RemoveHuntersBar();
        if (_bountyBar != null)
        {
            _bars.Remove(_bountyBar);
            _bountyBar = null;
        }
    }

    /// <summary>
    /// Created only once per wave and starting full. UpdateBars then shows the share of hunters
    /// still alive.
    /// </summary>
    private void ShowHuntersBar()
    {
        if (_huntersBar == null)
        {
            _huntersBar = new TimerBarProgress("HUNTERS") { Progress = 100f };
            _bars.Add(_huntersBar);
        }
    }

    private void RemoveHuntersBar()
    {
        if (_huntersBar != null)
        {
            _bars.Remove(_huntersBar);
            _huntersBar = null;
        }
    }

    /// <summary>
    /// The bounty bar shows during a wave, or while wanted with a non-zero bounty. The hunters bar
    /// shows alive / _waveStartCount clamped to 0–100, so 3 of 8 alive reads 37.5.
    /// </summary>
    private void UpdateBars(bool wanted)
    {
        bool showBounty = _state == BountyState.WaveActive
                          || (Game.Player.WantedLevel > 0 && _bountyDollars > 0);
        if (showBounty)
        {
            if (_bountyBar == null)
            {
                _bountyBar = new TimerBar("BOUNTY", "");
                _bars.Add(_bountyBar);
            }
            _bountyBar.Info = $"${_bountyDollars:N0}";
        }
        else if (_bountyBar != null)
        {
            _bars.Remove(_bountyBar);
            _bountyBar = null;
        }

        if (_huntersBar != null && _state == BountyState.WaveActive)
        {
            float pct = _waveStartCount > 0 ? (float)AliveHunterCount() / _waveStartCount : 0f;
            _huntersBar.Progress = Math.Max(0f, Math.Min(100f, pct * 100f));
        }
    }

    /// <summary>
    /// Creates the bounty group once. It sets mutual hate with both the player's current group and
    /// the PLAYER group, and mutual respect with police, security, army, civilian and Lost gang
    /// groups.
    /// </summary>
    private void EnsureRelationship()
    {
        if (_relationshipReady) return;

        OutputArgument outGroup = new OutputArgument();
        Function.Call(Hash.ADD_RELATIONSHIP_GROUP, "BOUNTY_HUNTER", outGroup);
        _bountyGroup = outGroup.GetResult<int>();

        int playerGroup = Game.Player.Character.RelationshipGroup.Hash;
        int playerGroupName = Game.GenerateHash("PLAYER");

        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Hate, _bountyGroup, playerGroup);
        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Hate, playerGroup, _bountyGroup);
        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Hate, _bountyGroup, playerGroupName);
        Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Hate, playerGroupName, _bountyGroup);

        string[] respectedGroups = { "COP", "SECURITY_GUARD", "ARMY", "CIVMALE", "CIVFEMALE", "AMBIENT_GANG_LOST" };
        foreach (string group in respectedGroups)
        {
            int hash = Game.GenerateHash(group);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Respect, _bountyGroup, hash);
            Function.Call(Hash.SET_RELATIONSHIP_BETWEEN_GROUPS, (int)Relationship.Respect, hash, _bountyGroup);
        }

        _relationshipReady = true;
    }

    /// <summary>
    /// Turns the time of day into minutes and adds the minutes elapsed since the last tick.
    /// Crossing midnight wraps, so 23:50 to 00:10 gives 10 - 1430 + 1440 = 20. A jump of more than
    /// 360 minutes counts as 1.
    /// </summary>
    private void UpdateGameClock()
    {
        int nowMinutes = Function.Call<int>(Hash.GET_CLOCK_HOURS) * 60 + Function.Call<int>(Hash.GET_CLOCK_MINUTES);
        if (_lastClockMinutes < 0)
        {
            _lastClockMinutes = nowMinutes;
            return;
        }
        int elapsed = nowMinutes - _lastClockMinutes;
        if (elapsed < 0) elapsed += 1440;
        if (elapsed > 360) elapsed = 1;
        _gameMinutes += elapsed;
        _lastClockMinutes = nowMinutes;
    }

    /// <summary>
    /// Warrants are held to 1–2 stars, and every other trigger to 1–5.
    /// </summary>
    private static int NormalizeStars(BountyTrigger trigger, int stars)
    {
        if (trigger == BountyTrigger.Warrant) return Math.Max(1, Math.Min(2, stars));
        return Math.Max(1, Math.Min(5, stars));
    }
}
