/*
 * Checks sign-in through the client: the demo user's info with every AI flag off and no password
 * returned, a wrong password failing as an HttpRequestException, a token the server has dropped
 * being replaced, and the listing of projects and objects. Tests use NetCore.token, the token the
 * client keeps, to delete it on the server side.
 */
using LantadexServer;
using PellaTia.Classes;
using Xunit;

namespace PellaTia.Tests;

[Collection("server")]
public class SignInTests(ServerFixture server)
{
    [Fact]
    public void SignInGivesTheUserInfoWithTheAiFlagsOff()
    {
        var info = server.Client().GetUserInfo();
        Assert.Equal(("demo", "Demo", "User", "demo@example.com"), (info.Username, info.FirstName, info.LastName, info.Email));
        Assert.False(info.AiReports || info.AiTranscription || info.AiScanner || info.AiAssistant || info.AiImages);
        Assert.Null(info.Password);
    }

    [Fact]
    public void AWrongPasswordThrows()
    {
        server.Client().ListProjects();
        // The first call signs demo in, and a client with a wrong password then fails at the HTTP
        // level.
        Assert.Throws<HttpRequestException>(() => new PellaTiaClient(server.Url, "demo", "wrong").ListProjects());
    }

    [Fact]
    public void ATokenTheServerForgotIsRenewed()
    {
        var client = server.Client();
        client.ListProjects();
        // After its current token is deleted from Tokens, the client still gets an answer listing
        // both projects.
        Server.Exec("DELETE FROM Tokens WHERE Token = @p0", NetCore.token);
        Assert.Equal(2, client.ListProjects().Count);
    }

    [Fact]
    public void ListProjectsGivesBothWithImages()
    {
        var projects = server.Client().ListProjects();
        Assert.Equal(["Sales|sales.png", "Inventory|inventory.png"], projects.Select(p => p.Name + "|" + p.Image));
    }

    [Fact]
    public void ListObjectsGivesTypeCategoryAndReadOnlyWithTheDashboard()
    {
        var objects = server.Client().ListObjects("Sales").ToDictionary(o => o.Name);
        // Countries is a read-only data entry in Setup; the report is read-only and the dashboard
        // is not.
        Assert.Equal((LantadexObjectType.DataEntry, "Setup", true), (objects["Countries"].ObjectType, objects["Countries"].Category, objects["Countries"].ReadOnly));
        Assert.Equal((LantadexObjectType.DataEntry, false), (objects["Customers"].ObjectType, objects["Customers"].ReadOnly));
        Assert.Equal((LantadexObjectType.Report, true), (objects["SalesReport"].ObjectType, objects["SalesReport"].ReadOnly));
        Assert.Equal((LantadexObjectType.Dashboard, false), (objects["SalesByCountry"].ObjectType, objects["SalesByCountry"].ReadOnly));
        Assert.Equal(LantadexObjectType.Function, objects["OrderTotal"].ObjectType);
    }
}
