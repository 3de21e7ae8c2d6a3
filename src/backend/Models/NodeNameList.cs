/*
 * Converts between text lists of node names and lists of names. It splits on commas or semicolons,
 * trims, drops blanks, and removes case-insensitive duplicates while keeping the first spelling,
 * so " A; b,,a " becomes ["A","b"] and formats as "A, b".
 */
namespace DbcEditor.Backend.Models;

internal static class NodeNameList
{
    public static List<string> Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<string>();
        }

        return raw
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(name => (name ?? string.Empty).Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string Format(IEnumerable<string>? names)
    {
        return names == null
            ? string.Empty
            : string.Join(", ", names
                .Select(name => (name ?? string.Empty).Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Renames every case-insensitive match, and Format then removes duplicates again, so renaming
    /// "b" to "A" in "A; b" gives "A".
    /// </summary>
    public static string Replace(string? raw, string oldName, string newName)
    {
        var names = Parse(raw);
        for (var i = 0; i < names.Count; i++)
        {
            if (string.Equals(names[i], oldName, StringComparison.OrdinalIgnoreCase))
            {
                names[i] = newName;
            }
        }

        return Format(names);
    }
}
