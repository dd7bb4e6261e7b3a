using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace App.UI.Views;

public partial class RadialWheel
{
    /// <summary>
    /// WPF native-overlay limitation: the inline tool wheel's children are
    /// non-activating WPF wedges with no native HWNDs, so UIA (by-id and tree
    /// walk) can't see them and every automated route falls back to raw synthetic
    /// clicks. This peer exposes each child as a real UIA element with an Invoke
    /// pattern so SIKULI can address "PEN", "COLOR:#EF4444", "SIZE+", "HUB-CLOSE"
    /// and dispatch through the same handlers a user tap would.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new RadialWheelAutomationPeer(this);

    /// <summary>Makes UIA re-read the children after a ring rebuild.</summary>
    private void RefreshAutomationChildren()
    {
        (UIElementAutomationPeer.FromElement(this) as RadialWheelAutomationPeer)?.ResetChildrenCache();
    }
}

public sealed class RadialWheelAutomationPeer : FrameworkElementAutomationPeer
{
    public RadialWheelAutomationPeer(RadialWheel wheel) : base(wheel) { }

    protected override List<AutomationPeer> GetChildrenCore()
    {
        // The cast guards against a peer whose owner is not a RadialWheel; it then reports no
        // children.
        if (Owner is not RadialWheel wheel) return [];
        // New child peers are built from the current target list on each call, so a ring rebuild
        // plus ResetChildrenCache is enough to keep UIA in step.
        return wheel.AutomationTargets
            .Select(t => (AutomationPeer)new ChildPeer(wheel, t.Label, t.Element, t.Tap))
            .ToList();
    }

    private sealed class ChildPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly UIElement _owner;
        private readonly string _label;
        private readonly Action _tap;

        public ChildPeer(UIElement owner, string label, FrameworkElement element, Action tap)
            : base(element)
        {
            _owner = owner;
            _label = label;
            _tap = tap;
        }

        protected override string GetClassNameCore() => "RadialWheelPart";
        /// <summary>
        /// The wedge label is used as both the AutomationId and the Name, so an automation script
        /// finds a part by text such as "PEN" or "SIZE+".
        /// </summary>
        protected override string GetAutomationIdCore() => _label;
        protected override string GetNameCore() => _label;
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Button;

        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : null;

        public void Invoke()
        {
            // Dispatch on the UI thread like a real tap (fire-and-forget: the
            // automation schema runs on its own thread, and tap handlers can
            // fire native dialogs that would deadlock a synchronous marshal).
            _owner.Dispatcher.BeginInvoke(_tap);
        }
    }
}
