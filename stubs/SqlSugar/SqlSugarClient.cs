// Stand-in for SqlSugarCore: a client of several connections and the table list of a SQLite connection.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace SqlSugar;

public enum DbType
{
    Sqlite
}

public class ConnectionConfig
{
    public object ConfigId { get; set; }

    public DbType DbType { get; set; }

    public string ConnectionString { get; set; }

    public bool IsAutoCloseConnection { get; set; }
}

public class DbTableInfo
{
    public string Name { get; set; }
}

public interface ISqlSugarClient
{
    ITenant AsTenant();
}

public interface ITenant
{
    SqlSugarProvider GetConnection(object configId);
}

public class SqlSugarClient(List<ConnectionConfig> configs) : ISqlSugarClient, ITenant
{
    public ITenant AsTenant() => this;

    public SqlSugarProvider GetConnection(object configId) =>
        configs.FirstOrDefault(c => Equals(c.ConfigId, configId)) is { } config ? new SqlSugarProvider(config) : null;
}

public class SqlSugarProvider(ConnectionConfig config)
{
    public DbMaintenance DbMaintenance => new(config);
}

public class DbMaintenance(ConnectionConfig config)
{
    private static readonly ConcurrentDictionary<string, List<DbTableInfo>> _tables = new();

    /// <summary>
    /// Every connection is read through SQLite here whatever its DbType, whereas SqlSugar reads the
    /// table list with the catalogue query of each database type.
    /// </summary>
    public List<DbTableInfo> GetTableInfoList(bool isCache = true) =>
        isCache ? _tables.GetOrAdd(config.ConnectionString, _ => ReadTables()) : ReadTables();

    private List<DbTableInfo> ReadTables()
    {
        using var connection = new SqliteConnection(config.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        using var reader = command.ExecuteReader();
        var tables = new List<DbTableInfo>();
        while (reader.Read())
        {
            tables.Add(new DbTableInfo { Name = reader.GetString(0) });
        }
        return tables;
    }
}
