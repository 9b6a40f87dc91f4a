using Example.Entities;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace Example.Controllers;

/// <summary>
/// Writes a row under each AutoTransaction filter: the row stays when the action returns and is
/// rolled back when the action throws after writing.
/// </summary>
[ApiController]
[Route("api/transaction")]
public class TransactionController(ISqlSugarClient db) : ControllerBase
{
    [HttpPost("belrano/{name}")]
    [TypeFilter(typeof(BelraNo.SqlSugarSupport.Attributes.AutoTransactionAttribute))]
    public Task<IActionResult> SaveUnderBelraNoFilter(string name, bool fail) => Save(name, fail);

    [HttpPost("sqlsugar/{name}")]
    [TypeFilter(typeof(SqlSugar.Attributes.AutoTransactionAttribute))]
    public Task<IActionResult> SaveUnderSqlSugarFilter(string name, bool fail) => Save(name, fail);

    private async Task<IActionResult> Save(string name, bool fail)
    {
        await db.Insertable(new TransactionRow { Name = name }).ExecuteCommandAsync();
        if (fail)
            throw new InvalidOperationException("The action failed after its write");
        return Ok();
    }
}
