using CALDEBEX.Core.Contracts;

namespace CALDEBEX.App.Services;

/// <summary>
/// The prompts Strings.cs holds (prompt.&lt;id&gt;.title / .tpl), grouped under the prompt.cat.*
/// categories by their id prefix. Titles, templates and category names are read in the current
/// language on every call, so the gallery follows a language change.
/// </summary>
public sealed class PromptLibrary : IPromptLibrary
{
    // Category ids in display order, each with the prompt id prefix it groups.
    private static readonly (string Prefix, string Category)[] Categories =
    [
        ("perf_", "performance"),
        ("files_", "files"),
        ("sec_", "security"),
        ("net_", "network"),
        ("sys_", "system")
    ];

    private static readonly string[] PromptIds = Strings.BuildSpanish().Keys
        .Where(k => k.StartsWith("prompt.", StringComparison.Ordinal) && k.EndsWith(".tpl", StringComparison.Ordinal))
        .Select(k => k["prompt.".Length..^".tpl".Length])
        .ToArray();

    public IReadOnlyList<PromptItem> GetAll()
    {
        return Categories
            .SelectMany(c => PromptIds
                .Where(id => id.StartsWith(c.Prefix, StringComparison.Ordinal))
                .Select(id => Build(id, c.Category)))
            .ToList();
    }

    public IReadOnlyList<string> GetCategories()
    {
        return Categories.Select(c => LocalizationService.T($"prompt.cat.{c.Category}")).ToList();
    }

    public IReadOnlyList<PromptItem> GetByCategory(string category)
    {
        return GetAll().Where(p => p.Category == category).ToList();
    }

    private static PromptItem Build(string id, string category)
    {
        var template = LocalizationService.T($"prompt.{id}.tpl");

        // The Spanish templates write the tokens as {ruta} and {archivo}.
        return new PromptItem(
            id,
            LocalizationService.T($"prompt.cat.{category}"),
            LocalizationService.T($"prompt.{id}.title"),
            template,
            category,
            RequiresFolder: template.Contains("{path}") || template.Contains("{ruta}"),
            RequiresFile: template.Contains("{file}") || template.Contains("{archivo}"));
    }
}
