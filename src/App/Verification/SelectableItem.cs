/*
 * A clickable, focusable pill label whose selected state is fixed when it is built and drawn with
 * the accent or the pressed-overlay colour. A mouse press, Space, Enter and the automation Select
 * path through Activate all run the same onClick callback. Since selected is readonly, the item
 * never restyles itself, so a new selection has to be shown with new items.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;

using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Verification
{
    internal sealed class SelectableItem : Border
    {
        private readonly Action onClick;
        private readonly bool selected;

        public bool IsSelected() => selected;
        public SelectableItem(string label, bool selected, Action onClick)
        {
            this.selected = selected;
            this.onClick = onClick;
            CornerRadius = new CornerRadius(6);
            Margin = new Thickness(4, 0, 0, 0);
            Background = Theme.GetBrush(selected ? Theme.ResolvedAccent() : Theme.PressedOverlay());
            BorderBrush = Brushes.Transparent;
            BorderThickness = new Thickness(2);
            Cursor = Cursors.Hand;
            Focusable = true;
            // The default focus rectangle is switched off; the border drawn below shows focus
            // instead.
            FocusVisualStyle = null;
            Child = new TextBlock { Text = label, FontSize = Theme.ScaleValue(12), Foreground = Theme.GetBrush(selected ? Theme.ContrastingText() : Theme.TextPrimary()), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
            // The border lights up only when focus came from the keyboard, so a mouse click leaves
            // no outline.
            GotKeyboardFocus += (_, e) => { if (InputManager.Current.MostRecentInputDevice is KeyboardDevice) BorderBrush = Theme.GetBrush(Theme.ResolveSelectionText(selected ? Theme.ResolvedAccent() : Theme.PressedOverlay())); };
            LostKeyboardFocus += (_, e) => BorderBrush = Brushes.Transparent;
            AutomationProperties.SetName(this, label);
            MouseLeftButtonDown += (_, e) => this.onClick();
            // Marking the key as handled stops Space and Enter from reaching parent elements once
            // the item has been activated.
            KeyDown += (_, e) => { if (e.Key == Key.Space || e.Key == Key.Enter) { this.onClick(); e.Handled = true; } };
        }
        public void Activate() => onClick();

        protected override AutomationPeer OnCreateAutomationPeer() => new SelectableItemAutomationPeer(this);
    }
}
