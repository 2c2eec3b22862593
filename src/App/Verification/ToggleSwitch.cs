/*
 * A two-state switch drawn as a rounded track with a knob, toggled by the mouse, Space, Enter or
 * UI Automation. Every toggle goes through Flip, which redraws, calls onChanged with the new value
 * and then raises the automation toggle event if a peer exists. A thicker outline appears only
 * when keyboard focus came from the keyboard.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation;

using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Verification
{
    internal sealed class ToggleSwitch : Border
    {
        /// <summary>
        /// Shared by every switch: mouse presses before this UTC time do not toggle, while keyboard
        /// and automation toggles are not affected.
        /// </summary>
        public static DateTime suppressClickUntil = DateTime.MinValue;
        /// <summary>
        /// The knob's initial size is replaced by UpdateVisuals, which runs in the constructor.
        /// </summary>
        private readonly Border knob = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        private readonly Action<bool> onChanged;
        private bool isOn;
        private bool hasKeyboardFocus;

        public ToggleSwitch(bool initial, string label, Action<bool> onChanged)
        {
            isOn = initial;
            this.onChanged = onChanged;
            Width = 42;
            Height = 22;
            CornerRadius = new CornerRadius(11);
            Cursor = Cursors.Hand;
            VerticalAlignment = VerticalAlignment.Center;
            Focusable = true;
            Child = knob;
            AutomationProperties.SetName(this, label);
            FocusVisualStyle = null;
            // Draws the initial state before the handlers are attached; onChanged is not called
            // for the initial value.
            UpdateVisuals();
            GotKeyboardFocus += OnKeyboardFocusGained;
            LostKeyboardFocus += OnKeyboardFocusLost;
            MouseLeftButtonDown += OnMouseDown;
            KeyDown += OnKeyDown;
        }

        public bool IsOn() => isOn;

        private void OnKeyboardFocusGained(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (InputManager.Current.MostRecentInputDevice is KeyboardDevice) { hasKeyboardFocus = true; UpdateVisuals(); }
        }

        private void OnKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            hasKeyboardFocus = false;
            UpdateVisuals();
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Compared with UtcNow, so suppressClickUntil has to be set in UTC.
            if (DateTime.UtcNow >= suppressClickUntil) Flip();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Space or Key.Enter)
            {
                Flip();
                e.Handled = true;
            }
        }

        private void UpdateVisuals()
        {
            Background = Theme.GetBrush(isOn ? Theme.ResolvedAccent() : Theme.PressedOverlay());
            BorderBrush = Theme.GetBrush(hasKeyboardFocus ? Theme.ResolveSelectionText(isOn ? Theme.ResolvedAccent() : Theme.PressedOverlay()) : isOn ? Theme.ResolvedAccent() : Theme.DisabledText());
            BorderThickness = new Thickness(hasKeyboardFocus ? 2 : 1);
            knob.Background = Theme.GetBrush(isOn ? Theme.ContrastingText() : Theme.DisabledText());
            knob.Width = 14;
            knob.Height = 14;
            knob.CornerRadius = new CornerRadius(7);
            // The left margin is 23 when on and 3 when off, and one less with the 2-unit focus
            // border. The knob therefore stays in the same place: 1+23 and 2+22 both put it 24
            // from the outer edge.
            knob.Margin = new Thickness(isOn ? hasKeyboardFocus ? 22 : 23 : hasKeyboardFocus ? 2 : 3, 0, 0, 0);
        }

        public void Flip()
        {
            var oldState = isOn;
            isOn = !isOn;
            UpdateVisuals();
            // onChanged receives the value after the flip and runs before the automation event is
            // raised.
            onChanged(isOn);
            (UIElementAutomationPeer.FromElement(this) as ToggleSwitchAutomationPeer)?.RaiseToggleStateChanged(oldState, isOn);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ToggleSwitchAutomationPeer(this);
    }
}
