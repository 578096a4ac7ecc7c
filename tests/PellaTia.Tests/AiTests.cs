/*
 * Exercises the AI-backed client calls against the shared server: reports as PDF, HTML and
 * spreadsheet, saved reports, the assistant and image engines, audio transcription, document
 * scanning into a JSON template, and spreadsheet uploads. Each paid feature is off for demo, so a
 * test switches on the Users flags it needs through Run. Run's finally block clears all five flags
 * again, even when an assertion inside fails. Outputs are checked by content: PDF bytes are read
 * as Latin-1 text, HTML as a string and spreadsheet cells through ClosedXML.
 */
using System.Data;
using System.Text;
using ClosedXML.Excel;
using LantadexServer;
using Xunit;

namespace PellaTia.Tests;

[Collection("server")]
public class AiTests(ServerFixture server)
{
    // The paid services are off for demo; a test turns one on through the stand-in's state, and off again.
    static void Run(string flags, Action job)
    {
        // flags is a space-separated list of Users column names, so "AiAssistant AiImages" becomes
        // SET AiAssistant = 1, AiImages = 1; the names go into the SQL text as they are, so they
        // must be exact column names.
        Server.Exec($"UPDATE Users SET {string.Join(", ", flags.Split(' ').Select(f => f + " = 1"))} WHERE Username = 'demo'");
        try
        {
            job();
        }
        finally
        {
            // Clearing every flag, not just those set, lets later tests start with all flags off,
            // which the sign-in test and the permission check below expect.
            Server.Exec("UPDATE Users SET AiReports = 0, AiTranscription = 0, AiScanner = 0, AiAssistant = 0, AiImages = 0 WHERE Username = 'demo'");
        }
    }

    /// <summary>
    /// Opens the workbook from the stream and reads one cell of its first worksheet as text; row
    /// and column are 1-based, as ClosedXML counts them.
    /// </summary>
    static string Xlsx(Stream stream, int row, int column) => new XLWorkbook(stream).Worksheet(1).Cell(row, column).GetString();

    [Fact]
    public void AiReportsGiveTheRowsThePromptNamesAndAreLogged()
    {
        var client = server.Client();
        // With the flag off, the refusal carries this exact message, without the ERROR: prefix.
        Assert.Equal("No permission to use AiReport services", Assert.Throws<Exception>(() => client.GetAiReportAsHtml("Sales", "all orders", "", "")).Message);
        Run("AiReports", () =>
        {
            var pdf = new StreamReader(client.GetAiReport("Sales", "Show all orders", "", ""), Encoding.Latin1).ReadToEnd();
            Assert.StartsWith("%PDF-", pdf);
            // The PDF text holds each row as a bracketed string of pipe-separated values, so the
            // raw bytes can be searched for one row.
            Assert.Contains("(2 | 1 | 2024-02-05 | 250.5) '", pdf);
            var html = client.GetAiReportAsHtml("Sales", "Orders by amount", "orange", "true");
            Assert.Contains("<td>250.5</td>", html);
            Assert.Contains("<tr style=\"background:orange\"><th>Id</th>", html);
            Assert.Contains("background:#1e1e1e", html);
            var xlsx = client.GetAiReportAsXls("Sales", "the orders & totals as a sheet");
            Assert.Equal(("Amount", "250.5"), (Xlsx(xlsx, 1, 4), Xlsx(xlsx, 3, 4)));
            // Each prompt above mentions orders, and a prompt that mentions neither table throws
            // instead of giving a report.
            Assert.Throws<Exception>(() => client.GetAiReportAsHtml("Sales", "the weather", "", ""));
        });
        // The logs are read after Run has cleared the flag, so reading them needs no permission.
        // The last entry is the spreadsheet request, with its prompt and the SQL that ran.
        var log = client.GetAiReportLogs("Sales").Last();
        Assert.Equal(("the orders & totals as a sheet", "SELECT * FROM \"Orders\""), (log.Prompt, log.Query));
    }

