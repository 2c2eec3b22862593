/*
 * Reports a WrapHost to UI Automation as a Group in the control view only, with its class name
 * taken from the string table.
 */
using System.Windows.Automation.Peers;

using App.Strings;

namespace App.Verification
{
    internal sealed class WrapHostAutomationPeer : FrameworkElementAutomationPeer
    {
        public WrapHostAutomationPeer(WrapHost owner) : base(owner) { }

        protected override string GetClassNameCore() => StringTable.eyx();
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// Left out of the content view so the panel is treated as a container rather than as
        /// content.
        /// </summary>
        protected override bool IsContentElementCore() => false;
    }
}
