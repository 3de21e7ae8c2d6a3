/*
 * Holds one editing session's working database, an optional original copy, whether edited saving
 * is allowed, and why.
 */
using DbcEditor.Backend.Models;
using System.Collections.Concurrent;

namespace DbcEditor.Backend.Services;

internal sealed class DbcEditorSession
{
    public DbcDatabase Database { get; set; } = null!;
    public DbcDatabase? OriginalDatabase { get; set; }
    public bool CanSaveLosslessly { get; set; }
    public string SaveSafetyMessage { get; set; } = null!;
}