    [Fact]
    public void SavedReportsAreRunAgainRenamedAndDeleted()
    {
        var client = server.Client();
        Run("AiReports", () => client.GetAiReportAsHtml("Sales", "Customers in a list", "", ""));
        // The report is saved from its log entry into the Lists group, and is then listed under
        // its prompt text as its name.
        client.SaveAiReport("Sales", "Lists", client.GetAiReportLogs("Sales").Last());
        Assert.Contains("Customers in a list", client.ListSavedAiReports("Sales"));
        // A saved report comes back as a stream in the requested format, so PDF bytes are decoded
        // as Latin-1 and HTML bytes as UTF-8.
        Assert.Contains("(1 | Nikos Papadopoulos", Encoding.Latin1.GetString(client.GetSavedAiReport("Sales", "Customers in a list", "", "", LantadexAiReportType.Pdf).ToArray()));
        Assert.Contains("<td>Giulia Rossi</td>", Encoding.UTF8.GetString(client.GetSavedAiReport("Sales", "Customers in a list", "", "", LantadexAiReportType.Html).ToArray()));
        Assert.Equal("Carlos Garcia", Xlsx(client.GetSavedAiReport("Sales", "Customers in a list", "", "", LantadexAiReportType.Xlsx), 4, 2));

        client.RenameAiReport("Sales", "Customers in a list", "all customers");
        // The exact one-element list also shows that Sales holds no other saved reports at this
        // point.
        Assert.Equal(["all customers"], client.ListSavedAiReports("Sales"));
        client.DeleteAiReport("Sales", "all customers", "");
        Assert.Empty(client.ListSavedAiReports("Sales"));
        // Deleting a name that no longer exists throws.
        Assert.Throws<Exception>(() => client.DeleteAiReport("Sales", "all customers", ""));
    }

    [Fact]
    public void AssistantAnswersBehindItsFlags()
    {
        var client = server.Client();
        Run("AiAssistant", () =>
        {
            Assert.Contains("4 words: What sells best?", client.CallOpenAi("What sells best? (GPT)", LantadexOpenAiEngine.GPT));
            Assert.Contains("stand-in", client.CallOpenAi("Hello there", LantadexOpenAiEngine.Davinci), StringComparison.OrdinalIgnoreCase);
            // The DALLE engine needs AiImages as well as AiAssistant, so with only the assistant
            // flag on it is refused with the image-service message.
            Assert.Equal("No permission to use AiImage services", Assert.Throws<Exception>(() => client.CallOpenAi("a cat", LantadexOpenAiEngine.DALLE)).Message);
        });
        Run("AiAssistant AiImages", () =>
        {
            // The image comes back as an SVG data URI; the part after the comma is base64, and it
            // decodes to SVG whose text element holds the prompt.
            var image = client.CallOpenAi("a red cat", LantadexOpenAiEngine.DALLE);
            Assert.StartsWith("data:image/svg+xml;base64,", image);
            Assert.Contains(">a red cat</text>", Encoding.UTF8.GetString(Convert.FromBase64String(image.Split(',')[1])));
        });
    }

    [Fact]
    public void TranscriptionReadsAWav()
    {
        var client = server.Client();
        using var wav = new MemoryStream();
        using var writer = new BinaryWriter(wav);
        // Builds a minimal PCM WAV: a RIFF header, a 16-byte fmt chunk (format 1, 2 channels, 8000
        // Hz, 16 bits), then a data chunk of zero samples.
        writer.Write("RIFF"u8);
        writer.Write(36 + 32000);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(8000);
        writer.Write(32000);
        // Block align 4 = 2 channels × 2 bytes, and byte rate 32000 = 8000 samples × 4 bytes.
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        // 16000 data bytes at 32000 bytes per second give the 0.5 seconds the transcript reports.
        writer.Write(16000);
        writer.Write(new byte[16000]);
        Run("AiTranscription", () =>
        {
            Assert.Contains("0.5 seconds of audio at 8000 Hz, 2 channel(s)", client.GetAudioScript(Convert.ToBase64String(wav.ToArray())));
            // Base64 input that is not a WAV is refused with an ERROR: message.
            Assert.StartsWith("ERROR:", Assert.Throws<Exception>(() => client.GetAudioScript("bm90IGF1ZGlv")).Message);
        });
    }

