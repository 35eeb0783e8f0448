using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
namespace Priritro.App.UI;

/// <summary>
/// A tab pill that carries the tab's selection state and activation so it is
/// exposed as a real, selectable tab.
/// </summary>
internal sealed class TabButton : Border
{
    public bool IsSelected { get; set; }

    public Action? Activate { get; set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    // Desktop tabs are pills, not TabItems, and read as selectable tabs.
    private sealed class Peer(TabButton owner) : FrameworkElementAutomationPeer(owner), ISelectionItemProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.TabItem;

        protected override string GetClassNameCore() => "TabButton";

        /// <summary>
        /// Returning the peer itself for SelectionItem lets clients reach the
        /// ISelectionItemProvider members below.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.SelectionItem ? this : base.GetPattern(patternInterface);

        /// <summary>
        /// Read on demand from the owner, which sets it.
        /// </summary>
        public bool IsSelected => owner.IsSelected;

        public IRawElementProviderSimple SelectionContainer => null!;

        /// <summary>
        /// Selecting through automation runs the same Activate action as a click; nothing happens
        /// if none is set.
        /// </summary>
        public void Select() => owner.Activate?.Invoke();

        public void AddToSelection() => Select();

        /// <summary>
        /// Deselecting does nothing; only the owner changes IsSelected.
        /// </summary>
        public void RemoveFromSelection()
        {
        }
    }
}
