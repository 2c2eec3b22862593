/*
 * Gives an Expander the ExpandCollapse pattern and presents it as a Button control, with its state
 * read from the owner's isExpanded field.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class ExpanderAutomationPeer : FrameworkElementAutomationPeer, IExpandCollapseProvider
    {
        public ExpanderAutomationPeer(Expander owner) : base(owner) { }

        protected override string GetClassNameCore() => "Expander";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
        public override object GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);
        public ExpandCollapseState ExpandCollapseState => ((Expander)Owner).isExpanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        /// <summary>
        /// Expand and Collapse both call the same expandAction, used as a toggle. Each calls it
        /// only when the current state differs from the request, so a repeated call does nothing.
        /// </summary>
        public void Expand()
        {
            var owner = (Expander)Owner;
            // A disabled owner makes these calls throw ElementNotEnabledException instead of
            // ignoring them.
            if (!owner.IsEnabled) throw new ElementNotEnabledException();
            // The peer never sets isExpanded itself, so the reported state changes only if the
            // action updates it.
            if (!owner.isExpanded) owner.expandAction?.Invoke();
        }

        public void Collapse()
        {
            var owner = (Expander)Owner;
            if (!owner.IsEnabled) throw new ElementNotEnabledException();
            if (owner.isExpanded) owner.expandAction?.Invoke();
        }
    }
}
