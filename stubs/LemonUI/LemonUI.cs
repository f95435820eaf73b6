// Stand-in for LemonUI: menus with LemonUI's navigation (up, down, accept, back), checkboxes and
// submenus, timer bars and big messages. Nothing is drawn: what would be drawn each frame is handed
// to the game stand-in as text (StandIn.Host.Draw), and menus and banners print a line when they
// open, close or change (StandIn.Host.Print).
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using LemonUI.Menus;

namespace LemonUI
{
    public interface IProcessable
    {
        bool Visible { get; set; }
        void Process();
    }

    /// <summary>Processes (draws and feeds input to) everything added to it, once a frame when a script calls Process.</summary>
    public class ObjectPool
    {
        private readonly List<IProcessable> _items = new List<IProcessable>();

        public void Add(IProcessable item)
        {
            if (!_items.Contains(item)) _items.Add(item);
        }

        public void Remove(IProcessable item) => _items.Remove(item);

        public bool AreAnyVisible => _items.Any(item => item.Visible);

        public void HideAll() => _items.ForEach(item => item.Visible = false);

        public void Process()
        {
            foreach (IProcessable item in _items.ToArray()) item.Process();
        }
    }
}

namespace LemonUI.Extensions
{
    internal static class NamespaceAnchor { }
}

namespace LemonUI.Menus
{
    public class NativeItem
    {
        public NativeItem(string title) : this(title, "") { }

        public NativeItem(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public string Title { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;

        public event EventHandler Activated;

        internal virtual string Text => Title + (Enabled ? "" : " (disabled)");

        internal virtual void Activate(NativeMenu menu) => Activated?.Invoke(this, EventArgs.Empty);
    }

    public class NativeCheckboxItem : NativeItem
    {
        public NativeCheckboxItem(string title, bool check) : base(title) { Checked = check; }

        public bool Checked { get; set; }

        public event EventHandler CheckboxChanged;

        internal override string Text => (Checked ? "[x] " : "[ ] ") + base.Text;

        internal override void Activate(NativeMenu menu)
        {
            Checked = !Checked;
            CheckboxChanged?.Invoke(this, EventArgs.Empty);
            base.Activate(menu);
        }
    }

    public class NativeSubmenuItem : NativeItem
    {
        internal NativeSubmenuItem(NativeMenu menu) : base(menu.Subtitle) { Menu = menu; }

        public NativeMenu Menu { get; }

        internal override void Activate(NativeMenu menu)
        {
            base.Activate(menu);
            menu.Visible = false;
            Menu.Visible = true;
        }
    }

    public class NativeMenu : IProcessable
    {
        private readonly List<NativeItem> _items = new List<NativeItem>();
        private bool _visible;
        private long _openedFrame = -1;

        public NativeMenu(string title) : this(title, "") { }

        public NativeMenu(string title, string subtitle)
        {
            Title = title;
            Subtitle = subtitle;
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public NativeMenu Parent { get; set; }
        public int SelectedIndex { get; set; }
        public IReadOnlyList<NativeItem> Items => _items;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (value == _visible) return;
                _visible = value;
                if (value)
                {
                    _openedFrame = StandIn.Host.FrameCount;
                    if (SelectedIndex >= _items.Count) SelectedIndex = 0;
                    Announce();
                }
                else StandIn.Host.Print("[menu] closed " + Name);
            }
        }

        private string Name => string.IsNullOrEmpty(Subtitle) ? Title : Title + " - " + Subtitle;

        public void Add(NativeItem item) => _items.Add(item);

        public NativeSubmenuItem AddSubMenu(NativeMenu menu)
        {
            var item = new NativeSubmenuItem(menu);
            menu.Parent = this;
            _items.Add(item);
            return item;
        }

        public void Clear()
        {
            _items.Clear();
            SelectedIndex = 0;
        }

        /// <summary>Draws the menu and handles up, down, accept and back; not on the frame it opened.</summary>
        public void Process()
        {
            if (!_visible) return;
            StandIn.Host.Draw("menu: " + Describe());
            if (StandIn.Host.FrameCount == _openedFrame) return;

            if (Game.IsControlJustPressed(Control.FrontendUp) && _items.Count > 0)
            {
                SelectedIndex = (SelectedIndex + _items.Count - 1) % _items.Count;
                Announce();
            }
            else if (Game.IsControlJustPressed(Control.FrontendDown) && _items.Count > 0)
            {
                SelectedIndex = (SelectedIndex + 1) % _items.Count;
                Announce();
            }
            else if (Game.IsControlJustPressed(Control.FrontendAccept) && SelectedIndex < _items.Count)
            {
                NativeItem item = _items[SelectedIndex];
                if (!item.Enabled) return;
                item.Activate(this);
                if (_visible && item is NativeCheckboxItem) Announce();
            }
            else if (Game.IsControlJustPressed(Control.FrontendCancel))
            {
                Visible = false;
                if (Parent != null) Parent.Visible = true;
            }
        }

        private void Announce() => StandIn.Host.Print("[menu] " + Describe());

        private string Describe() =>
            Name + ": " + string.Join(" | ", _items.Select((item, i) => (i == SelectedIndex ? "> " : "") + item.Text));
    }
}

namespace LemonUI.TimerBars
{
    public class TimerBar
    {
        public TimerBar(string title, string info)
        {
            Title = title;
            Info = info;
        }

        public string Title { get; set; }
        public string Info { get; set; }

        internal virtual string Text => Title + " " + Info;
    }

    public class TimerBarProgress : TimerBar
    {
        public TimerBarProgress(string title) : base(title, "") { }

        /// <summary>Percentage from 0 to 100.</summary>
        public float Progress { get; set; }

        internal override string Text => $"{Title} {Progress:0}%";
    }

    public class TimerBarCollection : IProcessable
    {
        private readonly List<TimerBar> _bars = new List<TimerBar>();

        public bool Visible { get; set; } = true;

        public void Add(TimerBar bar) => _bars.Add(bar);

        public void Remove(TimerBar bar) => _bars.Remove(bar);

        public void Process()
        {
            if (!Visible) return;
            foreach (TimerBar bar in _bars) StandIn.Host.Draw("bar: " + bar.Text);
        }
    }
}

namespace LemonUI.Scaleform
{
    public enum MessageType
    {
        MissionPassedOldGen,
        Wasted,
    }

    /// <summary>A full-screen banner. It prints a line when it shows, and fades out over the given time.</summary>
    public class BigMessage : IProcessable
    {
        private bool _visible;
        private double _fadeEndMs = -1;

        public BigMessage(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public MessageType Type { get; set; }
        public string Message { get; set; }

        public string Title { get; set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (value && (!_visible || _fadeEndMs >= 0)) { _fadeEndMs = -1; _visible = true; Announce(); }
                _visible = value;
            }
        }

        public void FadeOut(int time) => _fadeEndMs = StandIn.Host.NowMs + time;

        public void Process()
        {
            if (!_visible) return;
            bool fading = _fadeEndMs >= 0;
            if (fading && StandIn.Host.NowMs >= _fadeEndMs) return;
            StandIn.Host.Draw($"banner: {Title} | {Message}{(fading ? " (fading)" : "")}");
        }

        private void Announce() => StandIn.Host.Print($"[banner] {Title} | {Message}");
    }
}
