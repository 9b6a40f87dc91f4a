/*
 * Extends Dynamic LINQ's custom type provider so parsed string expressions can also reference
 * SqlSugar's SqlFunc type.
 */
using System.Linq.Dynamic.Core.CustomTypeProviders;
using BelraNo.SqlSugarSupport;
using System;
using System.Collections.Generic;
using SqlSugar;

namespace BelraNo.SqlSugarSupport.Extentions;
public class SqlSugarTypeProvider : DefaultDynamicLinqCustomTypeProvider
{
    public SqlSugarTypeProvider() : base(true)
    {
    }

    public override HashSet<Type> GetCustomTypes()
    {
        var hashSet = base.GetCustomTypes();
        // HashSet leaves the set unchanged if SqlFunc is already present.
        hashSet.Add(typeof(SqlFunc));
        return hashSet;
    }
}
