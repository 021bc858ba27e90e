/*
 * Immutable record naming a key path, value name and reason string.
 */
namespace CALDEBEX.Core.Contracts;

public record RegistryIssue(string KeyPath, string ValueName, string Reason);
