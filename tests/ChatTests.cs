using System.Net;
using System.Net.Sockets;
using System.Text;
using TimeTrackAI.Services;
using Xunit;

namespace TimeTrackAI.Tests;

public sealed class ChatTests : DataFolderTest
{
    private const string Question = "How do I plan tomorrow?";

    [Fact]
    public async Task WithoutAKeyTempoAnswersLocally()
    {
        var state = Start();
        await state.AskAiAsync(Question);

        Assert.Equal([false, true, false], state.AiMessages.Select(m => m.IsUser));
        Assert.Equal(Question, state.AiMessages[1].Text);
        Assert.Equal(AiCoach.Answer(Question, state.Snapshot), state.AiMessages[2].Text);
    }

    [Fact]
    public async Task OpenAiCompatibleEndpointAnswersWithTheDaysContext()
    {
        using var server = new LoopbackServer(_ => (200, """{"choices":[{"message":{"content":" Two deep blocks before noon. "}}]}"""));
        var state = Start();
        state.AddTask("Atlas API", "");
        Configure(state, "OpenAI", server.Url + "v1", "sk-test");

        await state.AskAiAsync(Question);

        Assert.Equal("Two deep blocks before noon.", state.AiMessages[^1].Text);
        var request = Assert.Single(server.Requests);
        Assert.StartsWith("POST /v1/chat/completions Bearer sk-test ", request);
        Assert.Contains("Open tasks: Atlas API", request);
    }

    [Fact]
    public async Task GeminiBaseUrlDiscoversAModelAndGeneratesContent()
    {
        using var server = new LoopbackServer(request => request.StartsWith("GET ")
            ? (200, """{"models":[{"name":"models/text-embedding-004","supportedGenerationMethods":["embedContent","generateContent"]},{"name":"models/gemini-pro","supportedGenerationMethods":["countTokens"]},{"name":"models/gemini-2.5-flash","supportedGenerationMethods":["generateContent"]}]}""")
            : (200, """{"candidates":[{"content":{"parts":[{"text":"Protect 9 to 11."}]}}]}"""));
        var state = Start();
        Configure(state, "Gemini", server.Url + "generativelanguage.googleapis.com/v1beta", "gm-key");

        await state.AskAiAsync(Question);

        Assert.Equal("Protect 9 to 11.", state.AiMessages[^1].Text);
        Assert.Equal(2, server.Requests.Count);
        Assert.StartsWith("GET /generativelanguage.googleapis.com/v1beta/models?key=gm-key ", server.Requests[0]);
        Assert.StartsWith("POST /generativelanguage.googleapis.com/v1beta/models/gemini-2.5-flash:generateContent?key=gm-key ", server.Requests[1]);
    }

    [Fact]
    public async Task AFailingEndpointFallsBackToTheLocalCoach()
    {
        using var server = new LoopbackServer(_ => (500, """{"error":"boom"}"""));
        var state = Start();
        Configure(state, "OpenAI", server.Url, "sk-test");

        await state.AskAiAsync(Question);

        var reply = state.AiMessages[^1].Text;
        Assert.StartsWith("The AI service failed (AI HTTP 500: {\"error\":\"boom\"})", reply);
        Assert.EndsWith(AiCoach.Answer(Question, state.Snapshot), reply);
    }

    private static void Configure(AppState state, string provider, string baseUrl, string key)
    {
        state.Settings.AiProvider = provider;
        state.Settings.AiBaseUrl = baseUrl;
        state.Settings.AiApiKey = key;
        state.Settings.AiModel = "test-model";
    }

    /// <summary>An HTTP endpoint on 127.0.0.1 that records "METHOD path auth body" and answers with the given status and JSON.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(Func<string, (int Status, string Json)> respond)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    var request = $"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.Headers["Authorization"]} {body}";
                    lock (Requests) Requests.Add(request);
                    var (status, json) = respond(request);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public List<string> Requests { get; } = [];

        public void Dispose() => _listener.Close();
    }
}
