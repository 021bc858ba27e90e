namespace CALDEBEX.Core.Contracts;

/// <summary>
/// A registered tool's name, human-readable description, and parameter schema — exactly what an
/// MCP-style allowedTools catalog needs.
/// </summary>
public sealed record ToolDescriptor(
    string Name,
    string Description,
    string ParametersJsonSchema);
