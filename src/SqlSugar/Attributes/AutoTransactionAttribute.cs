/*
 * Runs an MVC action inside a database transaction through an async action filter: it begins a
 * transaction on the injected client, lets the rest of the pipeline run, then commits, or rolls
 * back if the action ended with an unhandled exception or any step threw.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using SqlSugar;
using System;
using System.Threading.Tasks;

namespace SqlSugar.Attributes
{
    /// <summary>
    ///删除数据时自动带事务，不推荐无站点模式使用，无站点模式建议在是service层写逻辑，在controller方法那加事务，否则导致三层架构多了controller层。
    /// 推荐，（报错了会自动回滚）
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class AutoTransactionAttribute : Attribute, IAsyncActionFilter
    {
        private ISqlSugarClient SqlClient;
        public AutoTransactionAttribute(ISqlSugarClient sqlClient)
        {
            this.SqlClient = sqlClient;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            try
            {
                // Started before next() so the action's database writes fall inside this
                // transaction.
                await this.SqlClient.Ado.BeginTranAsync();
                var executedContext = await next();//执行后续的操作，就是执行写的数据库 增删改 代码 
                // An exception already marked handled counts as success and is committed;
                // returning after the rollback skips the commit.
                if (executedContext.Exception != null && !executedContext.ExceptionHandled)
                {
                    await this.SqlClient.Ado.RollbackTranAsync();
                    return;
                }
                await this.SqlClient.Ado.CommitTranAsync();
            }
            catch
            {
                // Reached if begin, the action pipeline or commit throws; the exception is
                // rethrown after the rollback.
                await this.SqlClient.Ado.RollbackTranAsync();
                throw;
            }
        }
    }
}
