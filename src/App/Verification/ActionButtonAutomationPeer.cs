/*
 * Exposes an ActionButton to UI Automation through the Invoke pattern. The class name is reported
 * as Button, and the control type is read from the owner on each query.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class ActionButtonAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        public ActionButtonAutomationPeer(ActionButton owner) : base(owner) { }

        protected override string GetClassNameCore() => "Button";
        protected override AutomationControlType GetAutomationControlTypeCore() => ((ActionButton)Owner).ControlType;

        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        /// <summary>
        /// Only the Invoke pattern is answered here; every other pattern request falls through to
        /// the base peer.
        /// </summary>
        public override object GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);
        public void Invoke()
        {
            var owner = (ActionButton)Owner;
            // A disabled owner ignores Invoke silently instead of throwing, and a null
            // InvokeAction does nothing.
            if (owner.IsEnabled) owner.InvokeAction?.Invoke();
        }
    }
}
