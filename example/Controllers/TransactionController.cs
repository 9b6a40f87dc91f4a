using Example.Entities;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;

namespace Example.Controllers
{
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
}

namespace Example.Entities
{
    /// <summary>A row written by TransactionController (its columns are named, so the migration and the app's client agree).</summary>
    [SugarTable("example_transaction_rows")]
    public class TransactionRow
    {
        [SugarColumn(ColumnName = "id", IsPrimaryKey = true, IsIdentity = true)]
        public long Id { get; set; }

        [SugarColumn(ColumnName = "name", Length = 64)]
        public string Name { get; set; }
    }
}
