// Stand-in for the Lantadex server, written for the PellaTia library: object definitions, data, dashboards,
// parameters, actions and child data, and saving records, all computed from the current data.
using System.Text;
using System.Text.Json;

namespace LantadexServer;

public static partial class Server
{
    static void MapData(WebApplication app)
    {
        app.MapGet("/api/project/GetObjectDef", (string project, string obj) =>
        {
            if (DataEntry(project, obj) == null) return Results.Text($"ERROR: unknown object {obj}");
            var refs = Refs(obj);
            return Results.Json(Columns(obj).ToDictionary(c => c.Name, c => refs.TryGetValue(c.Name, out var reference) ? $"REF:{reference}:0"
                : c.Type.StartsWith("BOOL") ? "false" : c.Type.StartsWith("INT") ? "0" : c.Type.StartsWith("DEC") ? "0.00"
                : c.Type.StartsWith("DATE") ? "DT: " + DateTime.Today.ToString("yyyy-MM-dd") : c.Type == "BLOB" ? "BLOB: AA==" : "text"));
        });

        app.MapGet("/api/data/GetData", (string project, string obj, string parameters) =>
            DataEntry(project, obj) == null ? Results.Text($"ERROR: unknown object {obj}") : Select(obj, parameters));

        app.MapGet("/api/action/ExecuteAction", (string project, string action, string parameters) =>
            DataEntry(project, action) == null ? Results.Text($"ERROR: unknown object {action}") : Select(action, parameters));

        app.MapGet("/api/data/GetDashboardData", (string project, string obj) =>
            Scalar("SELECT Sql FROM Objects WHERE Project = @p0 AND Name = @p1 AND Type = 'Dashboard'", project, obj) is string sql
                ? Results.Json(Rows(sql, [])) : Results.Text($"ERROR: unknown dashboard {obj}"));

        app.MapGet("/api/data/GetParamWithData", (string project, string obj) => new[]
        {
            Query("SELECT Name, Choices FROM Params WHERE Project = @p0 AND Object = @p1 ORDER BY rowid", project, obj).ToDictionary(
                r => (string)r[0], r => r[1] is string sql ? string.Join(",", Query(sql).Select(c => $"{c[0]}|{c[1]}")) : "")
        });

        app.MapGet("/api/action/GetActions", (string project, string obj) => Query(
            "SELECT Caption, ForeignTable, ForeignColumns, LocalColumns, Image FROM Actions WHERE Project = @p0 AND Object = @p1 ORDER BY rowid",
            project, obj).Select(r => new { Caption = r[0], ForeignTable = r[1], ForeignColumns = r[2], LocalColumns = r[3], Image = "BLOB:" + r[4] }));

        app.MapPost("/api/action/UpdateObject", UpdateObject);
        app.MapPost("/api/action/UpdateObjectEx", UpdateObject);
    }

    // Inserts each record, or replaces the one with the same key (the table's first column).
    static async Task<IResult> UpdateObject(HttpRequest request, string project, string obj)
    {
        var flag = DataEntry(project, obj);
        if (flag == null) return Results.Json(new[] { $"ERROR: unknown object {obj}" });
        if (flag == "true") return Results.Json(new[] { $"ERROR: {obj} is read-only" });
        var columns = Columns(obj).ToDictionary(c => c.Name, c => c.Type);
        var records = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(FromBase64(await Body(request)));
        foreach (var record in records)
        {
            var unknown = record.Keys.FirstOrDefault(k => !columns.ContainsKey(k));
            if (unknown != null) return Results.Json(new[] { $"ERROR: unknown column {unknown}" });
            var values = record.Select(kv => kv.Value.StartsWith("BLOB:") ? Convert.FromBase64String(kv.Value[5..].Trim())
                : kv.Value.StartsWith("DT:") ? kv.Value[3..].Trim()
                : columns[kv.Key].StartsWith("BOOL") && bool.TryParse(kv.Value, out var b) ? (b ? 1 : 0) : (object)kv.Value).ToArray();
            var key = columns.Keys.First();
            if (record.TryGetValue(key, out var keyValue)) Exec($"DELETE FROM \"{obj}\" WHERE \"{key}\" = @p0", keyValue);
            Exec($"INSERT INTO \"{obj}\" ({string.Join(", ", record.Keys.Select(k => $"\"{k}\""))}) VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))})", values);
        }
        return Results.Json(new[] { "SUCCESS" });
    }

    // The read-only flag of a DataEntry object of the project, or null when it has none of that name.
    static string DataEntry(string project, string obj) =>
        (string)Scalar("SELECT Flag FROM Objects WHERE Project = @p0 AND Name = @p1 AND Type = 'DataEntry'", project, obj);

    static List<(string Name, string Type)> Columns(string table) =>
        Query("SELECT name, upper(type) FROM pragma_table_info(@p0) ORDER BY cid", table).Select(r => ((string)r[0], (string)r[1])).ToList();

    // Reference columns: column → "RefTable:RefId:RefDisplayField", the display field being the referenced table's Name.
    static Dictionary<string, string> Refs(string table) =>
        Query("SELECT \"from\", \"table\", \"to\" FROM pragma_foreign_key_list(@p0)", table).ToDictionary(r => (string)r[0], r => $"{r[1]}:{r[2]}:Name");

    // The table's rows where each column of "Col=val,Col2=val2" equals its value.
    static IResult Select(string table, string parameters)
    {
        var columns = Columns(table).Select(c => c.Name).ToList();
        var binds = new Dictionary<string, object>();
        var where = new List<string>();
        foreach (var pair in (parameters ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2)))
        {
            if (!columns.Contains(pair[0])) return Results.Text($"ERROR: unknown column {pair[0]}");
            where.Add($"\"{pair[0]}\" = @p{binds.Count}");
            binds["p" + binds.Count] = pair.Length > 1 ? pair[1] : "";
        }
        return Results.Json(Rows($"SELECT * FROM \"{table}\"" + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where)), binds, Refs(table)));
    }

    // Rows in the form the client reads: bools true/false, "DT: date", "BLOB: base64", "REF:RefTable:RefId:RefDisplayField:value".
    public static List<Dictionary<string, object>> Rows(string sql, Dictionary<string, object> binds, Dictionary<string, string> refs = null)
    {
        using var cmd = Cmd(sql, []);
        foreach (var bind in binds) cmd.Parameters.AddWithValue("@" + bind.Key, bind.Value ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var ret = new List<Dictionary<string, object>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i);
                var value = reader.GetValue(i);
                var type = reader.GetDataTypeName(i).ToUpper();
                row[name] = value is DBNull ? "" : value is byte[] bytes ? "BLOB: " + Convert.ToBase64String(bytes)
                    : refs != null && refs.TryGetValue(name, out var reference) ? $"REF:{reference}:{value}"
                    : type.StartsWith("BOOL") ? Convert.ToInt64(value) != 0 : type.StartsWith("DATE") ? "DT: " + value : value;
            }
            ret.Add(row);
        }
        return ret;
    }

    // A posted body as the client sends it: its text as a JSON string.
    static async Task<string> Body(HttpRequest request) => JsonSerializer.Deserialize<string>(await new StreamReader(request.Body).ReadToEndAsync());

    static string FromBase64(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));
}
