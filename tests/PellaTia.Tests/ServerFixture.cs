using LantadexServer;
using Microsoft.AspNetCore.Builder;
using PellaTia;
using PellaTia.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaTia.Tests;

// Starts the stand-in server in-process from its seed on a free loopback port, once for all tests.
public class ServerFixture : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; App.Urls then gives the address actually bound.
    /// </summary>
    public readonly WebApplication App = Server.Start(["--urls", "http://127.0.0.1:0"]);
    public string Url => App.Urls.First();

    public PellaTiaClient Client(string user = "demo", string password = "demo123")
    {
        // The token is static and shared by every client, so it is cleared to make each client
        // sign in as its own user.
        NetCore.token = null; // as in a new process
        return new PellaTiaClient(Url, user, password);
    }

    public void Dispose() => App.StopAsync().Wait();
}

/// <summary>
/// Every test class in this collection shares one server instance.
/// </summary>
[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
