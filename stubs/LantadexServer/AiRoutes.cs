// Stand-in for the Lantadex server, written for the PellaTia library: AI reports and saved reports, assistant,
// transcription, document scanning and Excel for AI. The models are the stand-ins in Models.cs; queries, logs, saved
// reports, rendering and Excel tables are done for real.
using System.Text;
using ClosedXML.Excel;

namespace LantadexServer;

public static partial class Server
{
    static void MapAi(WebApplication app)
    {
        app.MapGet("/api/ai/GetAiReport", (string project, string prompt) => AiReport(project, prompt, Pdf));
        app.MapGet("/api/ai/GetAiReportAsHtml", (string project, string prompt, string accentColor, string darkMode) =>
            AiReport(project, prompt, rows => Encoding.UTF8.GetBytes(Html(rows, accentColor, darkMode == "true"))));
        app.MapGet("/api/ai/GetAiReportAsXls", (string project, string prompt) => AiReport(project, prompt, Xlsx));
        app.MapGet("/api/ai/GetAiReportLogs", (string project) =>
            Query("SELECT Prompt || '|' || Query FROM AiLogs WHERE Project = @p0 ORDER BY rowid", project).Select(r => r[0]));

        app.MapPost("/api/ai/SaveAiReport", async (HttpRequest request, string project, string prompt, string category) =>
        {
            Exec("INSERT INTO SavedReports VALUES (@p0, @p1, @p2, @p3)", project, prompt, category, await Body(request));
            return new[] { "SUCCESS" };
        });
        app.MapGet("/api/ai/ListSavedAiReports", (string project) =>
            Query("SELECT Prompt FROM SavedReports WHERE Project = @p0 ORDER BY rowid", project).Select(r => r[0]));
        app.MapGet("/api/ai/GetSavedAiReport", (string project, string prompt) => SavedReport(project, prompt, Pdf));
        app.MapGet("/api/ai/GetSavedAiReportAsHtml", (string project, string prompt, string accentColor, string darkMode) =>
            SavedReport(project, prompt, rows => Encoding.UTF8.GetBytes(Html(rows, accentColor, darkMode == "true"))));
        app.MapGet("/api/ai/GetSavedAiReportAsXlx", (string project, string prompt) => SavedReport(project, prompt, Xlsx));
        app.MapGet("/api/ai/RenameAiReport", (string project, string prompt, string promptNew) =>
            Done(Exec("UPDATE SavedReports SET Prompt = @p2 WHERE Project = @p0 AND Prompt = @p1", project, prompt, promptNew), $"no saved report {prompt}"));
        app.MapGet("/api/ai/DeleteAiReport", (string project, string prompt) =>
            Done(Exec("DELETE FROM SavedReports WHERE Project = @p0 AND Prompt = @p1", project, prompt), $"no saved report {prompt}"));

        app.MapPost("/api/ai/CallOpenAiMulti", async (HttpRequest request) => new[] { Base64(Answer(await Body(request))) });
        app.MapGet("/api/ai/CallOpenAi", (string prompt, string paramteres) => new[] { Base64(paramteres == "dalle" ? Picture(prompt) : Answer(prompt)) });

        app.MapPost("/api/filemedia/TranscribeAudio", async (HttpRequest request) =>
            new[] { Base64(Transcribe(Convert.FromBase64String(await Body(request)))) });
        app.MapPost("/api/filemedia/GetImageAsJson", async (HttpRequest request, string jsonTemplate) =>
            new[] { Base64(Scan(Convert.FromBase64String(await Body(request)), FromBase64(jsonTemplate))) });
        app.MapPost("/api/filemedia/GetPdfAsJson", async (HttpRequest request, string jsonTemplate) =>
        {
            var file = Convert.FromBase64String(await Body(request));
            return new[] { Encoding.Latin1.GetString(file).StartsWith("%PDF-") ? Scanned(file, jsonTemplate) : "ERROR: not a PDF file" };
        });
        app.MapPost("/api/filemedia/GetDocumentAsJson", async (HttpRequest request, string jsonTemplate) =>
            new[] { Scanned(Convert.FromBase64String(await Body(request)), jsonTemplate) });

        app.MapPost("/api/filemedia/UploadExcelForAi", async (HttpRequest request, string tableName) =>
        {
            IXLWorksheet sheet;
            try
            {
                sheet = new XLWorkbook(new MemoryStream(Convert.FromBase64String(await Body(request)))).Worksheet(1);
            }
            catch (Exception)
            {
                return Results.Text("ERROR: not an xlsx file");
            }
            if (Scalar("SELECT 1 FROM sqlite_master WHERE lower(name) = lower(@p0)", tableName) != null) return Results.Text($"ERROR: the name {tableName} is taken");
            var width = sheet.LastColumnUsed().ColumnNumber();
            var columns = Enumerable.Range(1, width).Select(c => $"\"{sheet.Cell(1, c).GetString()}\" " + sheet.Cell(2, c).DataType switch
            {
                XLDataType.Number => "DECIMAL", XLDataType.DateTime => "DATE", XLDataType.Boolean => "BOOLEAN", _ => "TEXT"
            });
            Exec($"CREATE TABLE \"{tableName}\" ({string.Join(", ", columns)})");
            for (var r = 2; r <= sheet.LastRowUsed().RowNumber(); r++)
            {
                var values = Enumerable.Range(1, width).Select(c => sheet.Cell(r, c).Value).Select(v => v.IsNumber ? v.GetNumber()
                    : v.IsDateTime ? v.GetDateTime().ToString("yyyy-MM-dd") : v.IsBoolean ? (v.GetBoolean() ? 1 : 0) : v.IsBlank ? null : (object)v.ToString()).ToArray();
                Exec($"INSERT INTO \"{tableName}\" VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))})", values);
            }
            Exec("INSERT OR IGNORE INTO Projects VALUES ('Excel', 'excel.png')");
            Exec("INSERT INTO Objects VALUES ('Excel', @p0, 'DataEntry', 'Excel', 'excel.png', 'false', NULL, NULL)", tableName);
            return Results.Json(new[] { "SUCCESS" });
        });
        app.MapGet("/api/filemedia/DeleteExcelObject", (string tableName) =>
        {
            if (Exec("DELETE FROM Objects WHERE Project = 'Excel' AND Name = @p0", tableName) == 0) return Results.Text($"ERROR: no Excel table {tableName}");
            Exec($"DROP TABLE \"{tableName}\"");
            return Results.Json(new[] { "SUCCESS" });
        });
        app.MapGet("/api/filemedia/DeleteExcelProject", () =>
        {
            foreach (var table in Query("SELECT Name FROM Objects WHERE Project = 'Excel'")) Exec($"DROP TABLE \"{table[0]}\"");
            Exec("DELETE FROM Objects WHERE Project = 'Excel'");
            Exec("DELETE FROM Projects WHERE Name = 'Excel'");
            return new[] { "SUCCESS" };
        });
    }

