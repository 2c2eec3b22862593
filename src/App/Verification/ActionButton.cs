/*
 * A Border that UI Automation can invoke like a button; its peer runs InvokeAction and reports the
 * stored ControlType.
 */
using System.Windows.Automation.Peers;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class ActionButton : Border
    {
        public Action? InvokeAction;
        public AutomationControlType ControlType;

        protected override AutomationPeer OnCreateAutomationPeer() => new ActionButtonAutomationPeer(this);
    }
}
