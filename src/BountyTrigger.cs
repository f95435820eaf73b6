/*
 * Defines a plain enum of four values, numbered from zero.
 */
using GTA;
using GTA.Math;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;
using System.Windows.Forms;

public enum BountyTrigger
{
    /// <summary>
    /// Zero, so also any unset field's default.
    /// </summary>
    JailEscape,
    PrisonEscape,
    WantedLevel,
    Warrant,
}
