/*
 * Registers a script whose per-frame handler does nothing on each tick.
 */
using GTA;
using System;

public class LockpickMinigameScript : Script
{
    public LockpickMinigameScript()
    {
        Tick += OnTick;
        Interval = 0;
    }

    private void OnTick(object sender, EventArgs e)
    {
    }
}
