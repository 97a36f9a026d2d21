// Stand-in for Sodalite's wrist menu API: the buttons the game's wrist menu shows, which the host clicks.
using System;
using System.Collections.Generic;

namespace Sodalite
{
    public class ButtonClickEventArgs : EventArgs { }

    public delegate void ButtonClickEvent(object sender, ButtonClickEventArgs args);
}

namespace Sodalite.Api
{
    public class WristMenuButton
    {
        readonly ButtonClickEvent clickAction;

        public WristMenuButton(string text, ButtonClickEvent clickAction)
        {
            Text = text;
            this.clickAction = clickAction;
        }

        public string Text { get; private set; }

        /// <summary>What the wrist menu does when the player presses the button.</summary>
        public void Click() { clickAction(this, new ButtonClickEventArgs()); }
    }

    public static class WristMenuAPI
    {
        public static readonly List<WristMenuButton> Buttons = new List<WristMenuButton>();
    }
}
