using JalnoBex.Application;
using JalnoBex.Domain;
using JalnoBex.Infrastructure.Persistence;
using JalnoBex.Infrastructure.UI;
using Xunit;

namespace JalnoBex.Tests;

public class StartupTests
{
    [Fact]
    public void A_new_install_starts_the_trial_and_opens_the_main_window_with_every_menu_for_the_admin()
    {
        using var data = new TestData();

        // As StartupForm.StartAsync: the admin is ensured, the trial is read, the admin logs in.
        new EnsureAdminUserUseCase(new SqliteUserRepository(new SqliteDbContext())).Execute();
        var subscription = new LocalSubscriptionService();
        Assert.Equal(SubscriptionTier.Free, subscription.GetCurrentTier());
        Assert.True(subscription.ReadTrial(true).IsActive);
        var admin = new AuthenticateUserUseCase(new SqliteUserRepository(new SqliteDbContext()))
            .ExecuteCredentials("admin", "Admin123!");

        using var main = new Form1(["--no-seed"], subscription, admin);

        var menu = main.Controls.OfType<MenuStrip>().Single();
        var items = menu.Items.OfType<ToolStripMenuItem>()
            .SelectMany(top => top.DropDownItems.OfType<ToolStripMenuItem>().Prepend(top))
            .ToList();
        Assert.True(items.Count > 20);
        Assert.All(items, item => Assert.True(item.Available, item.Text));
        Assert.StartsWith("Posly - Punto de Venta", main.Text);
    }
}
