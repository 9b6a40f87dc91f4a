/*
 * Checks how encrypted conditions on a QueryListVO parse into a QueryConditionGroup, and how two
 * converters turn a group into SqlSugar conditional-model JSON for Employee. The converters differ
 * in how they write an in-list and in the casing of the joined column's name. Field names come out
 * prefixed with u. for Employee's own columns and d. for the joined department column.
 */
using BelraNo.Dataview;
using Example.Entities;
using Newtonsoft.Json.Linq;
using SqlSugar;
using Xunit;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class QueryConditionTests
{
    /// <summary>
    /// A JSON array holding an in-condition on id, the word "or", and a nested array of a deptName
    /// equality "and" a name like. The nested array is why the parsed group holds a
    /// QueryConditionGroup at index 2.
    /// </summary>
    private const string Condition = "[{\"f\":\"id\",\"o\":\"in\",\"v\":[1,2]},\"or\",[{\"f\":\"deptName\",\"v\":\"d\"},\"and\",{\"f\":\"name\",\"o\":\"like\",\"v\":\"x\"}]]";

    [Fact]
    public void Encrypted_conditions_become_conditional_models_in_both_versions()
    {
        // DataviewApiTests.Encrypt produces the form that QueryListVO decrypts, for both the
        // conditions and the order-by.
        var vo = new QueryListVO { Conditions = DataviewApiTests.Encrypt(Condition), OrderByConditions = DataviewApiTests.Encrypt("[{\"f\":\"age\",\"n\":\"desc\"}]") };
        var group = vo.GetQueryCondition();
        Assert.IsType<QueryConditionGroup>(group[2]);
        Assert.Equal("desc", (string)vo.GetOrderByCondition()[0]["n"]);

        // This converter writes the in-list values as one string joined by "','" and takes
        // CSharpTypeName Int64 from the Id property.
        var list = DbDataServiceConditionExtensions.ToConditionalJson<Employee>(group)[0]["ConditionalList"];
        Assert.True(JToken.DeepEquals(JObject.Parse(
            "{\"Key\":-1,\"Value\":{\"FieldName\":\"u.id\",\"FieldValue\":\"1','2\",\"ConditionalType\":6,\"CSharpTypeName\":\"Int64\"}}"), list[0]));
        // The "or" between two entries becomes the Key of the entry after it, and that entry holds
        // the nested group's ConditionalList.
        Assert.Equal(WhereType.Or, (WhereType)(int)list[1]["Key"]);
        var nested = list[1]["Value"]["ConditionalList"];
        // Here the joined column comes out lower-case as d.name; the other converter writes
        // d.Name.
        Assert.Equal("d.name", (string)nested[0]["Value"]["FieldName"]);
        Assert.True(JToken.DeepEquals(JObject.Parse(
            "{\"Key\":0,\"Value\":{\"FieldName\":\"u.name\",\"FieldValue\":\"x\",\"ConditionalType\":1,\"CSharpTypeName\":\"String\"}}"), nested[1]));

        // The other version keeps the in-list as an array and hands nested groups to the fuller one.
        var other = QueryConditionGroupExtensions.ToConditionalJson<Employee>(group)[0]["ConditionalList"];
        // The other converter keeps the in-list as a JSON array, while its nested group matches
        // the first converter's exactly.
        Assert.True(JToken.DeepEquals(JObject.Parse(
            "{\"Key\":-1,\"Value\":{\"FieldName\":\"u.id\",\"FieldValue\":[1,2],\"ConditionalType\":6,\"CSharpTypeName\":\"Int64\"}}"), other[0]));
        Assert.True(JToken.DeepEquals(list[1], other[1]));
        // A join column names the joined table's column.
        var join = QueryConditionGroupExtensions.ToConditionalJson<Employee>(QueryConditionGroup.Parse("[{\"f\":\"deptName\",\"v\":\"d\"}]"))[0]["ConditionalList"];
        Assert.Equal("d.Name", (string)join[0]["Value"]["FieldName"]);
    }

    [Fact]
    public void Null_operators_map_to_null_checks_and_unknown_fields_fail()
    {
        // A null value with no operator, with "!=" and with "is" maps to EqualNull, IsNot and
        // EqualNull.
        var list = DbDataServiceConditionExtensions.ToConditionalJson<Employee>(
            QueryConditionGroup.Parse("[{\"f\":\"email\",\"v\":null},{\"f\":\"email\",\"o\":\"!=\",\"v\":null},{\"f\":\"email\",\"o\":\"is\",\"v\":null}]"))[0]["ConditionalList"];
        Assert.Equal(new[] { ConditionalType.EqualNull, ConditionalType.IsNot, ConditionalType.EqualNull }, list.Select(c => (ConditionalType)(int)c["Value"]["ConditionalType"]));
        // A field that Employee does not have throws a plain Exception, and its message carries
        // the text checked here.
        var error = Assert.Throws<Exception>(() => DbDataServiceConditionExtensions.ToConditionalJson<Employee>(QueryConditionGroup.Parse("[{\"f\":\"nope\",\"v\":1}]")));
        Assert.Contains("字段不存在", error.Message);
    }

    [Fact]
    public void Empty_input_gives_null_and_bad_input_the_parse_message()
    {
        // With no conditions or order-by set, both getters return null, and an encrypted empty
        // string also gives null.
        Assert.Null(new QueryListVO().GetQueryCondition());
        Assert.Null(new QueryListVO().GetOrderByCondition());
        Assert.Null(new QueryListVO { Conditions = DataviewApiTests.Encrypt("") }.GetQueryCondition());
        // Text that is not encrypted and JSON that is an object rather than an array both fail
        // with the same condition message. A broken order-by has its own message.
        Assert.Equal("查询条件解析失败！", Assert.Throws<Exception>(() => new QueryListVO { Conditions = "not-encrypted" }.GetQueryCondition()).Message);
        Assert.Equal("查询条件解析失败！", Assert.Throws<Exception>(() => new QueryListVO { Conditions = DataviewApiTests.Encrypt("{\"f\":1}") }.GetQueryCondition()).Message);
        Assert.Equal("排序条件解析失败！", Assert.Throws<Exception>(() => new QueryListVO { OrderByConditions = DataviewApiTests.Encrypt("[") }.GetOrderByCondition()).Message);
    }
}
