/*
 * A wrap panel that supplies its own automation peer so it is reported as a group.
 */
using System.Windows.Automation.Peers;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class WrapHost : WrapPanel
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new WrapHostAutomationPeer(this);
    }
}
