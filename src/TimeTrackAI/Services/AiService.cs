/*
 * Sends a question, along with time-tracking context, to a configured AI service and returns the
 * reply text, or null with a reason left in LastError. AskAsync takes the API key from settings,
 * or else from a text file under local application data. It then either posts to a
 * chat-completions endpoint or takes the Gemini path. The Gemini path first lists models that
 * support generateContent and ranks them, then tries each one with up to three ways of passing the
 * key and a short backoff on 429 or 503. All requests share one static HttpClient, and every
 * failure overwrites the shared LastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TimeTrackAI.Models;

namespace TimeTrackAI.Services;

public static class AiService
{
    /// <summary>
    /// One client is reused for every request, so the 30-second timeout applies to each send. A
    /// timeout throws from SendAsync rather than setting LastError, except during model discovery,
    /// which catches it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Starts empty. Only a Gemini reply with text resets it to empty, and the chat-completions
    /// path writes it only on a non-success status, so an earlier message can still be here after a
    /// later success.
    /// </summary>
    public static string LastError { get; private set; } = "";

    /// <summary>
    /// Needs both a non-blank key (from settings or the key file) and a non-blank base URL. The key
    /// file is read again on every call.
    /// </summary>
    public static bool IsConfigured(AppSettings settings) =>
        !string.IsNullOrWhiteSpace(EffectiveKey(settings)) &&
        !string.IsNullOrWhiteSpace(settings.AiBaseUrl);


    /// <summary>
    /// Reports only whether the key file exists and holds non-whitespace text, whatever the
    /// settings contain. Any I/O error counts as no key.
    /// </summary>
    public static bool HasStoredUserKey
    {
        get
        {
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackAI", "user-gemini-key.txt");
                return File.Exists(path) && !string.IsNullOrWhiteSpace(File.ReadAllText(path));
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// A non-blank settings key wins over the file. A missing file or a read error yields an empty
    /// string, which makes IsConfigured false.
    /// </summary>
    private static string EffectiveKey(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.AiApiKey))
        {
            return settings.AiApiKey.Trim();
        }

        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeTrackAI", "user-gemini-key.txt");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns null without touching LastError when IsConfigured fails.
    /// </summary>
    public static async Task<string?> AskAsync(AppSettings settings, string context, string question)
    {
        if (!IsConfigured(settings))
        {
            return null;
        }

        string key = EffectiveKey(settings);
        string baseUrl = settings.AiBaseUrl.Trim().TrimEnd('/');
        // Gemini is chosen by a case-insensitive provider name (null counts as empty) or by the
        // base URL's host, so a Gemini URL is treated as Gemini under any provider name.
        bool isGemini = (settings.AiProvider ?? "").Trim().Equals("Gemini", StringComparison.OrdinalIgnoreCase) ||
                        baseUrl.Contains("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase);
        // The context is appended after a blank line. The chat path sends this text as a system
        // message, while the Gemini path prepends it to the user text.
        string system = "You are Tempo, a warm, concise assistant inside a private Windows time-tracking app. " +
                        "For questions about the user's time, focus, tasks or activity, use the real data below; " +
                        "never invent personal numbers. For general questions, answer helpfully and naturally. " +
                        "Keep answers under 160 words. If asked for a plan, give a short timed plan with concrete blocks. The data never leaves this PC unless the user configured this API.\n\n" + context;

        if (isGemini)
        {
            return await AskGeminiAsync(baseUrl, key, system, question).ConfigureAwait(false);
        }

        var endpoint = baseUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : baseUrl + "/chat/completions";

        // Anonymous-type property names are serialized as written, so max_tokens and temperature
        // appear on the wire exactly as named here.
        var payload = new
        {
            model = settings.AiModel.Trim(),
            messages = new object[]
            {
                new { role = "system", content = system },
                new { role = "user", content = question.Trim() }
            },
            temperature = 0.4,
            max_tokens = 500
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
        // The error body goes into LastError after Trim, which caps it at 500 characters.
        if (!response.IsSuccessStatusCode)
        {
            string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            LastError = $"AI HTTP {(int)response.StatusCode}: {Trim(error)}";
            return null;
        }

        await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
        // A missing or empty choices array gives null without setting LastError.
        if (!document.RootElement.TryGetProperty("choices", out JsonElement choices) || choices.GetArrayLength() == 0)
        {
            return null;
        }

        if (!choices[0].TryGetProperty("message", out JsonElement message) || !message.TryGetProperty("content", out JsonElement content))
        {
            return null;
        }

        // Only the first choice's message content is used.
        return content.GetString()?.Trim();
    }


    private static async Task<string?> AskGeminiAsync(string baseUrl, string key, string system, string question)
    {
        // A base URL that is not on the Gemini host is replaced by the public v1beta root. This
        // happens when the provider name alone selected Gemini.
        string geminiBase = baseUrl.Contains("generativelanguage.googleapis.com", StringComparison.OrdinalIgnoreCase)
            ? baseUrl.TrimEnd('/')
            : "https://generativelanguage.googleapis.com/v1beta";

        List<string> models = await DiscoverGeminiModelsAsync(geminiBase, key).ConfigureAwait(false);
        if (models.Count == 0)
        {
            // Keeps the more specific message that discovery may already have set.
            if (string.IsNullOrWhiteSpace(LastError))
            {
                LastError = "No Gemini model that supports generateContent is available for this key.";
            }
            return null;
        }

        var payload = new
        {
            contents = new object[]
            {
                new { parts = new object[] { new { text = system + "\n\nUser question: " + question.Trim() } } }
            },
            generationConfig = new { temperature = 0.4, maxOutputTokens = 500 }
        };

        string json = JsonSerializer.Serialize(payload);
        // Keys beginning "ya29." or "Bearer " are tried as bearer tokens first. Other keys are
        // tried in the query string first, then in the x-goog-api-key header.
        bool bearerFirst = key.StartsWith("ya29.", StringComparison.OrdinalIgnoreCase) ||
                           key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase);
        string[] modes = bearerFirst ? new[] { "Bearer", "Query", "Header" } : new[] { "Query", "Header", "Bearer" };
        foreach (string model in models)
        {
            string endpoint = geminiBase + "/models/" + Uri.EscapeDataString(model) + ":generateContent";

            // Each model gets at most two rounds over the auth modes. A 429 or 503 ends a round
            // and waits 650 ms after the first round and 1300 ms after the second, before moving
            // on to the next model.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool retryable = false;
                foreach (string mode in modes)
                {
                    using HttpResponseMessage response = await SendGeminiAsync(endpoint, key, mode, json).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
                        // A success status with no candidate text ends the whole call with null
                        // rather than trying another model.
                        if (document.RootElement.TryGetProperty("candidates", out JsonElement candidates) &&
                            candidates.GetArrayLength() > 0 &&
                            candidates[0].TryGetProperty("content", out JsonElement content) &&
                            content.TryGetProperty("parts", out JsonElement parts) &&
                            parts.GetArrayLength() > 0 &&
                            parts[0].TryGetProperty("text", out JsonElement text))
                        {
                            LastError = "";
                            return text.GetString()?.Trim();
                        }
                        LastError = "The AI returned no text content.";
                        return null;
                    }

                    string error = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    LastError = status switch
                    {
                        401 => "API key rejected (401). Create a fresh Gemini API key.",
                        403 => "API key does not have permission for this project (403).",
                        429 => "AI quota or rate limit reached (429). Try again shortly.",
                        503 => "The AI model is busy right now (503). Trying another model.",
                        404 => "No available model accepted the request.",
                        _ => $"AI request failed ({status})."
                    };
                    App.LogInfo($"Gemini model fallback: {model} {mode} -> {status}: {Trim(error)}");
                    // A 401 or 403 tries the next auth mode. If every mode fails this way,
                    // retryable stays false and the code moves to the next model.
                    if (status == 401 || status == 403)
                    {
                        continue;
                    }
                    if (status == 429 || status == 503)
                    {
                        retryable = true;
                        break;
                    }
                    // A 400 or 404 skips the remaining modes and any retry for this model. Any
                    // other failing status, such as 500, ends the whole call.
                    if (status == 400 || status == 404)
                    {
                        break;
                    }
                    return null;
                }
                if (!retryable)
                {
                    break;
                }
                await Task.Delay(650 * (attempt + 1)).ConfigureAwait(false);
            }
        }
        return null;
    }

    /// <summary>
    /// Tries each auth mode until one lists models. Returns an empty list when all modes fail,
    /// leaving the last failure message in LastError.
    /// </summary>
    private static async Task<List<string>> DiscoverGeminiModelsAsync(string geminiBase, string key)
    {
        string[] modes = key.StartsWith("ya29.", StringComparison.OrdinalIgnoreCase) ||
                         key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? new[] { "Bearer", "Query", "Header" }
            : new[] { "Query", "Header", "Bearer" };
        string endpoint = geminiBase + "/models";
        foreach (string mode in modes)
        {
            try
            {
                string url = endpoint;
                if (mode == "Query")
                {
                    url += (url.Contains('?') ? "&" : "?") + "key=" + Uri.EscapeDataString(key);
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                ApplyGeminiAuth(request, key, mode);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    int status = (int)response.StatusCode;
                    LastError = status switch
                    {
                        401 => "API key rejected (401). Create a fresh Gemini API key.",
                        403 => "API key does not have permission to list models (403).",
                        _ => $"Could not list Gemini models ({status})."
                    };
                    continue;
                }
                await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using JsonDocument document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
                // A successful reply without a models property returns an empty list at once,
                // without trying the other modes.
                if (!document.RootElement.TryGetProperty("models", out JsonElement models))
                {
                    return new List<string>();
                }
                var result = new List<string>();
                foreach (JsonElement item in models.EnumerateArray())
                {
                    if (!item.TryGetProperty("name", out JsonElement nameElement) ||
                        !item.TryGetProperty("supportedGenerationMethods", out JsonElement methods))
                    {
                        continue;
                    }
                    bool canGenerate = methods.EnumerateArray().Any(m => string.Equals(m.GetString(), "generateContent", StringComparison.OrdinalIgnoreCase));
                    if (!canGenerate)
                    {
                        continue;
                    }
                    string full = nameElement.GetString() ?? "";
                    // Strips the "models/" prefix, for example "models/gemini-x" becomes
                    // "gemini-x", because the generate endpoint adds "/models/" back.
                    string id = full.StartsWith("models/", StringComparison.OrdinalIgnoreCase) ? full["models/".Length..] : full;
                    // These are plain substring tests, so any id containing one of these fragments
                    // anywhere is dropped.
                    if (id.Contains("embedding", StringComparison.OrdinalIgnoreCase) ||
                        id.Contains("imagen", StringComparison.OrdinalIgnoreCase) ||
                        id.Contains("veo", StringComparison.OrdinalIgnoreCase) ||
                        id.Contains("tts", StringComparison.OrdinalIgnoreCase) ||
                        id.Contains("live", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    result.Add(id);
                }
                // Removes case-insensitive duplicates, puts ids containing "flash" first, then
                // sorts each group in descending string order, and keeps at most eight. This order
                // is the order AskGeminiAsync tries the models in.
                return result.Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(m => m.Contains("flash", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(m => m)
                    .Take(8)
                    .ToList();
            }
            catch (Exception error)
            {
                LastError = "Could not reach the AI service.";
                App.LogInfo("Gemini model discovery failed: " + error.Message);
            }
        }
        return new List<string>();
    }

    /// <summary>
    /// Query mode adds nothing here, because the key is already in the URL. Bearer mode drops a
    /// leading "Bearer " (seven characters) so the scheme is not doubled.
    /// </summary>
    private static void ApplyGeminiAuth(HttpRequestMessage request, string key, string mode)
    {
        if (mode == "Bearer")
        {
            string token = key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? key[7..].Trim() : key;
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
        else if (mode == "Header")
        {
            request.Headers.TryAddWithoutValidation("x-goog-api-key", key);
        }
    }

    /// <summary>
    /// Builds and sends one attempt for the given mode. The caller disposes the returned response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendGeminiAsync(string endpoint, string key, string mode, string json)
    {
        string url = endpoint;
        if (mode == "Query")
        {
            url += (url.Contains('?') ? "&" : "?") + "key=" + Uri.EscapeDataString(key);
        }
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        ApplyGeminiAuth(request, key, mode);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        return await Http.SendAsync(request).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces newlines with spaces and keeps carriage returns. An 800-character body becomes its
    /// first 500 characters, trimmed, followed by "…".
    /// </summary>
    private static string Trim(string value) => value.Length <= 500 ? value.Replace("\n", " ").Trim() : value[..500].Replace("\n", " ").Trim() + "…";
}
