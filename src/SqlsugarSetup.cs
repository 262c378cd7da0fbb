/*
 * Builds one SqlSugar client with a connection for each given config id. Each connection takes its
 * connection string under that id and all share the top-level DbType setting.
 */
using SqlSugar;

namespace Zalvirio.Analysis.Web.Core;

/// <summary>
/// SqlSugar 数据库配置
/// </summary>
public static class SqlsugarSetup
{
    /// <summary>
    /// 按连接字符串名称创建多库客户端，数据库类型取自 DbType 配置
    /// </summary>
    public static SqlSugarClient AddSqlsugarSetup(IConfiguration configuration, string[] configIds)
    {
        // An id with no connection string gives a config whose ConnectionString is null, and an
        // empty array gives a client with no connections.
        return new SqlSugarClient(configIds.Select(id => new ConnectionConfig
        {
            ConfigId = id,
            DbType = configuration.GetValue<DbType>("DbType"),
            ConnectionString = configuration.GetConnectionString(id),
            IsAutoCloseConnection = true
        }).ToList());
    }
}
