/*
 * Keeps one API key in a JSON file under local app data, reports whether a key is stored without
 * revealing it, checks a key against the models endpoint, and uploads audio for transcription. Key
 * is read from disk again on every access, so Save and Clear affect the next Info or Transcribe
 * call without any cached state. Test takes its key as an argument, so a key can be checked before
 * it is saved. Failures come back as values, not exceptions: Test returns a status word, and
 * Transcribe returns a JsonObject whose "ok" flag says whether "error" or the transcript fields
 * are present.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CyreZo;

/// <summary>
/// Cloud transcription through Groq's OpenAI-compatible Whisper API.
///
/// The key lives in %LOCALAPPDATA%\KHBROS\CyreZo\cloud.json.
/// </summary>
internal static class Cloud
{
    /// <summary>
    /// Read on each use, so setting the variable redirects both endpoints; the value is used as a
    /// plain prefix.
    /// </summary>
    private static string Api => Environment.GetEnvironmentVariable("KT_CLOUD_API") ?? "https://api.groq.com/openai/v1";

    /// <summary>
    /// Shared by all calls; the 180-second limit is the only timeout on Transcribe, while Test adds
    /// its own shorter one.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };

    static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VALNOVIK", "CyreZo", "cloud.json");

    internal static string Key
    {
        get
        {
            try
            {
                // A missing or unreadable file, malformed JSON, or a "groq" value that is not a
                // string all give an empty string, which the rest of the class treats as no key.
                return File.Exists(KeyFile)
                    ? (JsonNode.Parse(File.ReadAllText(KeyFile))?["groq"]?.GetValue<string>() ?? "")
                    : "";
            }
            catch (Exception) { return ""; }
        }
    }

    internal static void Save(string k)
    {
        try
        {
            // The folder may not exist on first save. Any I/O error is swallowed, so a caller can
            // only see the outcome by reading Key again.
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            File.WriteAllText(KeyFile, new JsonObject { ["groq"] = k }.ToJsonString());
        }
        catch (Exception) { }
    }

    internal static void Clear()
    {
        try { File.Delete(KeyFile); } catch (Exception) { }
    }

    /// <summary>Status for the UI — the key itself is never sent back to the page.</summary>
    internal static JsonObject Info()
    {
        string k = Key;
        // Only keys longer than 10 characters show their ends: a 12-character "ABCDEFGHIJKL" gives
        // "ABCD…IJKL". Keys of 1 to 10 characters show just "…", so a short key never appears
        // whole.
        return new JsonObject
        {
            ["ok"] = true,
            ["has"] = k.Length > 0,
            ["masked"] = k.Length > 10 ? k[..4] + "…" + k[^4..] : (k.Length > 0 ? "…" : ""),
        };
    }

    /// <summary>"ok" (also when rate-limited — the key is fine) | "key" (refused — bad or revoked)
    /// | "denied" (the key can't reach this model) | "offline" | "server".</summary>
    internal static async Task<string> Test(string k)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api}/models");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", k);
            // Caps the check at 20 seconds; the resulting cancellation, like any network failure,
            // lands in the catch as "offline".
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await Http.SendAsync(req, cts.Token);
            if (resp.StatusCode == System.Net.HttpStatusCode.OK) return "ok";
            if ((int)resp.StatusCode == 429) return "ok";
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden) return "denied";
            // Any remaining 4xx code, such as 401, counts as a refused key.
            return (int)resp.StatusCode >= 500 ? "server" : "key";
        }
        catch (Exception) { return "offline"; }
    }

    /// <summary>
    /// POST an audio file (path + its MIME type) to Groq and normalise the
    /// verbose response into { text, segments[{start,end,text}], language, duration }.
    /// </summary>
    internal static async Task<JsonObject> Transcribe(string path, string name, string mime, string model, string language, string prompt)
    {
        string k = Key;
        if (k.Length == 0) return Err("nokey");
        // An empty file is rejected before anything is uploaded.
        if (!File.Exists(path) || new FileInfo(path).Length == 0) return Err("audio");

        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(model), "model");
            form.Add(new StringContent("verbose_json"), "response_format");
            form.Add(new StringContent("0"), "temperature");
            if (!string.IsNullOrEmpty(language)) form.Add(new StringContent(language), "language");
            if (!string.IsNullOrEmpty(prompt)) form.Add(new StringContent(prompt), "prompt");
            // The whole file is read into memory and sent as the "file" part under the given name,
            // labelled with the caller's MIME type.
            var bytes = new ByteArrayContent(await File.ReadAllBytesAsync(path));
            bytes.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(bytes, "file", name);

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{Api}/audio/transcriptions");
            req.Content = form;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", k);

            using var resp = await Http.SendAsync(req);
            int code = (int)resp.StatusCode;
            string body = await resp.Content.ReadAsStringAsync();

            // A 200 body that is not valid JSON throws and ends as "server"; a 200 whose JSON is
            // not an object falls through to the mapping below and ends as "bad".
            if (code == 200 && JsonNode.Parse(body) is JsonObject v)
            {
                var segs = new JsonArray();
                // Non-object entries are skipped; missing numbers become 0 through Num, and
                // missing text becomes empty.
                if (v["segments"] is JsonArray raw)
                    foreach (var n in raw)
                        if (n is JsonObject s)
                            segs.Add(new JsonObject
                            {
                                ["start"] = Num(s["start"]),
                                ["end"] = Num(s["end"]),
                                ["text"] = (string?)s["text"] ?? "",
                                ["no_speech_prob"] = Num(s["no_speech_prob"]),
                                ["avg_logprob"] = Num(s["avg_logprob"]),
                            });
                return new JsonObject
                {
                    ["ok"] = true,
                    ["language"] = (string?)v["language"] ?? "",
                    ["duration"] = Num(v["duration"]),
                    ["text"] = (string?)v["text"] ?? "",
                    ["segments"] = segs,
                };
            }

            double retryAfter = 0;
            // Each header value is parsed in turn, so the last one wins; an unparsable value
            // resets the result to 0, because TryParse writes 0 on failure.
            if (resp.Headers.TryGetValues("retry-after", out var ra))
                foreach (var x in ra) double.TryParse(x.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out retryAfter);
            // For example, 503 gives "server", 401 gives "key", 429 gives "limit", and an unlisted
            // 418 gives "bad".
            string why = code >= 500 ? "server"
                : code == 401 ? "key"
                : code == 403 ? "denied"
                : code == 429 ? "limit"
                : code == 413 ? "toolarge"
                : (code == 400 || code == 404 || code == 422) ? "bad"
                : "bad";
            var err = Err(why);
            err["status"] = code;
            err["retryAfter"] = retryAfter;
            return err;
        }
        catch (TaskCanceledException) { return Err("timeout"); }
        catch (HttpRequestException) { return Err("offline"); }
        catch (Exception) { return Err("server"); }
    }

    /// <summary>
    /// Missing, null or non-numeric nodes read as 0, so every normalised segment carries numbers.
    /// </summary>
    static double Num(JsonNode? n)
    {
        try { return n == null ? 0 : n.GetValue<double>(); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Shape shared by all failures; Transcribe adds "status" and "retryAfter" only when the server
    /// sent an error reply.
    /// </summary>
    static JsonObject Err(string why) => new() { ["ok"] = false, ["error"] = why };
}
