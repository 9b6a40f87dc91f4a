using BelraNo.App.Extensions;
using BelraNo.SqlSugarSupport;
using BelraNo.Supports;
using SqlSugar;

var builder = WebApplication.CreateBuilder(args);
builder.AddBelraNo();

builder.Services.AddSqlSugar();
builder.Services.AddStorageProvider();
builder.Services.AddBelraNoAuthentication();
builder.Services.AddBelraNoAuthorizationService();
builder.Services.AddControllers().AddDataviewApiControllers();

var app = builder.Build();

// Creates the tables of the app's entities and of the library's system config.
SqlSugarDatabaseMigrations.Migration(app.Configuration.GetSection("ConnectionConfig").Get<ConnectionConfig>(), m =>
{
    m.CreateTablesByAssembly(typeof(Program).Assembly, ["Example.Entities"]);
    m.CreateTablesByType(typeof(BelraNo.BasicMs.Data.Entitys.SystemConfigEntity));
});

app.UseStaticSubSite();
app.UseStorageProvider();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
