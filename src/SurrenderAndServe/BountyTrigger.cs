using GTA;
using GTA.Math;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using SurrenderAndServe.Simulation.Systems;
using SurrenderAndServe.Simulation.Policing;
using SurrenderAndServe.UI;
using System.Windows.Forms;
using SAS.Config;
using SAS.Simulation;

namespace SurrenderAndServe
{
    /// <summary>
    /// Events that can put a bounty on the player; values follow declaration order from zero.
    /// </summary>
    public enum BountyTrigger
    {
        JailEscape,
        PrisonEscape,
        WantedLevel,
        Warrant,
    }
}
