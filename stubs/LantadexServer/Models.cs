// Stand-in for the Lantadex server, written for the PellaTia library: plain stand-ins for the language, speech and
// vision models that the real server hands its AI jobs to. Each computes its answer from its input; nothing here is
// a model.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LantadexServer;

public static partial class Server
{
    // Stand-in for the language model that writes a report's query: the first DataEntry object of the project whose
    // name the prompt holds; null when it names none.
    static string ReportQuery(string project, string prompt) => Query(
        "SELECT Name FROM Objects WHERE Project = @p0 AND Type = 'DataEntry' AND instr(lower(@p1), lower(Name)) > 0 ORDER BY rowid", project, prompt)
        .Select(r => $"SELECT * FROM \"{r[0]}\"").FirstOrDefault();

    // Stand-in for the assistant: a text made from the prompt.
    static string Answer(string prompt) =>
        $"Stand-in assistant, no model: your prompt has {prompt.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length} words: {prompt}";

    // Stand-in for the image model: an SVG showing the prompt, as a data URL.
    static string Picture(string prompt) => "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"512\" height=\"64\"><text x=\"10\" y=\"40\">{System.Net.WebUtility.HtmlEncode(prompt)}</text></svg>"));

    // Stand-in for speech recognition: a WAV's length, sample rate and channels.
    static string Transcribe(byte[] audio)
    {
        if (audio.Length < 12 || Encoding.ASCII.GetString(audio, 0, 4) != "RIFF" || Encoding.ASCII.GetString(audio, 8, 4) != "WAVE")
            return "ERROR: not a WAV file";
        int channels = 0, rate = 0, byteRate = 0, data = 0;
        for (var at = 12; at + 8 <= audio.Length; )
        {
            var chunk = Encoding.ASCII.GetString(audio, at, 4);
            var size = BitConverter.ToInt32(audio, at + 4);
            if (chunk == "fmt ") (channels, rate, byteRate) = (BitConverter.ToInt16(audio, at + 10), BitConverter.ToInt32(audio, at + 12), BitConverter.ToInt32(audio, at + 16));
            if (chunk == "data") data = size;
            at += 8 + size + size % 2;
        }
        if (byteRate == 0) return "ERROR: a WAV file without its format";
        return $"Stand-in transcription, no model: {(double)data / byteRate:0.##} seconds of audio at {rate} Hz, {channels} channel(s)";
    }

    // Stand-in for the scanning model: fills each top-level field of the template for which the file's text holds
    // "Field: value" (a PNG tEXt chunk's "Field\0value" and a PDF's "(Field: value)" count too).
    static string Scan(byte[] file, string template)
    {
        JsonObject fields;
        try
        {
            fields = JsonNode.Parse(template) as JsonObject;
        }
        catch (JsonException)
        {
            fields = null;
        }
        if (fields == null) return "ERROR: the template is not a JSON object";
        var text = Encoding.Latin1.GetString(file);
        for (var at = 8; text.StartsWith("\x89PNG") && at + 12 <= file.Length; at += 12 + PngChunkLength(file, at))
        {
            if (text.Substring(at + 4, 4) == "tEXt") text += "\n" + text.Substring(at + 8, PngChunkLength(file, at)).Replace('\0', ':') + "\n";
        }
        foreach (var name in fields.Select(f => f.Key).ToList())
        {
            var found = Regex.Match(text, Regex.Escape(name) + @":[ \t]*([^\r\n)]*)");
            if (found.Success) fields[name] = found.Groups[1].Value.Trim();
        }
        return fields.ToJsonString();
    }

    static int PngChunkLength(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
}
