/*
 * Drives the dataview HTTP endpoints under /api/example through the host's client. It covers
 * listing with encrypted condition and order, save and update, the exception names returned for
 * bad saves and deletes, and which entities get generated controllers. It also covers the category
 * tree from allList and the audit fields written for a signed-in user. Encrypt produces the
 * strings the list endpoint decrypts, Post sends JSON with an optional bearer token, and Save
 * posts to a dataview's save route and returns the ids. Results are checked in the response JSON
 * and by reading rows directly through the host's database client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelraNo.Dataview.Controllers;
using Example.Entities;
using MySqlConnector;
using Xunit;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class DataviewApiTests(ExampleHost host)
{
    /// <summary>The scheme MkDataSafety.DecryptData reads: Base64(IV + AES-CBC), key SHA-256 of AppKey.</summary>
    public static string Encrypt(string text)
    {
        // Aes.Create gives a random IV. It is written in front of the ciphertext so the reader can
        // take the first 16 bytes back out, and EncryptCbc pads with PKCS7 by default.
        using var aes = Aes.Create();
        // SHA-256 yields 32 bytes, so this is AES-256.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("belrano-example"));
        return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
    }

    private async Task<(HttpStatusCode Status, string Body)> Post(string path, object body, string token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/example/" + path) { Content = JsonContent.Create(body) };
        // Added without typed header parsing, so the token string is sent as given.
        if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        var response = await host.Client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<long[]> Save(string dv, object data, string token = null)
    {
        // Sent as { data: [...] }. The reply is a JSON array of ids in the order the items were
        // given.
        var (status, body) = await Post(dv + "/save", new { data }, token);
        // The body is the assertion message, so a failure shows what the server answered.
        Assert.True(status == HttpStatusCode.OK, body);
        return JsonSerializer.Deserialize<long[]>(body);
    }

    [Fact]
    public async Task Generated_api_lists_with_encrypted_condition_and_order_saves_and_updates()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Camel-case property names. deptId ties employee A to the new department.
        var deptId = (await Save("department", new[] { new { name = "D" + tag, code = "C" + tag } }))[0];
        var ids = await Save("employee", new object[]
        {
            new { name = "A" + tag, age = 30, deptId, remark = "r" },
            new { name = "B" + tag, age = 20 },
            new { name = "C" + tag, age = 40 },
        });
        // Three distinct positive ids mean three new rows.
        Assert.Equal(3, ids.Distinct().Count(id => id > 0));

        // name like AND (id in [B] OR the join column deptName = D), ordered by age desc, one per page.
        var c = $"[{{\"f\":\"name\",\"o\":\"like\",\"v\":\"{tag}\"}},\"and\",[{{\"f\":\"id\",\"o\":\"in\",\"v\":[{ids[1]}]}},\"or\",{{\"f\":\"deptName\",\"o\":\"=\",\"v\":\"D{tag}\"}}]]";
        // B matches by id and A by the joined deptName, so the total is 2. Sorted by age
        // descending, A (30) comes before B (20), and page size 1 returns A alone.
        var (status, body) = await Post("employee/list", new { c = Encrypt(c), o = Encrypt("[{\"f\":\"age\",\"n\":\"desc\"}]"), pn = 1, pc = 1 });
        Assert.True(status == HttpStatusCode.OK, body);
        var page = JsonDocument.Parse(body).RootElement;
        Assert.Equal(2, page.GetProperty("total").GetInt32());
        var row = Assert.Single(page.GetProperty("rows").EnumerateArray());
        Assert.Equal("A" + tag, row.GetProperty("name").GetString());
        Assert.Equal("D" + tag, row.GetProperty("deptName").GetString());
        // remark was saved as "r" but comes back null, so this list does not fill that field.
        Assert.Equal(JsonValueKind.Null, row.GetProperty("remark").ValueKind);

        // An id given means update of that row.
        Assert.Equal(new[] { ids[1] }, await Save("employee", new[] { new { id = ids[1], name = "B" + tag, age = 21 } }));
        Assert.Equal(21, (await host.Db.Queryable<Employee>().Where(e => e.Id == ids[1]).ToListAsync()).Single().Age);

        // Page number 0 is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post("employee/list", new { pn = 0, pc = 10 })).Status);
    }

    [Fact]
    public async Task Dataview_exceptions_arise_where_their_cases_do()
    {
        // Each case is recognised by the exception type name in the body: an empty data array, an
        // empty recId, and a recId that no row has.
        Assert.Contains("DvSaveNoDataException", (await Post("note/save", new { data = Array.Empty<object>() })).Body);
        Assert.Contains("DVDeleteAmbiguousDataException", (await Post("note/delete", new { recId = "" })).Body);
        Assert.Contains("DVDeleteNoDataException", (await Post("note/delete", new { recId = "987654321987" })).Body);

        // A row another table references through a foreign key.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var deptId = (await Save("department", new[] { new { name = "F" + tag, code = "F" + tag } }))[0];
        // A temporary table with a foreign key to the department makes the delete fail with the
        // dependent-data exception. The table is dropped in finally, so the same delete then
        // returns true.
        ExampleHost.Sql("CREATE TABLE IF NOT EXISTS ex_dept_ref (id BIGINT AUTO_INCREMENT PRIMARY KEY, dept_id BIGINT, FOREIGN KEY (dept_id) REFERENCES ex_department(id))");
        ExampleHost.Sql("INSERT INTO ex_dept_ref (dept_id) VALUES (@deptId)", new MySqlParameter("@deptId", deptId));
        try
        {
            Assert.Contains("DvDeletePresenceDependentDataException", (await Post("department/delete", new { recId = deptId.ToString() })).Body);
        }
        finally
        {
            ExampleHost.Sql("DROP TABLE ex_dept_ref");
        }
        Assert.Contains("true", (await Post("department/delete", new { recId = deptId.ToString() })).Body);
    }

    [Fact]
    public async Task Generated_assembly_holds_one_controller_per_dataview_less_hand_written_ones_and_allList_gives_trees()
    {
        // Generated controllers close DataviewApiController<> over their entity. Department is
        // missing from that list, yet its routes answer, so it is served by a hand-written
        // controller.
        var generated = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "Example.DynamicDv");
        var dataviews = generated.GetTypes().Select(t => t.BaseType).Where(b => b is { IsGenericType: true } && b.GetGenericTypeDefinition() == typeof(DataviewApiController<>))
            .Select(b => b.GenericTypeArguments[0]).ToList();
        Assert.Contains(typeof(Employee), dataviews);
        Assert.DoesNotContain(typeof(Department), dataviews);

        // Deletes every category so the tree holds only the two saved here.
        await host.Db.Deleteable<Category>().ExecuteCommandAsync();
        // parentId 0 makes a root, and the leaf points at the root's id. allList returns one node
        // with the leaf under children, while note has no allList route and answers 404.
        var root = (await Save("category", new[] { new { name = "root", parentId = 0 } }))[0];
        await Save("category", new[] { new { name = "leaf", parentId = root } });
        var tree = JsonDocument.Parse(await host.Client.GetStringAsync("/api/example/category/allList")).RootElement;
        var node = Assert.Single(tree.EnumerateArray());
        Assert.Equal("leaf", Assert.Single(node.GetProperty("children").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/example/note/allList")).StatusCode);
    }

    [Fact]
    public async Task Audit_fields_come_from_the_signed_in_user()
    {
        // Signs in as id 4242. The token comes back in the access-token header and is sent as the
        // bearer on the save.
        var signIn = await host.Client.PostAsJsonAsync("/account/signin", new { id = 4242, account = "auditor", roleNames = Array.Empty<string>(), clientType = "App" });
        var token = signIn.Headers.GetValues("access-token").Single();
        var id = (await Save("note", new[] { new { content = "audited" } }, token))[0];
        var note = (await host.Db.Queryable<Note>().Where(n => n.Id == id).ToListAsync()).Single();
        // Both Creator and Modifier take the signed-in id, and both timestamps are filled on
        // insert.
        Assert.Equal(4242, note.Creator);
        Assert.Equal(4242, note.Modifier);
        Assert.NotNull(note.CreatedAt);
        Assert.NotNull(note.UpdatedAt);
    }
}
