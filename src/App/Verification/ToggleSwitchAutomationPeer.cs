/*
 * Exposes a ToggleSwitch to UI Automation as a check box with the Toggle pattern. State is read
 * from IsOn, and Toggle is routed through Flip, so automation toggles and user toggles take the
 * same path.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class ToggleSwitchAutomationPeer : FrameworkElementAutomationPeer, IToggleProvider
    {
        public ToggleSwitchAutomationPeer(ToggleSwitch owner) : base(owner) { }

        protected override string GetClassNameCore() => "Toggle";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.CheckBox;
        public override object GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.Toggle ? this : base.GetPattern(patternInterface);

        private ToggleSwitch OwnerSwitch() => (ToggleSwitch)Owner;

        public ToggleState ToggleState => OwnerSwitch().IsOn() ? ToggleState.On : ToggleState.Off;

        public void Toggle()
        {
            // A disabled switch throws ElementNotEnabledException instead of ignoring the request.
            if (!OwnerSwitch().IsEnabled) throw new ElementNotEnabledException();
            OwnerSwitch().Flip();
        }

        /// <summary>
        /// Flip calls this after the change, and clients receive the old and new states as Off or
        /// On values.
        /// </summary>
        public void RaiseToggleStateChanged(bool oldState, bool newState)
        {
            RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty, oldState ? ToggleState.On : ToggleState.Off, newState ? ToggleState.On : ToggleState.Off);
        }
    }
}
