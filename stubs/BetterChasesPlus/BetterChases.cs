// Stand-in for the Better Chases+ mod, holding the values that src/BCPlusIntegration.cs reads and
// writes by reflection: its wanted level and maximum, the active chase (deadly force, PIT and the
// crimes committed in it) and the arrest warrants. GameHost's warrant and crime commands fill it.
using System.Collections.Generic;

namespace BetterChasesPlus
{
    public static class Helpers
    {
        public static int WantedLevel { get; set; }
        public static int MaxWantedLevel { get; set; } = 5;
    }

    public static class BetterChases
    {
        public static Chase ActiveChase = new Chase();
    }

    /// <summary>One chase; a new chase starts with no crimes.</summary>
    public class Chase
    {
        public bool DeadlyForce;
        public bool PITAuthorized;
        public Crimes Crimes = new Crimes();
    }

    /// <summary>The crimes of a chase, one flag each.</summary>
    public class Crimes
    {
        public bool PoliceMurder;
        public bool Murder;
        public bool PoliceAssault;
        public bool Assault;
        public bool Shooting;
        public bool GrandTheftAuto;
        public bool Stolen;
        public bool Reckless;
        public bool Armed;
        public bool Aiming;
    }

    public static class ArrestWarrants
    {
        public static List<string> Warrants = new List<string>();

        public static void ClearWarrants() => Warrants.Clear();
    }
}