    // Runs the query that the prompt asks for, logs both, and answers the rows rendered.
    static IResult AiReport(string project, string prompt, Func<List<Dictionary<string, object>>, byte[]> render)
    {
        var query = ReportQuery(project, prompt);
        if (query == null) return Results.Text($"ERROR: the prompt names no object of {project}");
        Exec("INSERT INTO AiLogs VALUES (@p0, @p1, @p2)", project, prompt, query);
        return Results.Json(new[] { Convert.ToBase64String(render(Rows(query, []))) });
    }

    static IResult SavedReport(string project, string prompt, Func<List<Dictionary<string, object>>, byte[]> render) =>
        Scalar("SELECT Query FROM SavedReports WHERE Project = @p0 AND Prompt = @p1", project, prompt) is string query
            ? Results.Json(new[] { Convert.ToBase64String(render(Rows(query, []))) }) : Results.Text($"ERROR: no saved report {prompt}");

    static IResult Done(int changed, string error) => changed > 0 ? Results.Json(new[] { "SUCCESS" }) : Results.Text("ERROR: " + error);

    // A scan's answer as GetPdfAsJson and GetDocumentAsJson read it: the filled JSON in base64, an error as it stands.
    static string Scanned(byte[] file, string jsonTemplate)
    {
        var json = Scan(file, FromBase64(jsonTemplate));
        return json.StartsWith("ERROR:") ? json : Base64(json);
    }

    static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    static byte[] Xlsx(List<Dictionary<string, object>> rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Report");
        var names = rows.FirstOrDefault()?.Keys.ToList() ?? [];
        for (var c = 0; c < names.Count; c++) sheet.Cell(1, c + 1).Value = names[c];
        for (var r = 0; r < rows.Count; r++)
        {
            var values = rows[r].Values.ToList();
            for (var c = 0; c < values.Count; c++)
                sheet.Cell(r + 2, c + 1).Value = values[c] is long or double ? Convert.ToDouble(values[c]) : values[c] is bool b ? b : Text(values[c]);
        }
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }
}
