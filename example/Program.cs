using BelraNo.App.Extensions;
using BelraNo.SqlSugarSupport;
using BelraNo.Supports;
using SqlSugar;

var builder = WebApplication.CreateBuilder(args);
builder.AddBelraNo();

builder.Services.AddSqlSugar();
builder.Services.AddStorageProvider();
builder.Services.AddBelraNoAuthentication();
builder.Services.AddBelraNoAuthorizationClient("Mobile");
builder.Services.AddBelraNoAuthorizationService();
builder.Services.AddControllers().AddDataviewApiControllers();

var app = builder.Build();

// Creates the tables of the library's system config, and those of the app's entities with the
// app's own client, so that they get its column names.
SqlSugarDatabaseMigrations.Migration(app.Configuration.GetSection("ConnectionConfig").Get<ConnectionConfig>(),
    m => m.CreateTablesByType(typeof(BelraNo.BasicMs.Data.Entitys.SystemConfigEntity)));
using (var scope = app.Services.CreateScope())
{
    new SqlSugarDatabaseMigrations(scope.ServiceProvider.GetRequiredService<ISqlSugarClient>())
        .CreateTablesByAssembly(typeof(Program).Assembly, ["Example.Entities"]);
}

app.UseStaticSubSite();
app.UseStorageProvider();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
