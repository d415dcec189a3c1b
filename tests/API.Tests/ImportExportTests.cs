/*
 * Tests the database export and import and the import's refusals. The round trip exports first,
 * adds a group holding extender 102, imports the export and checks that the group has vanished.
 * The refusal test makes a second file by editing an exported copy with SQLite. It then expects
 * plain text and that copy to be refused with a reason, leaving the live database in place.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace API.Tests;

[Collection("api")]
public class ImportExportTests(ApiFixture api)
{
    [Fact]
    public async Task ImportOfAnExportUndoesLaterChanges()
    {
        // The export is taken before any change, so importing it must undo everything made
        // afterwards.
        byte[] export = await api.Client.GetByteArrayAsync("/ImportExport/exportdatabase");
        string name = "group-" + Guid.NewGuid().ToString("N");
        var group = await (await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name, viewOnly = false })).Content.ReadFromJsonAsync<JsonElement>();
        (await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { groupID = group.GetProperty("id").GetInt64(), extenderIDs = new[] { 102 } })).EnsureSuccessStatusCode();
        Assert.Contains(name, (await GroupsOf102()).EnumerateArray().Select(x => x.GetString()));

        // The export is sent as a file part named Files, the field the no-file test leaves out.
        var import = await api.Client.PostAsync("/ImportExport/importdatabase", new MultipartFormDataContent { { new ByteArrayContent(export), "Files", "export.db" } });
        Assert.Equal(HttpStatusCode.OK, import.StatusCode);

        // still signed in, and the group made after the export is gone, from the database and from the KVM stack
        var groups = await api.Client.GetFromJsonAsync<JsonElement>("/RoleBased/getgroups");
        Assert.DoesNotContain(groups.EnumerateArray(), x => x.GetProperty("name").GetString() == name);
        Assert.DoesNotContain(name, (await GroupsOf102()).EnumerateArray().Select(x => x.GetString()));
    }

    private async Task<JsonElement> GroupsOf102()
    {
        // The group names reported for 102's deletion, one of the two places checked after the
        // import.
        return (await api.Client.GetFromJsonAsync<JsonElement>("/Extenders/getdeleteextenderinfo?id=102")).GetProperty("groupNamesList");
    }

    [Fact]
    public async Task ImportRefusesAFileThatIsNoDatabaseOfThisProgramOrHoldsMoreAdminsThanLicensed()
    {
        string copy = Path.Combine(api.DataDirectory, "two-admins.db");
        File.WriteAllBytes(copy, await api.Client.GetByteArrayAsync("/ImportExport/exportdatabase"));
        // Pooling=False releases the file when the connection is disposed, so the insert is on
        // disk before the bytes are read for upload.
        using (var connection = new SqliteConnection("Data Source=" + copy + ";Pooling=False"))
        {
            connection.Open();
            var command = connection.CreateCommand();
            // A second UniversalAdmin row makes the copy hold more admins than the licence allows.
            command.CommandText = "INSERT INTO Users (Username, Password, Role) VALUES ('second-admin', 'x', 'UniversalAdmin')";
            command.ExecuteNonQuery();
        }

        // Each case pairs a body with a word the 400 response must contain.
        foreach (var (file, refusal) in new[] { (Encoding.UTF8.GetBytes("plain text"), "not a database"), (File.ReadAllBytes(copy), "licence") })
        {
            var import = await api.Client.PostAsync("/ImportExport/importdatabase", new MultipartFormDataContent { { new ByteArrayContent(file), "Files", "upload.db" } });
            Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
            Assert.Contains(refusal, await import.Content.ReadAsStringAsync());
        }

        // the current database stays
        Assert.NotNull(await api.SignIn("admin", "admin"));
        Assert.DoesNotContain("second-admin", await api.Client.GetStringAsync("/RoleBased/getusers"));
    }

    [Fact]
    public async Task ImportWithoutFileIsBadRequest()
    {
        // The form has a part, but none named Files.
        var import = await api.Client.PostAsync("/ImportExport/importdatabase", new MultipartFormDataContent { { new StringContent("x"), "other" } });
        Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
    }
}
