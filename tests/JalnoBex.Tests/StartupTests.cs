/*
 * Start-up checks run on a fresh data folder. The first test follows the start sequence by hand:
 * it ensures the admin, reads the free trial and logs in. It then checks that the main window
 * shows the admin every top menu and every item in their drop-downs. The second test saves a
 * product and then sets its stock negative with raw SQL, so building the main window fails after
 * login. It logs in through the start window, pumps messages until the failure appears on the
 * start window, shown again, and checks that Escape disposes it.
 */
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
        // A new install is on the Free tier, yet its trial is already active.
        Assert.Equal(SubscriptionTier.Free, subscription.GetCurrentTier());
        Assert.True(subscription.ReadTrial(true).IsActive);
        var admin = new AuthenticateUserUseCase(new SqliteUserRepository(new SqliteDbContext()))
            .ExecuteCredentials("admin", "Admin123!");

        using var main = new Form1(["--no-seed"], subscription, admin);

        var menu = main.Controls.OfType<MenuStrip>().Single();
        // Flattens the top menus and one level of their drop-downs into one list.
        var items = menu.Items.OfType<ToolStripMenuItem>()
            .SelectMany(top => top.DropDownItems.OfType<ToolStripMenuItem>().Prepend(top))
            .ToList();
        Assert.True(items.Count > 20);
        // Every item must be available; its text is the failure message, so a hidden entry is
        // named.
        Assert.All(items, item => Assert.True(item.Available, item.Text));
        Assert.StartsWith("Posly - Punto de Venta", main.Text);
    }

    [Fact]
    public void A_failure_once_the_start_window_is_hidden_shows_it_again_with_the_message_and_Escape_closes_it()
    {
        using var data = new TestData();
        var db = data.NewContext();
        // The product goes in through the repository with valid stock; only the raw update below
        // makes it invalid.
        new SqliteProductRepository(db).Save(new Product(Guid.NewGuid(), "7501000000011", "Martillo", 50m, 100m, 5m));
        // A row the catalogue refuses, so building the main window after the login fails.
        using (var connection = db.CreateConnection())
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE Products SET Stock = -1;";
            command.ExecuteNonQuery();
        }

        using var splash = new StartupForm(["--no-seed"]);
        // The status label is reached through the form's private field.
        var status = Drive.Field<Label>(splash, "_status");
        using (new Dialogs(login =>
               {
                   // Tab 1 is the username and password tab.
                   Drive.Field<TabControl>(login, "_tabs").SelectedIndex = 1;
                   Drive.Field<TextBox>(login, "_username").Text = "admin";
                   Drive.Field<TextBox>(login, "_password").Text = User.AdminPassword;
                   Drive.Button(login, "Entrar").PerformClick();
               }))
        {
            splash.Show();
            // Pumps for up to 10 s (100 times 100 ms) until the failure text appears.
            for (var waited = 0; waited < 100 && !status.Text.StartsWith("No se pudo iniciar"); waited++) Drive.Pump(100);
        }

        // Text and visibility are checked together: the message shows on the start window, which
        // is visible again.
        Assert.Equal(("No se pudo iniciar Posly. El stock inicial no puede ser negativo.", true), (status.Text, splash.Visible));
        Drive.Key(splash, Keys.Escape);
        // Escape must dispose the start window, not just hide it.
        Assert.True(splash.IsDisposed);
    }
}
