// Stand-in for the Lantadex server, written for the PellaTia library: accounts, notifications, and top-up. Top-up is
// a billing stand-in: it holds every payment unpaid, and nothing in it marks one paid.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace LantadexServer;

public static partial class Server
{
    static void MapAccounts(WebApplication app)
    {
        app.MapPost("/api/user/RegisterAccount", async (HttpRequest request) =>
        {
            var account = await Account(request);
            if (Scalar("SELECT 1 FROM Users WHERE Username = @p0", account["user"]) != null) return $"ERROR: the user {account["user"]} exists";
            var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            Exec("INSERT INTO Users (Username, Password, FirstName, LastName, Email, Phone, ActivationCode) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                account["user"], account["pass"], account["firstname"], account["lastname"], account["email"], account["phone"], code);
            Console.WriteLine($"activation code for {account["user"]}: {code}"); // in place of the e-mail the server would send
            return "SUCCESS";
        });
        app.MapPost("/api/user/ActivateAccount", async (HttpRequest request) =>
        {
            var account = await Account(request);
            return Exec("UPDATE Users SET Active = 1 WHERE Username = @p0 AND Password = @p1 AND ActivationCode = @p2",
                account["user"], account["pass"], account["activationcode"]) > 0 ? "SUCCESS" : "ERROR: wrong user, password or activation code";
        });
        app.MapPost("/api/user/ChangePassword", async (HttpRequest request) =>
        {
            var account = await Account(request);
            return Exec("UPDATE Users SET Password = @p2 WHERE Username = @p0 AND Password = @p1", account["user"], account["pass"], account["newpass"]) > 0
                ? "SUCCESS" : "ERROR: wrong user or password";
        });
        app.MapPost("/api/user/DeleteAccount", async (HttpRequest request) =>
        {
            var account = await Account(request);
            if (Exec("DELETE FROM Users WHERE Username = @p0 AND Password = @p1", account["user"], account["pass"]) == 0) return "ERROR: wrong user or password";
            Exec("DELETE FROM Tokens WHERE Username = @p0", account["user"]);
            return "SUCCESS";
        });

        app.MapPost("/api/system/NewNotification", async (HttpRequest request) =>
        {
            Exec("INSERT INTO Notifications (Message, Time) VALUES (@p0, @p1)", await Body(request), DateTime.UtcNow.ToString("o"));
            return new[] { Base64("SUCCESS") };
        });
        app.MapGet("/api/system/GetNotifications", (HttpContext c) =>
        {
            var fresh = Query("SELECT Id, Message || '|' || Time FROM Notifications WHERE Id NOT IN (SELECT NotificationId FROM Fetched WHERE Username = @p0) ORDER BY Id", User(c));
            foreach (var row in fresh) Exec("INSERT INTO Fetched VALUES (@p0, @p1)", User(c), row[0]);
            return fresh.Select(r => r[1]);
        });
        app.MapGet("/api/system/GetLastNotifications", () => Query("SELECT Message || '|' || Time FROM Notifications ORDER BY Id DESC LIMIT 10").Select(r => r[0]));

        app.MapGet("/api/system/InitiateTopUp", (HttpContext c) =>
        {
            Exec("INSERT INTO TopUps VALUES (@p0, @p1)", User(c), DateTime.UtcNow.ToString("o"));
            return new[] { "SUCCESS" };
        });
        app.MapGet("/api/system/TopUp", (HttpContext c, string amount, string activationCode, string payId) =>
        {
            if (Exec("UPDATE Payments SET Credited = 1 WHERE PayId = @p0 AND Paid = 1 AND Credited = 0", payId) == 0) return new[] { "ERROR: payment not completed" };
            Exec("UPDATE Users SET Balance = Balance + @p1 WHERE Username = @p0", User(c), decimal.Parse(amount, CultureInfo.InvariantCulture));
            return new[] { "SUCCESS" };
        });
    }

    // An account's fields, posted as a JSON object that the client sends as a JSON string.
    static async Task<Dictionary<string, string>> Account(HttpRequest request) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(await Body(request));
}
