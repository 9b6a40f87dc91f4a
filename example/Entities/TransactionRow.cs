using SqlSugar;

namespace Example.Entities;

/// <summary>A row written by TransactionController.</summary>
[SugarTable("example_transaction_rows")]
public class TransactionRow
{
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }

    [SugarColumn(ColumnName = "name", Length = 64)]
    public string Name { get; set; }
}
