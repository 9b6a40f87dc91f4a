using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using BelraNo;
using SqlSugar;
using static System.Net.Mime.MediaTypeNames;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 数据查询上下文
    /// </summary>
    public class DataviewQueryableContext
    {
    }

}
