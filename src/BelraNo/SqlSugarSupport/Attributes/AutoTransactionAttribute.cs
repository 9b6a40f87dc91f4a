using Microsoft.AspNetCore.Mvc.Filters;
using SqlSugar;

namespace BelraNo.SqlSugarSupport.Attributes;

[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public class AutoTransactionAttribute(ISqlSugarClient sqlClient) : Attribute, IAsyncActionFilter
{
    private readonly ISqlSugarClient SqlClient = sqlClient;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        try
        {
            // Begins before the action runs so every query it issues joins this transaction.
            await SqlClient.Ado.BeginTranAsync();
            // An exception of the action comes back in the executed context, not thrown.
            var executedContext = await next();
            if (executedContext.Exception != null && !executedContext.ExceptionHandled)
            {
                await SqlClient.Ado.RollbackTranAsync();
                return;
            }
            await SqlClient.Ado.CommitTranAsync();
        }
        catch
        {
            // An exception from begin or commit undoes the action's writes and is passed on.
            await SqlClient.Ado.RollbackTranAsync();
            throw;
        }
    }
}
