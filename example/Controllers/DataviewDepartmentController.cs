using BelraNo.Dataview.Controllers;
using Example.Entities;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers;

/// <summary>部门的 Dataview 接口由此手写控制器提供，框架不再为 Department 生成控制器。</summary>
[ApiController]
[Route("api/example/department")]
public class DataviewDepartmentController : DataviewApiController<Department>
{
}
