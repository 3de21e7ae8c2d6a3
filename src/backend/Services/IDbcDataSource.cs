/*
 * Loads the DBC file at a path and returns a DbcDataSourceResult.
 */
using DbcEditor.Backend.Models;

namespace DbcEditor.Backend.Services;

public interface IDbcDataSource
{
    DbcDataSourceResult Load(string path);
}
