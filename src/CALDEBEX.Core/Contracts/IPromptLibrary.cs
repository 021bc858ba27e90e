using CALDEBEX.Core.Models;

namespace CALDEBEX.Core.Contracts;

/// <summary>
/// Built-in library of reusable PC maintenance prompts (clean temp; check startup programs;
/// diagnose slow PC; defend against viruses) that any IA backend can consume verbatim — part of
/// this project's autonomy objective: a newcomer doesn't need to know what to ask. Unlike the
/// tools/skills/profiles libraries planned alongside it (~/.caldebex/), this one ships in the app's
/// own source rather than in the user's CALDEBEX home — it's curated upstream, not user-customized.
/// </summary>
public interface IPromptLibrary
{
    /// <summary>
    /// Entries are curated in source and read-only, so the same list comes back on every call.
    /// </summary>
    IReadOnlyList<PromptItem> GetAll();

    /// <summary>Every distinct <see cref="PromptItem.Category"/> present in the library, ordered.</summary>
    IReadOnlyList<string> GetCategories();

    /// <summary>
    /// Matches against the values returned by GetCategories; an unknown category should give an
    /// empty list.
    /// </summary>
    IReadOnlyList<PromptItem> GetByCategory(string category);
}
