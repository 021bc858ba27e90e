namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Maintains a single conversational thread with Claude CLI, preserving prior history across
/// <see cref="SendMessageAsync"/> calls so the user doesn't have to re-type context. History clears
/// when the host calls <see cref="ResetConversation"/>.
/// </summary>
public interface IAIChatService
{
    /// <summary>True if the Claude CLI is installed and reachable on PATH. Useful for graceful startup flags.</summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a user message and streams back the AI's response. Each subsequent call carries prior
    /// turns as conversation context. Errors are surfaced as a final <see cref="ChatChunkType.Error"/>
    /// chunk rather than thrown, so the UI can render them inline.
    /// </summary>
    IAsyncEnumerable<ChatChunk> SendMessageAsync(string message, CancellationToken cancellationToken = default);

    /// <summary>Drops conversation history; the next message starts a fresh thread.</summary>
    void ResetConversation();
}
