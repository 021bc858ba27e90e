// Stand-in for the OpenAI chat-completions API (POST /v1/chat/completions) and a static file server
// for the news feed and ads (any GET serves the file at that path under stubs/web). Every reply is
// computed from the request; the served data lives in files.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CALDEBEX.Stubs;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _webRoot;

    public string BaseUrl { get; }

    private StandInServer(int port, string webRoot)
    {
        _webRoot = Path.GetFullPath(webRoot);
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>Starts listening on 127.0.0.1; port 0 picks a free port, webRoot null finds stubs/web.</summary>
    public static StandInServer Start(int port = 0, string? webRoot = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new StandInServer(port, webRoot ?? FindWebRoot());
    }

    public void Dispose() => _listener.Close();

    private static string FindWebRoot()
    {
        // Walks up from the binary's folder to the repository that holds stubs/web.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "web");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return Path.Combine(AppContext.BaseDirectory, "web");
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Dispose closed the listener.
                return;
            }

            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
            if (request.HttpMethod == "POST" && path.TrimEnd('/').EndsWith("/v1/chat/completions", StringComparison.Ordinal))
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                // The Authorization header and "stream" are never read in this stub. Any key gets
                // a reply, and it is always one JSON body. The real API answers 401 without a
                // valid key and streams events when asked.
                var reply = ChatCompletion(JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject());
                await WriteAsync(response, 200, "application/json", Encoding.UTF8.GetBytes(reply.ToJsonString()));
            }
            else if (request.HttpMethod == "GET"
                     && Path.GetFullPath(Path.Combine(_webRoot, path.TrimStart('/'))) is var file
                     && file.StartsWith(_webRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                     && File.Exists(file))
            {
                await WriteAsync(response, 200, ContentType(file), await File.ReadAllBytesAsync(file));
            }
            else
            {
                await WriteAsync(response, 404, "text/plain", Encoding.UTF8.GetBytes($"{request.HttpMethod} {path}: not found"));
            }
        }
        catch (Exception ex)
        {
            // Errors go out as plain text here. The real API sends a JSON error object.
            await WriteAsync(response, 400, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        try
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
            response.Close();
        }
        catch (Exception)
        {
            // The client went away.
        }
    }

    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".json" => "application/json",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".html" => "text/html",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// After tool results: text built from them. When the last user message names one of the request's
    /// tools: a call to it with the message's key=value pairs as arguments. Otherwise text built from the
    /// message. Usage counts about one token per four characters. As the real API does, it refuses (400) a
    /// history where a tool message answers no preceding call or a tool call is left without its reply.
    /// </summary>
    private static JsonObject ChatCompletion(JsonObject body)
    {
        var messages = body["messages"]?.AsArray() ?? new JsonArray();
        var unanswered = new HashSet<string>();
        foreach (var m in messages)
        {
            if ((string?)m?["role"] == "tool")
            {
                if (!unanswered.Remove((string?)m!["tool_call_id"] ?? ""))
                {
                    throw new InvalidOperationException("A message with role 'tool' must answer a preceding message with 'tool_calls'.");
                }
            }
            else if (unanswered.Count > 0)
            {
                break;
            }
            else
            {
                unanswered.UnionWith(m?["tool_calls"]?.AsArray().Select(c => (string)c!["id"]!) ?? []);
            }
        }

        if (unanswered.Count > 0)
        {
            throw new InvalidOperationException($"These tool_call_ids have no reply: {string.Join(", ", unanswered)}.");
        }

        var tools = body["tools"]?.AsArray().Select(t => t!["function"]!).ToList() ?? new List<JsonNode>();
        var last = messages.LastOrDefault();
        var message = new JsonObject { ["role"] = "assistant", ["content"] = null, ["refusal"] = null };
        string finishReason = "stop", produced;

        if ((string?)last?["role"] == "tool")
        {
            // The trailing tool messages, each named by the assistant's call with the same id.
            var calls = messages.Where(m => m?["tool_calls"] is not null)
                .SelectMany(m => m!["tool_calls"]!.AsArray())
                .ToDictionary(c => (string)c!["id"]!, c => (string)c!["function"]!["name"]!);
            var results = messages.Reverse().TakeWhile(m => (string?)m?["role"] == "tool").Reverse()
                .Select(m => $"{calls.GetValueOrDefault((string?)m!["tool_call_id"] ?? "", "tool")}: {Text(m["content"])}");
            produced = string.Join("\n", results);
            message["content"] = produced;
        }
        else
        {
            var userText = Text(messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
            var named = tools
                .Select(t => (Tool: t, Match: Regex.Match(userText, $@"(?<![\w]){Regex.Escape((string)t["name"]!)}(?![\w])")))
                .Where(x => x.Match.Success)
                .OrderBy(x => x.Match.Index)
                .Select(x => x.Tool)
                .FirstOrDefault();

            if (named is not null)
            {
                var arguments = new JsonObject();
                foreach (Match pair in Regex.Matches(userText, @"(\w+)=(""[^""]*""|\S+)"))
                {
                    var value = pair.Groups[2].Value.Trim('"');
                    var type = (string?)named["parameters"]?["properties"]?[pair.Groups[1].Value]?["type"];
                    arguments[pair.Groups[1].Value] = type switch
                    {
                        "integer" when long.TryParse(value, out var l) => l,
                        "number" when double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
                        "boolean" when bool.TryParse(value, out var b) => b,
                        _ => value
                    };
                }

                produced = arguments.ToJsonString();
                finishReason = "tool_calls";
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "call_" + Guid.NewGuid().ToString("N")[..24],
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = (string)named["name"]!, ["arguments"] = produced }
                });
            }
            else
            {
                produced = $"Recibido ({userText.Length} caracteres): {userText}";
                message["content"] = produced;
            }
        }

        var promptTokens = messages.Sum(m => Text(m?["content"]).Length + 3) / 4 + 1;
        var completionTokens = produced.Length / 4 + 1;
        return new JsonObject
        {
            ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            ["object"] = "chat.completion",
            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["model"] = (string?)body["model"] ?? "stand-in",
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = message,
                ["logprobs"] = null,
                ["finish_reason"] = finishReason
            }),
            ["usage"] = new JsonObject
            {
                ["prompt_tokens"] = promptTokens,
                ["completion_tokens"] = completionTokens,
                ["total_tokens"] = promptTokens + completionTokens
            }
        };
    }

    // A message's content is either a string or a list of parts with text.
    private static string Text(JsonNode? content) => content switch
    {
        JsonValue value when value.GetValueKind() == JsonValueKind.String => (string)value!,
        JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
        _ => ""
    };
}
