/*
 * Presents a SelectableItem to UI Automation as a radio button with the SelectionItem pattern.
 * Selection is read from the item, and Select is routed to the item's click callback.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;

using System.Windows.Controls;

namespace App.Verification
{
    internal sealed class SelectableItemAutomationPeer : FrameworkElementAutomationPeer, ISelectionItemProvider
    {
        public SelectableItemAutomationPeer(SelectableItem owner) : base(owner) { }

        protected override string GetClassNameCore() => "ToggleButton";
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.RadioButton;
        public override object GetPattern(PatternInterface patternInterface) => patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

        private SelectableItem OwnerItem() => (SelectableItem)Owner;
        public bool IsSelected => OwnerItem().IsSelected();
        /// <summary>
        /// No selection container is reported, so clients cannot reach the item's group through
        /// this peer.
        /// </summary>
        public IRawElementProviderSimple? SelectionContainer => null;
        /// <summary>
        /// Adding to and removing from the selection have no effect; only Select does anything.
        /// </summary>
        public void AddToSelection()
        {
        }

        public void RemoveFromSelection()
        {
        }

        public void Select()
        {
            // A disabled item throws instead of running the callback.
            if (!OwnerItem().IsEnabled) throw new ElementNotEnabledException();
            OwnerItem().Activate();
        }
    }
}
