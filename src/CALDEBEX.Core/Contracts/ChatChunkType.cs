/*
 * Tags each streamed chat chunk as text, tool call, tool result or error.
 */
namespace CALDEBEX.Core.Contracts;

public enum ChatChunkType
{
    Text,
    ToolCall,
    ToolResult,
    Error,
}
