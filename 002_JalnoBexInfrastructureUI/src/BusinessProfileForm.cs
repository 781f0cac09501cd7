// Placeholder until this window is written: opens empty.
using JalnoBex.Infrastructure.Persistence;
namespace JalnoBex.Infrastructure.UI;

internal sealed class BusinessProfileForm : Form
{
    public BusinessProfileForm(SqliteAppSettingsStore settings, LocalSubscriptionService subscription, LocalBackupService localBackup)
    {
        Text = "BusinessProfileForm";
    }

}
