/*
 * Covers creating, editing and removing multihead and splithead groups through /Extenders. Each
 * step is checked three ways: the group list, each member's MultiheadGroup or SplitheadGroup
 * setting, and the ExtenderIndexes rows read from the database with SwitchingManagerContext.
 * Posting an empty id creates a group, while posting a known id replaces its name, alignment and
 * members. Names carry a GUID so groups left by other tests cannot match.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Database;
using KVM.Protocol;
using static System.Net.HttpStatusCode;

namespace API.Tests;

[Collection("api")]
public class MultiheadGroupTests(ApiFixture api)
{
    /// <summary>
    /// Only the status is returned, and a missing body is sent as {}.
    /// </summary>
    private async Task<HttpStatusCode> Post(string url, object body = null) => (await api.Client.PostAsJsonAsync("/Extenders/" + url, body ?? new { })).StatusCode;

    private async Task<JsonElement?> FindGroup(string list, Func<JsonElement, bool> match)
    {
        var groups = await api.Client.GetFromJsonAsync<JsonElement>("/Extenders/" + list);
        // The cast to JsonElement? lets SingleOrDefault return null when nothing matches. Two
        // matches still throw.
        return groups.EnumerateArray().Where(match).Cast<JsonElement?>().SingleOrDefault();
    }

    /// <summary>The extender's MultiheadGroup or SplitheadGroup setting</summary>
    private async Task<JsonElement> GroupOf(string extenderId, string property)
    {
        var response = await api.Client.PostAsJsonAsync("/Extenders/getExtenderProperties?id=" + extenderId, new[] { property });
        // The status is not checked, so an unknown extender fails at GetProperty and not at an
        // assert.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("Settings").GetProperty(property);
    }

    /// <summary>The group's ExtenderIndexes rows, in order, as "extender id:group name"</summary>
    private static List<string> Rows(string groupId)
    {
        // A new context per call, disposed on return, so each read sees what the API has saved by
        // then.
        using var db = new SwitchingManagerContext();
        // The string is built in memory after the filtered, ordered query, e.g. extender 202 in
        // group mh-x gives "202:mh-x".
        return db.ExtenderIndexes.Where(x => x.GroupGuid == Guid.Parse(groupId)).OrderBy(x => x.Index).AsEnumerable().Select(x => x.ExtenderId + ":" + x.GroupName).ToList();
    }

    [Fact]
    public async Task CreatesReadsEditsAndRemovesAMultiheadGroup()
    {
        string name = "mh-" + Guid.NewGuid();
        // Three members are sent, but with type ControlHub only 202 and 203 are kept, and the call
        // still returns 200.
        Assert.Equal(OK, await Post("addmultiheadgroup", new { id = "", name, type = "ControlHub", alignment = 0, extenders = new[] { "202", "203", "102" } }));
        var group = (await FindGroup("getmultiheadgroups", x => x.GetProperty("name").GetString() == name)).Value;
        string id = group.GetProperty("id").GetString();
        Assert.Equal("ControlHub", group.GetProperty("type").GetString());
        Assert.Equal(["202", "203"], group.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(name, (await GroupOf("203", "MultiheadGroup")).GetProperty("Name").GetString());
        Assert.Equal(name, (await api.Client.GetFromJsonAsync<JsonElement>("/Extenders/getdeleteextenderinfo?id=203")).GetProperty("multiheadGroupName").GetString());
        Assert.Equal(["202:" + name, "203:" + name], Rows(id));

        string newName = name + "-renamed";
        // Same id: the group is renamed, moves to alignment 1 and shrinks to 202.
        Assert.Equal(OK, await Post("addmultiheadgroup", new { id, name = newName, type = "ControlHub", alignment = 1, extenders = new[] { "202" } }));
        KvmProtocol.ReloadDatabase(); // the groups as a restart reads them: the alignment changed with no member added
        group = (await FindGroup("getmultiheadgroups", x => x.GetProperty("id").GetString() == id)).Value;
        Assert.Equal(newName, group.GetProperty("name").GetString());
        Assert.Equal(1, group.GetProperty("alignment").GetInt32());
        Assert.Equal(["202"], group.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        // 203 left the group, so its MultiheadGroup setting is cleared.
        Assert.Equal(JsonValueKind.Null, (await GroupOf("203", "MultiheadGroup")).ValueKind);
        Assert.Equal(["202:" + newName], Rows(id));

        // Changing the type to VideoHub with 202, 102 and 103 keeps only 102 and 103, the reverse
        // of the ControlHub case, and 202 loses its setting.
        Assert.Equal(OK, await Post("addmultiheadgroup", new { id, name = newName, type = "VideoHub", alignment = 1, extenders = new[] { "202", "102", "103" } }));
        group = (await FindGroup("getmultiheadgroups", x => x.GetProperty("id").GetString() == id)).Value;
        Assert.Equal(["102", "103"], group.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(["102:" + newName, "103:" + newName], Rows(id));
        Assert.Equal(JsonValueKind.Null, (await GroupOf("202", "MultiheadGroup")).ValueKind);

        // Removal clears the list entry, the members' settings and every ExtenderIndexes row of
        // the group.
        Assert.Equal(OK, await Post("removemultiheadgroup?id=" + id));
        Assert.Null(await FindGroup("getmultiheadgroups", x => x.GetProperty("id").GetString() == id));
        Assert.Equal(JsonValueKind.Null, (await GroupOf("102", "MultiheadGroup")).ValueKind);
        Assert.Empty(Rows(id));
    }

    [Fact]
    public async Task CreatesReadsEditsAndRemovesASplitheadGroup()
    {
        string name = "sh-" + Guid.NewGuid();
        // A splithead group takes no type, and both 102 and 103 are kept.
        Assert.Equal(OK, await Post("addSplittedMhGroup", new { id = "", name, alignment = 0, extenders = new[] { "102", "103" } }));
        var group = (await FindGroup("getSplittedMhGroups", x => x.GetProperty("name").GetString() == name)).Value;
        string id = group.GetProperty("id").GetString();
        Assert.Equal(["102", "103"], group.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(name, (await GroupOf("103", "SplitheadGroup")).GetProperty("Name").GetString());
        Assert.Equal(["102:" + name, "103:" + name], Rows(id));

        string newName = name + "-renamed";
        // Editing to 102 alone renames the group and drops 103 from the list, the setting and the
        // rows.
        Assert.Equal(OK, await Post("addSplittedMhGroup", new { id, name = newName, alignment = 1, extenders = new[] { "102" } }));
        group = (await FindGroup("getSplittedMhGroups", x => x.GetProperty("id").GetString() == id)).Value;
        Assert.Equal(newName, group.GetProperty("name").GetString());
        Assert.Equal(["102"], group.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(JsonValueKind.Null, (await GroupOf("103", "SplitheadGroup")).ValueKind);
        Assert.Equal(["102:" + newName], Rows(id));

        // Removal leaves no list entry, setting or rows.
        Assert.Equal(OK, await Post("removeSplittedMhGroup?id=" + id));
        Assert.Null(await FindGroup("getSplittedMhGroups", x => x.GetProperty("id").GetString() == id));
        Assert.Equal(JsonValueKind.Null, (await GroupOf("102", "SplitheadGroup")).ValueKind);
        Assert.Empty(Rows(id));
    }

    [Fact]
    public async Task QuadViewLimitUnknownTypeUnknownExtenderAndUnknownGroupAreRefused()
    {
        // Five members with alignment 2 are refused for both group kinds.
        string[] five = ["101", "102", "103", "202", "203"];
        string name = "mh-bad-" + Guid.NewGuid();
        Assert.Equal(BadRequest, await Post("addmultiheadgroup", new { id = "", name, type = "ControlHub", alignment = 2, extenders = five }));
        Assert.Equal(BadRequest, await Post("addSplittedMhGroup", new { id = "", name, alignment = 2, extenders = five }));
        // "Hub" is not an accepted type.
        Assert.Equal(BadRequest, await Post("addmultiheadgroup", new { id = "", name, type = "Hub", alignment = 0, extenders = new[] { "202" } }));
        // One unknown extender, 999, refuses the whole group.
        Assert.Equal(BadRequest, await Post("addmultiheadgroup", new { id = "", name, type = "ControlHub", alignment = 0, extenders = new[] { "202", "999" } }));
        Assert.Equal(BadRequest, await Post("addSplittedMhGroup", new { id = "", name, alignment = 0, extenders = new[] { "102", "999" } }));
        // None of the refused calls saved a group under the name.
        Assert.Null(await FindGroup("getmultiheadgroups", x => x.GetProperty("name").GetString() == name));
        Assert.Null(await FindGroup("getSplittedMhGroups", x => x.GetProperty("name").GetString() == name));

        // Fresh GUIDs match no group, so removal answers 404.
        Assert.Equal(NotFound, await Post("removemultiheadgroup?id=" + Guid.NewGuid()));
        Assert.Equal(NotFound, await Post("removeSplittedMhGroup?id=" + Guid.NewGuid()));
    }
}
