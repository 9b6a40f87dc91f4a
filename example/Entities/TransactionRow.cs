/*
 * Maps ex_transaction_row, the row TransactionController writes to show whether a transaction kept
 * or rolled back the insert.
 */
using SqlSugar;

namespace Example.Entities;

/// <summary>事务行：由 TransactionController 在事务过滤器下写入。</summary>
[SugarTable("ex_transaction_row")]
public class TransactionRow
{
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }

    [SugarColumn(Length = 64)]
    public string Name { get; set; }
}
