// Stand-in for the Lantadex server, written for the PellaTia library: its start, its state (one in-memory
// SQLite database built from seed.sql), sign-in, and the routes for users and projects.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;

namespace LantadexServer;

public static partial class Server
{
    public static SqliteConnection Db;
    static readonly SemaphoreSlim Gate = new(1);

    public static WebApplication Start(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = null;
            o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping; // the client strips quotes and reads base64 as it stands
        });
        var app = builder.Build();
        Db = new SqliteConnection("Data Source=:memory:");
        Db.Open();
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));

        // One request at a time on the one connection; every /api/ route but login needs a token it gave out.
        app.Use(async (c, next) =>
        {
            await Gate.WaitAsync();
            try
            {
                if (c.Request.Path.StartsWithSegments("/api") && !c.Request.Path.StartsWithSegments("/api/AAuth/login"))
                {
                    var user = Scalar("SELECT Username FROM Tokens WHERE Token = @p0", c.Request.Headers["X-API-KEY"].ToString());
                    if (user == null)
                    {
                        c.Response.StatusCode = 401;
                        return;
                    }
                    c.Items["user"] = user;
                }
                await next();
            }
            finally
            {
                Gate.Release();
            }
        });

        app.MapPost("/api/AAuth/login", (Login login) =>
        {
            if (Scalar("SELECT 1 FROM Users WHERE Username = @p0 AND Password = @p1 AND Active = 1", login.username, login.password) == null)
                return Results.Unauthorized();
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            Exec("INSERT INTO Tokens VALUES (@p0, @p1)", token, login.username);
            return Results.Text(token);
        });

        app.MapGet("/api/user/GetUserInfo", (HttpContext c) => Query(
            "SELECT Username, FirstName, LastName, Email, Phone, AiReports, AiTranscription, AiScanner, AiAssistant, AiImages FROM Users WHERE Username = @p0",
            User(c)).Select(r => new
            {
                Username = r[0], FirstName = r[1], LastName = r[2], Email = r[3], Phone = r[4],
                AiReports = Convert.ToBoolean(r[5]), AiTranscription = Convert.ToBoolean(r[6]), AiScanner = Convert.ToBoolean(r[7]),
                AiAssistant = Convert.ToBoolean(r[8]), AiImages = Convert.ToBoolean(r[9])
            }));

        app.MapGet("/api/project/ListProjects", () => Query("SELECT Name || '|' || Image FROM Projects ORDER BY rowid").Select(r => r[0]));

        app.MapGet("/api/project/ListObjects", (string proj) => new[]
        {
            Query("SELECT Name, Type || '|' || Category || '|' || Image || '|' || Flag FROM Objects WHERE Project = @p0 ORDER BY rowid", proj)
                .ToDictionary(r => (string)r[0], r => r[1])
        });

        MapData(app);
        MapReports(app);
        MapAi(app);
        MapAccounts(app);
        app.Start();
        return app;
    }

    public record Login(string username, string password);

    public static string User(HttpContext c) => (string)c.Items["user"];

    public static SqliteCommand Cmd(string sql, object[] args)
    {
        var cmd = Db.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    public static int Exec(string sql, params object[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteNonQuery();
    }

    public static object Scalar(string sql, params object[] args)
    {
        using var cmd = Cmd(sql, args);
        return cmd.ExecuteScalar();
    }

    public static List<object[]> Query(string sql, params object[] args)
    {
        using var cmd = Cmd(sql, args);
        using var reader = cmd.ExecuteReader();
        var ret = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            ret.Add(row);
        }
        return ret;
    }
}
