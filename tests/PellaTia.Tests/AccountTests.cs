/*
 * Drives the account lifecycle, notifications and balance top-ups through the client, and reads or
 * writes the server's database directly through Server.Scalar and Server.Exec where the client
 * offers no call. Steps within each test depend on their order, because each step checks the state
 * the previous call left.
 */
using LantadexServer;
using Xunit;

namespace PellaTia.Tests;

[Collection("server")]
public class AccountTests(ServerFixture server)
{
    [Fact]
    public void AnAccountIsRegisteredActivatedChangedAndDeleted()
    {
        var anna = new LantadexUserInfo { Username = "anna", Password = "first", FirstName = "Anna", LastName = "Berg", Email = "anna@example.com", Phone = "123" };
        server.Client().RegisterAccount(anna);
        // Registering the same username again fails, and the server's refusal arrives as an
        // exception whose message starts with ERROR:.
        Assert.StartsWith("ERROR:", Assert.Throws<Exception>(() => server.Client().RegisterAccount(anna)).Message);
        // Until activation the account cannot sign in, and that failure surfaces as an
        // HttpRequestException rather than an ERROR: message.
        Assert.Throws<HttpRequestException>(() => server.Client("anna", "first").GetUserInfo());
        Assert.StartsWith("ERROR:", Assert.Throws<Exception>(() => server.Client().ActivateAccount(anna, "wrong")).Message);

        // The real activation code is read straight from the Users table.
        server.Client().ActivateAccount(anna, (string)Server.Scalar("SELECT ActivationCode FROM Users WHERE Username = 'anna'"));
        Assert.Equal(("Anna", "Berg"), (server.Client("anna", "first").GetUserInfo().FirstName, server.Client("anna", "first").GetUserInfo().LastName));

        server.Client("anna", "first").ChangePassword(anna, "second");
        Assert.Throws<HttpRequestException>(() => server.Client("anna", "first").GetUserInfo());
        // anna.Password still holds first here, so this change is refused even though the client
        // signs in with second; the next line brings the object in step before deletion.
        Assert.Throws<Exception>(() => server.Client("anna", "second").ChangePassword(anna, "third"));
        anna.Password = "second";
        server.Client("anna", "second").DeleteAccount(anna, "");
        Assert.Throws<HttpRequestException>(() => server.Client("anna", "second").GetUserInfo());
    }

    [Fact]
    public void ANotificationIsNewOnceAndStaysInTheLastOnes()
    {
        var client = server.Client();
        // Drains notifications left by earlier tests, so the next read returns only the one
        // created here.
        client.GetNewNotifications();
        client.NewNotification("Maintenance tonight at 22:00");
        var fresh = client.GetNewNotifications().Single();
        Assert.Equal("Maintenance tonight at 22:00", fresh.NotificationMessage);
        Assert.InRange(fresh.NotificationDate, DateTime.Now.AddMinutes(-5), DateTime.Now);
        Assert.Empty(client.GetNewNotifications());
        var last = client.GetLastNotifications().First();
        Assert.Equal((fresh.NotificationMessage, fresh.NotificationDate), (last.NotificationMessage, last.NotificationDate));
    }

    [Fact]
    public void TopUpCreditsOnlyAPaidPaymentOnce()
    {
        var client = server.Client();
        Assert.True(client.InitiateTopUp());
        Assert.Contains("ERROR: payment not completed", Assert.Throws<Exception>(() => client.TopUp(25.5m, "pay-1", "code")).Message);

        // Only once the payment row is marked paid does the same TopUp call credit the balance;
        // repeating it with the same PayId is refused.
        Server.Exec("INSERT INTO Payments (PayId, Paid) VALUES ('pay-1', 1)");
        var before = Convert.ToDecimal(Server.Scalar("SELECT Balance FROM Users WHERE Username = 'demo'"));
        client.TopUp(25.5m, "pay-1", "code");
        Assert.Equal(before + 25.5m, Convert.ToDecimal(Server.Scalar("SELECT Balance FROM Users WHERE Username = 'demo'")));
        Assert.Throws<Exception>(() => client.TopUp(25.5m, "pay-1", "code"));
    }
}
