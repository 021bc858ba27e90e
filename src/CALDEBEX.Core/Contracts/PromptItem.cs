/*
 * Sealed immutable prompt entry; RequiresFolder and RequiresFile default to false when omitted by
 * callers.
 */
namespace CALDEBEX.Core.Contracts;

using System.Text.Json.Serialization;

public sealed record PromptItem(
    string Id,
    string Category,
    string Title,
    string PromptTemplate,
    string IconKey,
    bool RequiresFolder = false,
    bool RequiresFile = false);
