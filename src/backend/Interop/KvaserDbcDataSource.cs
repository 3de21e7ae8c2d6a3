/*
 * Hands the path to KvaDbLibSdkReader.TryLoad; failure throws InvalidOperationException with a
 * user-facing message made from the reader's error, and success returns the database with its
 * parse warnings.
 */
using DbcEditor.Backend.Models;
using DbcEditor.Backend.Services;

namespace DbcEditor.Backend.Interop;

/// <summary>
/// Loads .dbc files through kvaDbLib for the gRPC service.
/// </summary>
public sealed class KvaserDbcDataSource : IDbcDataSource
{
    public DbcDataSourceResult Load(string path)
    {
        if (!KvaDbLibSdkReader.TryLoad(path, out var db, out var error, out var warnings))
        {
            throw new InvalidOperationException(UserFacingErrors.OpenFailedThroughKvaDbLib(error));
        }

        return new DbcDataSourceResult { Database = db, ParseWarnings = warnings };
    }
}
