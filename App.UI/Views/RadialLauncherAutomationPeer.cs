/*
 * Presents the launcher to UI Automation as a named button whose Invoke pattern is served by the
 * peer itself, so clients can trigger a tap without pointer input.
 */
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace App.UI.Views;

public sealed class RadialLauncherAutomationPeer : FrameworkElementAutomationPeer, IInvokeProvider
{
    public RadialLauncherAutomationPeer(RadialLauncher owner)
        : base(owner)
    {
    }

    protected override string GetNameCore()
    {
        return "Radial wheel launcher";
    }

    protected override string GetAutomationIdCore()
    {
        return "RadialLauncherButton";
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.Button;
    }

    public override object GetPattern(PatternInterface patternInterface)
    {
        return patternInterface == PatternInterface.Invoke
            ? this
            : base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Goes through RaiseTappedForAutomation, so an automated tap also restores full opacity and
    /// re-arms the idle timer before Tapped fires.
    /// </summary>
    void IInvokeProvider.Invoke()
    {
        ((RadialLauncher)Owner).RaiseTappedForAutomation();
    }
}
