using BelraNo.SqlSugarSupport;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using SqlSugar;

namespace BelraNo.Tests;

/// <summary>
/// The example app started in-process once for the whole run (SysaLio is static, so there is one
/// app per process), on the MariaDB and moto_server that .ci/run starts.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    public static readonly string MySql = Environment.GetEnvironmentVariable("BELRANO_TEST_MYSQL")
        ?? "Server=127.0.0.1;Port=3306;Database=belrano_test;Uid=root;Pwd=belrano;";

    public static readonly string S3 = Environment.GetEnvironmentVariable("BELRANO_TEST_S3") ?? "http://127.0.0.1:5055";

    public ExampleHost()
    {
        Environment.SetEnvironmentVariable("ConnectionConfig__ConnectionString", MySql);
        Client = CreateClient();
    }

    public HttpClient Client { get; }

    /// <summary>The app's data filters, as an app registers them, record what they are handed.</summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureTestServices(services =>
    {
        services.AddSingleton<DataFilterRecorder>();
        services.AddSingleton<IDeleteFilter>(s => s.GetRequiredService<DataFilterRecorder>());
        services.AddSingleton<IQueryExecutedFilter>(s => s.GetRequiredService<DataFilterRecorder>());
        services.AddSingleton<IDataOperationFilter>(s => s.GetRequiredService<DataFilterRecorder>());
    });

    /// <summary>A client as the app's container gives it, from a scope of its own.</summary>
    public ISqlSugarClient Db => Services.CreateScope().ServiceProvider.GetRequiredService<ISqlSugarClient>();

    /// <summary>Runs SQL straight on the test database, past the app's client (tables a test makes, alters or
    /// drops; information_schema; stored bytes): the first column of the first row, if any.</summary>
    public static object Sql(string sql, params MySqlParameter[] parameters)
    {
        using var connection = new MySqlConnection(MySql);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddRange(parameters);
        return command.ExecuteScalar();
    }
}

[CollectionDefinition(Name)]
public sealed class ExampleHostCollection : ICollectionFixture<ExampleHost>
{
    public const string Name = "example host";
}
