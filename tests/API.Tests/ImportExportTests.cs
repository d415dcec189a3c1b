using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class ImportExportTests(ApiFixture api)
{
    [Fact]
    public async Task ImportOfAnExportUndoesLaterChanges()
    {
        byte[] export = await api.Client.GetByteArrayAsync("/ImportExport/exportdatabase");
        string name = "group-" + Guid.NewGuid().ToString("N");
        var group = await (await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name, viewOnly = false })).Content.ReadFromJsonAsync<JsonElement>();
        (await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { groupID = group.GetProperty("id").GetInt64(), extenderIDs = new[] { 102 } })).EnsureSuccessStatusCode();
        Assert.Contains(name, (await GroupsOf102()).EnumerateArray().Select(x => x.GetString()));

        var import = await api.Client.PostAsync("/ImportExport/importdatabase", new MultipartFormDataContent { { new ByteArrayContent(export), "Files", "export.db" } });
        Assert.Equal(HttpStatusCode.OK, import.StatusCode);

        // still signed in, and the group made after the export is gone, from the database and from the KVM stack
        var groups = await api.Client.GetFromJsonAsync<JsonElement>("/RoleBased/getgroups");
        Assert.DoesNotContain(groups.EnumerateArray(), x => x.GetProperty("name").GetString() == name);
        Assert.DoesNotContain(name, (await GroupsOf102()).EnumerateArray().Select(x => x.GetString()));
    }

    private async Task<JsonElement> GroupsOf102()
    {
        return (await api.Client.GetFromJsonAsync<JsonElement>("/Extenders/getdeleteextenderinfo?id=102")).GetProperty("groupNamesList");
    }

    [Fact]
    public async Task ImportWithoutFileIsBadRequest()
    {
        var import = await api.Client.PostAsync("/ImportExport/importdatabase", new MultipartFormDataContent { { new StringContent("x"), "other" } });
        Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
    }
}
