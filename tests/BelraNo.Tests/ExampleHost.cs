using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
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

    /// <summary>A client as the app's container gives it, from a scope of its own.</summary>
    public ISqlSugarClient Db => Services.CreateScope().ServiceProvider.GetRequiredService<ISqlSugarClient>();
}

[CollectionDefinition(Name)]
public sealed class ExampleHostCollection : ICollectionFixture<ExampleHost>
{
    public const string Name = "example host";
}
