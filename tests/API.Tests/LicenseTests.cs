/*
 * Checks that unlocking more licence is refused and the admin count stays at one. A key and an
 * uploaded file both get 400, with a message holding "refused" or the file's name. Creating a
 * second UniversalAdmin gets 409 and leaves no account that can sign in.
 */
using System.Net;
using System.Net.Http.Json;

namespace API.Tests;

[Collection("api")]
public class LicenseTests(ApiFixture api)
{
    [Fact]
    public async Task KeyAndFileAreRefusedSoOnlyOneAdminIsAllowed()
    {
        var key = await api.Client.PostAsJsonAsync("/License/unlocklicenseKey", new { key = "AAAA-BBBB-CCCC" });
        Assert.Equal(HttpStatusCode.BadRequest, key.StatusCode);
        Assert.Contains("refused", await key.Content.ReadAsStringAsync());

        var file = await api.Client.PostAsync("/License/uploadhwlicenses", new MultipartFormDataContent { { new ByteArrayContent([1, 2, 3]), "Files", "hw.lic" } });
        Assert.Equal(HttpStatusCode.BadRequest, file.StatusCode);
        Assert.Contains("hw.lic", await file.Content.ReadAsStringAsync());

        string username = "admin-" + Guid.NewGuid().ToString("N");
        var admin = await api.Client.PostAsJsonAsync("/RoleBased/createuser", new { username, password = "pw", role = "UniversalAdmin" });
        // 409, and the sign-in check next proves that no account was made.
        Assert.Equal(HttpStatusCode.Conflict, admin.StatusCode);
        Assert.Null(await api.SignIn(username, "pw"));
    }

    [Fact]
    public async Task UploadWithoutFileIsBadRequest()
    {
        // The form has a part, but none named Files.
        var upload = await api.Client.PostAsync("/License/uploadhwlicenses", new MultipartFormDataContent { { new StringContent("x"), "other" } });
        Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
    }
}
