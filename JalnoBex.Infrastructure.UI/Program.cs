/*
 * Entry point: lets Velopack handle its install and update hooks, then runs the start-up window,
 * which checks for updates and the licence and opens the login and the main window.
 */
using Velopack;

namespace JalnoBex.Infrastructure.UI;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new StartupForm(args));
    }
}
