namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Chunks arrive piece by piece, and the type tells the caller how to treat the content.
/// </summary>
public record ChatChunk(ChatChunkType Type, string Content);
