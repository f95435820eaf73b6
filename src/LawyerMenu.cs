/*
 * Offers a one-time choice of lawyer whose prices grow with the star count. Show creates the
 * script on first use, stores the callback and rebuilds three items. Picking an item the player
 * can afford charges them, hides the menu and passes the choice to the callback once.
 */
using System;
using GTA;
using LemonUI;
using LemonUI.Menus;

public class LawyerMenu : Script
{
    public enum Choice { PublicDefender, Lawyer, ExpensiveLawyer }

    private Action<Choice> _callback;

    public static LawyerMenu Instance { get; private set; }
    public bool IsOpen => _menu.Visible;
    public static bool IsOpenStatic => Instance != null && Instance.IsOpen;

    private readonly ObjectPool _pool = new ObjectPool();
    private readonly NativeMenu _menu = new NativeMenu("Choose a Lawyer");

    public LawyerMenu()
    {
        Instance = this;
        _pool.Add(_menu);
        Tick += (_, __) => _pool.Process();
        Interval = 0;
    }

    public static void Show(int wantedLevel, Action<Choice> onSelected)
    {
        if (Instance == null) new LawyerMenu();

        Instance._callback = onSelected;
        // Stars are clamped to 1–5 so the cost tables are always indexed in range; index 0 is
        // never read.
        Instance.BuildMenu(Math.Max(1, Math.Min(5, wantedLevel)));
        Instance._menu.Visible = true;
    }

    /// <summary>
    /// Indexed by star count. At 3 stars a lawyer costs $9,000 and the expensive lawyer $65,000.
    /// </summary>
    private static readonly int[] LawyerCostByStars = { 0, 2500, 5000, 9000, 15000, 25000 };
    private static readonly int[] ExpensiveLawyerCostByStars = { 0, 15000, 35000, 65000, 100000, 150000 };

    private const int CostPublicDefender = 0;

    
    private void BuildMenu(int wantedLevel)
    {
        _menu.Clear();

        AddItem("Public Defender (Free)", Choice.PublicDefender, CostPublicDefender);
        AddItem($"Lawyer (${LawyerCostByStars[wantedLevel]:N0})", Choice.Lawyer, LawyerCostByStars[wantedLevel]);
        AddItem($"Expensive Lawyer (${ExpensiveLawyerCostByStars[wantedLevel]:N0})", Choice.ExpensiveLawyer, ExpensiveLawyerCostByStars[wantedLevel]);
    }

    private void AddItem(string title, Choice choice, int cost)
    {
        var item = new NativeItem(title);
        // If the player can't pay, the menu stays open and the callback is kept, so another choice
        // can still be made.
        item.Activated += (_, __) =>
        {
            if (!CanAfford(cost))
            {
                MessageHub.ShowNotification("You can’t afford this lawyer.");
                return;
            }

            Deduct(cost);
            _menu.Visible = false;
            _callback?.Invoke(choice);
            _callback = null;
        };
        _menu.Add(item);
    }

    private static bool CanAfford(int cost) => Game.Player.Money >= cost;

    private static void Deduct(int cost)
    {
        // A free choice changes no money and shows no notification.
        if (cost <= 0) return;
        Game.Player.Money -= cost;
        MessageHub.ShowNotification($"Paid ~g~${cost:n0}~w~ for legal fees.");
    }
}
