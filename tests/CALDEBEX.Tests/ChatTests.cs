using System.Security.Cryptography;
using CALDEBEX.AI;
using CALDEBEX.Core.Contracts;
using CALDEBEX.Security;
using CALDEBEX.Stubs;

namespace CALDEBEX.Tests;

/// <summary>
/// The chat job against the stand-in server. The only class that sets CALDEBEX_OPENAI_ENDPOINT (the service
/// reads it on each message); its tests run one after another.
/// </summary>
public sealed class ChatTests : IDisposable
{
    private const string EndpointVariable = "CALDEBEX_OPENAI_ENDPOINT";
    private readonly StandInServer _server = StandInServer.Start();
    private readonly string _folder = Scratch.NewFolder("chat");

    public ChatTests() => Environment.SetEnvironmentVariable(EndpointVariable, _server.BaseUrl + "v1");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(EndpointVariable, null);
        _server.Dispose();
    }

    [Fact]
    public async Task HashFileMessage_RunsTheToolAndLogsTheCompletedRequest()
    {
        var file = Path.Combine(_folder, "sample.txt");
        await File.WriteAllTextAsync(file, "CALDEBEX");
        var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file)));
        var (service, log) = CreateService("sk-test");

        var chunks = await CollectAsync(service.SendMessageAsync($"hash_file path={file}"));

        Assert.Equal([ChatChunkType.ToolCall, ChatChunkType.ToolResult, ChatChunkType.Text], chunks.Select(c => c.Type));
        Assert.Contains(hash, chunks[1].Content);
        Assert.Contains(hash, chunks[2].Content);
        var entry = Assert.Single(await log.GetEntriesAsync());
        Assert.Equal("Completada", entry.Status);
        var action = Assert.Single(entry.ExecutedActions);
        Assert.Equal("hash_file", action.Operation);
        Assert.True(action.Success);
        Assert.True(entry.InputTokens > 0 && entry.OutputTokens > 0);
        Assert.Equal(entry.InputTokens + entry.OutputTokens, entry.TotalTokens);
    }

    [Fact]
    public async Task HistoryStaysValid_WhenAToolRoundIsLeftOrTrimmedAway()
    {
        var file = Path.Combine(_folder, "round.txt");
        await File.WriteAllTextAsync(file, "CALDEBEX");

        // The reader stops after the tool-call chunk: the next message still gets its reply.
        var (left, _) = CreateService("sk-test");
        await foreach (var chunk in left.SendMessageAsync($"hash_file path={file}"))
        {
            break;
        }

        Assert.Equal(ChatChunkType.Text, Assert.Single(await CollectAsync(left.SendMessageAsync("hola"))).Type);

        // A finished tool round (4 messages), a cancelled request (1) and 18 plain rounds (36): the next message
        // trims the round's user and tool-call messages, and its tool reply must go with them.
        var (trimmed, _) = CreateService("sk-test");
        await CollectAsync(trimmed.SendMessageAsync($"hash_file path={file}"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => CollectAsync(trimmed.SendMessageAsync("hola", new CancellationToken(true))));
        for (var i = 0; i < 18; i++)
        {
            await CollectAsync(trimmed.SendMessageAsync("hola"));
        }

        Assert.Equal(ChatChunkType.Text, Assert.Single(await CollectAsync(trimmed.SendMessageAsync("hola"))).Type);
    }

    [Fact]
    public async Task MissingKeyOrUnreachableEndpoint_GiveAnErrorChunkAndAnErrorEntry()
    {
        var (noKey, noKeyLog) = CreateService(null);
        var chunk = Assert.Single(await CollectAsync(noKey.SendMessageAsync("hola")));
        Assert.Equal(ChatChunkType.Error, chunk.Type);
        Assert.Equal("Error", Assert.Single(await noKeyLog.GetEntriesAsync()).Status);

        // The endpoint keeps pointing at the stopped server's port, where nothing listens now.
        _server.Dispose();
        var (service, log) = CreateService("sk-test");
        chunk = Assert.Single(await CollectAsync(service.SendMessageAsync("hola")));
        Assert.Equal(ChatChunkType.Error, chunk.Type);
        Assert.Equal("Error", Assert.Single(await log.GetEntriesAsync()).Status);
    }

    // The service joined as App.xaml.cs joins it (the dispatcher chain as DispatcherTests builds it), with the key in a
    // test store and files under a scratch folder.
    private (OpenAIChatService Service, JsonAIUsageLogStore Log) CreateService(string? apiKey)
    {
        var folder = Scratch.NewFolder("chat-service");
        var dispatcher = DispatcherTests.Build().Dispatcher;
        var log = new JsonAIUsageLogStore(new JsonConfigRepository(folder));
        return (new OpenAIChatService(new TestSecretStore(apiKey), dispatcher, log), log);
    }

    private static async Task<List<ChatChunk>> CollectAsync(IAsyncEnumerable<ChatChunk> chunks)
    {
        var list = new List<ChatChunk>();
        await foreach (var chunk in chunks)
        {
            list.Add(chunk);
        }

        return list;
    }

    private sealed class TestSecretStore(string? apiKey) : ISecretStore
    {
        public Task SaveSecretAsync(string key, string value, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string?> GetSecretAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(apiKey);
        public Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(apiKey is not null);
    }
}
