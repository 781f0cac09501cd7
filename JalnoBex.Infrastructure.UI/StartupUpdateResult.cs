/*
 * What the update check at start decided: go on starting, or stop because the updated copy is
 * restarting.
 */
namespace JalnoBex.Infrastructure.UI;

internal enum StartupUpdateResult
{
    Continue,
    Restarting
}
