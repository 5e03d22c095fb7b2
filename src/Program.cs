/*
 * Starts the launcher by running a LauncherForm on an STA UI thread.
 */
namespace QuestCompass.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new LauncherForm());
}
