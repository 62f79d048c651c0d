using System.Diagnostics;
using System.Windows;

namespace SymbolTracker.Localization;

public static partial class LocalizationManager
{
    /// <summary>
    /// Hebrew reads right to left; every other supported language left to right.
    /// </summary>
    public static void ApplyFlowDirection(Window window)
    {
        window.FlowDirection = EffectiveCulture.TextInfo.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
    }

    /// <summary>
    /// The Exit event is raised by Application.OnExit after App.OnExit has released the
    /// single-instance mutex, so the new instance is started only then.
    /// </summary>
    public static void RestartApplication()
    {
        var application = Application.Current;
        application.Exit += (_, _) =>
        {
            if (Environment.ProcessPath is { } path)
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            }
        };
        application.Shutdown();
    }
}
