/*
 * Checks firmware updates. A file sent for an extender is stored in the content root's updates
 * folder and shown as pending for that extender only. Activation makes it the current firmware,
 * and sendandactivateupdate does both in one call. Form builds the multipart body, and Status
 * reads the state of 102 and 202 keyed by extenderId. The second test checks that an unknown
 * extender, a missing file and an activation with nothing pending are refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace API.Tests;

[Collection("api")]
public class UpdateTests(ApiFixture api)
{
    private static MultipartFormDataContent Form(string id, string file = null)
    {
        var form = new MultipartFormDataContent { { new StringContent(id), "id" } };
        if (file != null)
        {
            // The three bytes are arbitrary. The file name given here becomes both the stored
            // file's name and the pendingFirmware value.
            form.Add(new ByteArrayContent([1, 2, 3]), "Files", file);
        }
        return form;
    }

    private async Task<Dictionary<string, JsonElement>> Status()
    {
        var status = await (await api.Client.PostAsJsonAsync("/Update/status", new[] { "102", "202" })).Content.ReadFromJsonAsync<JsonElement>();
        // ToDictionary throws on a duplicate extenderId, so the status is expected to list each
        // requested extender once.
        return status.EnumerateArray().ToDictionary(x => x.GetProperty("extenderId").GetString());
    }

    [Fact]
    public async Task FirmwareSentAndActivatedShowsOnlyForThatExtender()
    {
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Update/sendupdate", Form("102", "fw-test-1.bin"))).StatusCode);
        // The server's own ContentRootPath is read from the host's services, so the file check
        // looks where the server wrote.
        string contentRoot = api.Factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        Assert.True(File.Exists(Path.Combine(contentRoot, "updates", "fw-test-1.bin")));
        Assert.Equal("fw-test-1.bin", (await Status())["102"].GetProperty("pendingFirmware").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Update/activateupdate", Form("102"))).StatusCode);
        var status = await Status();
        Assert.Equal("fw-test-1.bin", status["102"].GetProperty("firmware").GetString());
        Assert.Equal("Activated", status["102"].GetProperty("updateState").GetString());
        // 202 is the control: the firmware sent to 102 must neither become its firmware nor wait
        // as pending.
        Assert.NotEqual("fw-test-1.bin", status["202"].GetProperty("firmware").GetString());
        Assert.Equal(JsonValueKind.Null, status["202"].GetProperty("pendingFirmware").ValueKind);

        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Update/sendandactivateupdate", Form("102", "fw-test-2.bin"))).StatusCode);
        Assert.Equal("fw-test-2.bin", (await Status())["102"].GetProperty("firmware").GetString());
        // The uploaded files are removed only when every earlier assert has passed.
        File.Delete(Path.Combine(contentRoot, "updates", "fw-test-1.bin"));
        File.Delete(Path.Combine(contentRoot, "updates", "fw-test-2.bin"));
    }

    [Fact]
    public async Task UnknownExtenderMissingFileAndNothingToActivateAreRefused()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Update/sendupdate", Form("999", "fw.bin"))).StatusCode);
        // One unknown id makes the whole status request answer 404, even with the known 202 beside
        // it.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsJsonAsync("/Update/status", new[] { "202", "999" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Client.PostAsync("/Update/sendupdate", Form("102"))).StatusCode);
        // No firmware is sent to 202 in these tests, so activating it has nothing pending and
        // answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await api.Client.PostAsync("/Update/activateupdate", Form("202"))).StatusCode);
    }
}
