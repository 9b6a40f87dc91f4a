/*
 * Tests the MkSqlFunc helpers inside SqlSugar expressions against qt_item, which the constructor
 * creates with CodeFirst. Seed inserts rows under a new GUID tag, and every query filters on that
 * tag so it sees only its own test's rows. MkLang is checked in Select and in Where, for language
 * 0, and for a database type that does not support it. AuthorizedUserDataExpr is checked with and
 * without a signed-in user, where the user comes from the host's IHttpContextAccessor.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using Xunit;

namespace BelraNo.Tests;

/// <summary>MkSqlFunc in query expressions.</summary>
[Collection(ExampleHostCollection.Name)]
public class QueryTests
{
    [SugarTable("qt_item")]
    public class QtItem
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }
        [SugarColumn(Length = 40)]
        public string Tag { get; set; }
        [SugarColumn(Length = 40)]
        public string Name { get; set; }
        /// <summary>
        /// MkLang(x.Name, 2) reads this name_2 column, which is why it is named explicitly.
        /// </summary>
        [SugarColumn(ColumnName = "name_2", Length = 40, IsNullable = true)]
        public string Name2 { get; set; }
        public int Age { get; set; }
        [SugarColumn(Length = 40, IsNullable = true)]
        public string Email { get; set; }
        [SugarColumn(IsNullable = true)]
        public long? Creator { get; set; }
    }

    private readonly ExampleHost host;

    public QueryTests(ExampleHost host)
    {
        this.host = host;
        // This runs before every test; InitTables is used here to create qt_item and keep it in
        // line with QtItem.
        host.Db.CodeFirst.InitTables(typeof(QtItem));
    }

    /// <summary>Rows (name, name_2, age, email, creator) under a tag of their own.</summary>
    private async Task<string> Seed(params (string Name, string Name2, int Age, string Email, long? Creator)[] rows)
    {
        // A full GUID tag per call, so rows from different tests and runs never mix.
        var tag = Guid.NewGuid().ToString("N");
        foreach (var row in rows)
        {
            await host.Db.Insertable(new QtItem { Tag = tag, Name = row.Name, Name2 = row.Name2, Age = row.Age, Email = row.Email, Creator = row.Creator }).ExecuteCommandAsync();
        }
        return tag;
    }

    [Fact]
    public async Task MkLang_reads_the_language_column_with_the_default_as_fallback()
    {
        // apple has name_2 set to Apfel; pear has no name_2, so MkLang falls back to its Name.
        var tag = await Seed(("apple", "Apfel", 1, null, null), ("pear", null, 2, null, null));

        var lang2 = await host.Db.Queryable<QtItem>().Where(x => x.Tag == tag).OrderBy(x => x.Age)
            .Select<QtItem>((System.Linq.Expressions.Expression<Func<QtItem, QtItem>>)(x => new QtItem { Name = MkSqlFunc.MkLang(x.Name, 2) }))
            .ToListAsync();
        // Ordered by Age: apple gives Apfel from name_2, and pear falls back to its own name.
        Assert.Equal(new[] { "Apfel", "pear" }, lang2.Select(x => x.Name));

        // MkLang also works in a Where, matching only the row whose name_2 is Apfel.
        var byLang = await host.Db.Queryable<QtItem>().Where(x => x.Tag == tag && MkSqlFunc.MkLang(x.Name, 2) == "Apfel").ToListAsync();
        Assert.Equal("apple", Assert.Single(byLang).Name);

        // Language 0 is the column itself.
        var lang0 = await host.Db.Queryable<QtItem>().Where(x => x.Tag == tag && MkSqlFunc.MkLang(x.Name, 0) == "Apfel").ToListAsync();
        // No row matches, because apple's Name column holds "apple", not Apfel.
        Assert.Empty(lang0);

        // Another database type has no such function.
        using var other = new SqlSugarClient(new ConnectionConfig
        {
            DbType = SqlSugar.DbType.SqlServer,
            ConnectionString = ExampleHost.MySql,
            ConfigureExternalServices = host.Db.CurrentConnectionConfig.ConfigureExternalServices,
        }, null);
        // The throw comes from the Where call itself, before any query runs, so the client's
        // SqlServer type is all that matters.
        var error = Assert.Throws<Exception>(() => other.Queryable<QtItem>().Where(x => MkSqlFunc.MkLang(x.Name, 2) == "Apfel"));
        Assert.Equal("未实现", error.Message);
    }

    [Fact]
    public async Task AuthorizedUserDataExpr_keeps_the_signed_in_users_rows()
    {
        // A random id in a wide range, so the Creator values do not match rows from other runs.
        var userId = Random.Shared.NextInt64(1_000_000, 9_000_000);
        // Three rows: one created by the user, one created by another id (userId + 1), and one
        // with no creator.
        var tag = await Seed(("mine", null, 1, null, userId), ("theirs", null, 2, null, userId + 1), ("nobody's", null, 3, null, null));
        // Signs in through the example app's endpoint and takes the token from the access-token
        // response header.
        var response = await host.Client.PostAsJsonAsync("/account/signin", new { id = userId, account = "q" + userId, roleNames = Array.Empty<string>(), clientType = "App" });
        var token = response.Headers.GetValues("access-token").Single();

        // No signed-in user: no row.
        Assert.Empty(await host.Db.Queryable<QtItem>().Where(x => x.Tag == tag && MkSqlFunc.AuthorizedUserDataExpr(x.Creator)).ToListAsync());

        // Setting HttpContext on the accessor with a bearer header makes the expression see this
        // user. The finally block clears it so later tests again see no signed-in user.
        var accessor = host.Services.GetRequiredService<IHttpContextAccessor>();
        var context = new DefaultHttpContext();
        context.Request.Headers.Authorization = "Bearer " + token;
        accessor.HttpContext = context;
        try
        {
            var rows = await host.Db.Queryable<QtItem>().Where(x => x.Tag == tag && MkSqlFunc.AuthorizedUserDataExpr(x.Creator)).ToListAsync();
            // Only the user's own row is kept; the other user's row and the row with no creator
            // are both left out.
            Assert.Equal("mine", Assert.Single(rows).Name);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }
}
