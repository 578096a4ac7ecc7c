// Stand-in for the Lantadex server, written for the PellaTia library: reports, functions, custom buttons and AI
// prompt templates. The HTML, SVG and PDF writers stand in for the server's renderer: a plain table of the rows.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LantadexServer;

public static partial class Server
{
    static void MapReports(WebApplication app)
    {
        app.MapGet("/api/data/GetReport", (string project, string obj, string reportType, string parameters) =>
        {
            if (Scalar("SELECT Sql FROM Objects WHERE Project = @p0 AND Name = @p1 AND Type = 'Report'", project, obj) is not string sql)
                return Results.Text($"ERROR: unknown report {obj}");
            var rows = Rows(sql, Binds(parameters));
            var page = reportType switch { "Html" => Encoding.UTF8.GetBytes(Html(rows)), "Images" => Encoding.UTF8.GetBytes(Svg(rows)), _ => Pdf(rows) };
            return Results.Json(new[] { Convert.ToBase64String(page) });
        });

        app.MapGet("/api/action/GetFunctionParams", (string project, string obj) => ParamNames(FunctionSql(project, obj)?[0] ?? ""));

        app.MapPost("/api/action/ExecuteFunctionPost", async (HttpRequest request, string project, string obj) =>
        {
            var function = FunctionSql(project, obj);
            if (function == null) return Results.Json($"ERROR: unknown function {obj}");
            return Results.Json(Run(function[0], function[1], Binds(FromBase64(await Body(request)))));
        });

        app.MapGet("/api/action/GetCustomButtonParams", (string project, string obj, string customButton) =>
        {
            var columns = Columns(obj).Select(c => c.Name).ToList();
            return ParamNames(ButtonSql(project, obj, customButton)?[0] ?? "").Where(p => !columns.Contains(p));
        });

        app.MapGet("/api/action/ExecuteCustomButton", (string project, string obj, string ObjAsJson, string CustomButton, string ScriptParam) =>
        {
            var button = ButtonSql(project, obj, CustomButton);
            if (button == null) return Results.Json($"ERROR: unknown custom button {CustomButton}");
            var binds = Binds(ScriptParam);
            foreach (var property in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(FromBase64(ObjAsJson)))
                binds[property.Key] = (property.Value.ValueKind == JsonValueKind.Object ? property.Value.GetProperty("Value") : property.Value).ToString();
            return Results.Json(Run(button[0], button[1], binds));
        });

        app.MapGet("/api/project/ListAiPromptTemplates", (string project) =>
            Query("SELECT Description || '|' || Prompt || '|' || Image FROM PromptTemplates WHERE Project = @p0 ORDER BY rowid", project).Select(r => r[0]));
    }

    static string[] FunctionSql(string project, string obj) => Query(
        "SELECT Sql, Kind FROM Objects WHERE Project = @p0 AND Name = @p1 AND Type = 'Function'", project, obj).Select(r => new[] { (string)r[0], (string)r[1] }).FirstOrDefault();

    static string[] ButtonSql(string project, string obj, string caption) => Query(
        "SELECT Sql, Kind FROM Actions WHERE Project = @p0 AND Object = @p1 AND Caption = @p2 AND ForeignTable = 'CB'", project, obj, caption)
        .Select(r => new[] { (string)r[0], (string)r[1] }).FirstOrDefault();

    // The @names of a script, each once, in the client's naming (Name, Name_numeric, Name_A_B_C, ...).
    static IEnumerable<string> ParamNames(string sql) => Regex.Matches(sql, @"@(\w+)").Select(m => m.Groups[1].Value).Distinct();

    // "Name=Value,Name=Value" as binds by name.
    static Dictionary<string, object> Binds(string parameters) => (parameters ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => (object)(p.Length > 1 ? p[1] : ""));

    // Runs a function's or custom button's script and answers by its kind.
    static string Run(string sql, string kind, Dictionary<string, object> binds)
    {
        var rows = Rows(sql, binds);
        var first = rows.Count > 0 ? Text(rows[0].Values.First()) : "";
        return kind switch
        {
            "Map" => "MAP:" + first,
            "Browse" => "BROWSE:" + first,
            "Data" => "DATA:" + Base64(JsonSerializer.Serialize(rows)),
            "Html" => "HTML:" + Base64(Html(rows)),
            _ => first
        };
    }

    // A cell as text, a date without its "DT: " mark.
    static string Text(object value) => value is string s && s.StartsWith("DT: ") ? s[4..] : Convert.ToString(value, CultureInfo.InvariantCulture);

    static List<string> Lines(List<Dictionary<string, object>> rows) =>
        rows.Take(1).Select(r => string.Join(" | ", r.Keys)).Concat(rows.Select(r => string.Join(" | ", r.Values.Select(Text)))).ToList();

    // An HTML table of the rows; accent colours its header row, dark gives a dark page.
    static string Html(List<Dictionary<string, object>> rows, string accent = null, bool dark = false) =>
        (dark ? "<html><body style=\"background:#1e1e1e;color:#eeeeee\">" : "<html><body>") + "<table>"
        + string.Concat(rows.Take(1).Select(r => (string.IsNullOrEmpty(accent) ? "<tr>" : $"<tr style=\"background:{WebUtility.HtmlEncode(accent)}\">") + string.Concat(r.Keys.Select(k => $"<th>{WebUtility.HtmlEncode(k)}</th>")) + "</tr>"))
        + string.Concat(rows.Select(r => "<tr>" + string.Concat(r.Values.Select(v => $"<td>{WebUtility.HtmlEncode(Text(v))}</td>")) + "</tr>")) + "</table></body></html>";

    static string Svg(List<Dictionary<string, object>> rows)
    {
        var lines = Lines(rows);
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"{20 * lines.Count + 20}\">"
            + string.Concat(lines.Select((l, i) => $"<text x=\"10\" y=\"{20 * i + 20}\" font-family=\"monospace\">{WebUtility.HtmlEncode(l)}</text>")) + "</svg>";
    }

    // A one-page PDF holding the table's lines as text.
    static byte[] Pdf(List<Dictionary<string, object>> rows)
    {
        var text = "BT /F1 10 Tf 14 TL 40 810 Td" + string.Concat(Lines(rows).Select(l => $" ({l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")}) '")) + " ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text)} >>\nstream\n{text}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
