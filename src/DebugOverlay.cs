/*
 * Registers a script whose every-frame tick handler does nothing.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

public class DebugOverlay : Script
{
    public DebugOverlay()
    {
        Tick += OnTick;
        Interval = 0;
    }

    private void OnTick(object sender, EventArgs e) { }
}
