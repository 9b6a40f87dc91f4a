/*
 * Declares one asynchronous migration step that runs against a given SqlSugar client.
 */
using SqlSugar;

namespace SqlSugar.Migration;

public interface IDatabaseMigrationService
{
    Task Handle(ISqlSugarClient db);
}
