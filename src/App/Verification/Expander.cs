/*
 * A Border that UI Automation sees as expandable. expandAction toggles it, and isExpanded holds
 * the state the peer reports.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class Expander : Border
    {
        public Action? expandAction;
        public bool isExpanded;

        protected override AutomationPeer OnCreateAutomationPeer() => new ExpanderAutomationPeer(this);

        public void RaiseExpandCollapseChanged(bool oldExpanded, bool newExpanded)
        {
            // The existing peer is reused if there is one; otherwise one is created so that the
            // change event can still be raised.
            var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
            if (peer is null) return;
            // The two flags are mapped to Expanded or Collapsed values for the old and new state
            // of the event.
            peer.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty, oldExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed, newExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
        }
    }
}
