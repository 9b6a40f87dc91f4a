/*
 * REST base for one dataview entity: each action resolves the request's IDataServiceProvider<T>
 * and hands it the body. List packs the body into a query context that the service fills with the
 * total; Save and Delete check their input first and turn empty or failed cases into dataview
 * exceptions.
 */
using BelraNo.Database;
using BelraNo.Dataview.Exceptions;
using BelraNo.Dataview.Service;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace BelraNo.Dataview.Controllers;

/// <summary>
/// Dataview 的 REST 接口：分页列表、保存、删除。框架为每个 Dataview 生成其派生类；
/// 手写的派生类使框架不再为其 T 生成控制器。
/// </summary>
public abstract class DataviewApiController<T> : ControllerBase where T : class, IDataEntity, new()
{
    /// <summary>
    /// 当前请求的数据服务
    /// </summary>
    protected IDataServiceProvider<T> DataviewService => HttpContext.RequestServices.GetRequiredService<IDataServiceProvider<T>>();

    /// <summary>
    /// 分页列表：条件 c、排序 o 为加密文本，返回当页数据与总记录数
    /// </summary>
    [HttpPost("list")]
    public async Task<IActionResult> List([FromBody] QueryPageListVO vo)
    {
        // The service writes TotalRecCount back into this same context, so the object is kept to
        // read the total afterwards.
        var context = new DataServiceQueryContext
        {
            Condition = vo.GetQueryCondition(),
            OrderBy = vo.GetOrderByCondition(),
            PageNo = vo.PageNum,
            PageRecCount = vo.PageRecCount
        };
        var rows = await DataviewService.SelectList(context);
        return Ok(new { rows, total = context.TotalRecCount });
    }

    /// <summary>
    /// 保存：Id 为 0 的新增，其余更新；返回各条的 Id
    /// </summary>
    [HttpPost("save")]
    public async Task<List<long>> Save([FromBody] BatchSaveVO<T> vo)
    {
        // A null or empty batch is refused before the service is resolved.
        if (vo.Data == null || vo.Data.Count == 0)
            throw new DvSaveNoDataException();
        return await DataviewService.SaveData(vo.Data);
    }

    /// <summary>
    /// 按记录 Id 删除
    /// </summary>
    [HttpPost("delete")]
    public async Task<bool> Delete([FromBody] RecDataVO vo)
    {
        // A blank or whitespace id names no record, so it is refused.
        if (string.IsNullOrWhiteSpace(vo.RecId))
            throw new DVDeleteAmbiguousDataException();
        bool deleted;
        try
        {
            deleted = await DataviewService.DeleteByRecId(vo.RecId);
        }
        catch (Exception ex) when (ex.Message.Contains("foreign key constraint fails"))
        {
            // MySQL error 1451: other rows still reference this one.
            throw new DvDeletePresenceDependentDataException(ex);
        }
        // A false from the service becomes an exception, so this action only returns true or
        // throws.
        if (!deleted)
            throw new DVDeleteNoDataException();
        return true;
    }
}
