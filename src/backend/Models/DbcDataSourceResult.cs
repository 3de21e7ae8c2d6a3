/*
 * Carries a parsed database together with the warnings raised while parsing it.
 */
namespace DbcEditor.Backend.Models;

public sealed class DbcDataSourceResult
{
    public DbcDatabase Database { get; init; } = new();
    public IReadOnlyList<string> ParseWarnings { get; init; } = Array.Empty<string>();
}