    [Fact]
    public void ScanningFillsTheTemplateFromTheFile()
    {
        var client = server.Client();
        var template = "{\"Invoice\": \"\", \"Total\": \"\"}";
        var text = "Invoice\0INV-7"u8.ToArray();
        // The PNG is the eight-byte signature, then one tEXt chunk with its length, its type and a
        // body of keyword, NUL, value, followed by four bytes in the CRC position, then an empty
        // IEND chunk. Only Invoice is found, so Total stays empty.
        byte[] png = [0x89, .."PNG\r\n\u001a\n"u8, 0, 0, 0, (byte)text.Length, .."tEXt"u8, .. text, 1, 2, 3, 4, 0, 0, 0, 0, .."IEND"u8, 5, 6, 7, 8];
        // A PDF whose content stream draws two Key: value strings with Tj, so both template keys
        // are filled.
        var pdf = Encoding.Latin1.GetBytes("%PDF-1.4\n1 0 obj << >> stream\nBT (Invoice: INV-8) Tj (Total: 12.50) Tj ET\nendstream\n%%EOF\n");
        Run("AiScanner", () =>
        {
            Assert.Equal("{\"Invoice\":\"INV-7\",\"Total\":\"\"}", client.GetImageAsJson(Convert.ToBase64String(png), "Sales", template));
            Assert.Equal("{\"Invoice\":\"INV-8\",\"Total\":\"12.50\"}", client.GetPdfAsJson(Convert.ToBase64String(pdf), "Sales", template));
            Assert.Equal("{\"Invoice\":\"INV-9\",\"Total\":\"\"}", client.GetDocumentAsJson("Invoice: INV-9\n".ToBase64String(), "Sales", "Orders", template));
            // The PDF call checks the file type, so plain text that the document call accepts is
            // refused here.
            Assert.Equal("ERROR: not a PDF file", Assert.Throws<Exception>(() => client.GetPdfAsJson("Invoice: INV-9".ToBase64String(), "Sales", template)).Message);
            // The template must be a JSON object, so an array is rejected.
            Assert.Equal("ERROR: the template is not a JSON object", Assert.Throws<Exception>(() => client.GetImageAsJson(Convert.ToBase64String(png), "Sales", "[1]")).Message);
        });
    }

    [Fact]
    public void ExcelUploadsBecomeTablesForDataAndAiReports()
    {
        var client = server.Client();
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Prices");
        sheet.Cell(1, 1).Value = "Code";
        sheet.Cell(1, 2).Value = "Price";
        sheet.Cell(1, 3).Value = "Added";
        sheet.Cell(2, 1).Value = "A1";
        sheet.Cell(2, 2).Value = 2.5;
        sheet.Cell(2, 3).Value = new DateTime(2024, 1, 2);
        sheet.Cell(3, 1).Value = "B2";
        sheet.Cell(3, 2).Value = 4;
        sheet.Cell(3, 3).Value = new DateTime(2024, 2, 3);
        using var xlsx = new MemoryStream();
        book.SaveAs(xlsx);
        var file = Convert.ToBase64String(xlsx.ToArray());

        client.UploadExcelForAi(file, "PriceList");
        client.UploadExcelForAi(file, "OldPrices");
        // Uploading creates an Excel project, and each upload becomes an object named by its
        // second argument, listed in upload order.
        Assert.Contains("Excel", client.ListProjects().Select(p => p.Name));
        Assert.Equal(["PriceList", "OldPrices"], client.ListObjects("Excel").Select(o => o.Name));
        var rows = client.GetData("Excel", "PriceList", "").Rows;
        // Rows[1] is the second data row: text and numbers come back as strings and the date cell
        // as a DateTime.
        Assert.Equal(["B2", "4", new DateTime(2024, 2, 3)], rows[1].ItemArray);
        Run("AiReports", () => Assert.Contains("<td>B2</td><td>4</td><td>2024-02-03</td>", client.GetAiReportAsHtml("Excel", "the pricelist", "", "")));
        Assert.StartsWith("ERROR:", Assert.Throws<Exception>(() => client.UploadExcelForAi("bm90IGEgZmlsZQ==", "Broken")).Message);

        // Deleting one object leaves the other; deleting the project then removes it, and its data
        // can no longer be read.
        client.DeleteExcelObject("OldPrices");
        Assert.Equal(["PriceList"], client.ListObjects("Excel").Select(o => o.Name));
        client.DeleteExcelProject();
        Assert.DoesNotContain("Excel", client.ListProjects().Select(p => p.Name));
        Assert.Throws<Exception>(() => client.GetData("Excel", "PriceList", ""));
    }
}
