using System.Net;
using System.Net.Http.Json;

namespace API.Tests;

[Collection("api")]
public class SignInTests(ApiFixture api)
{
    [Fact]
    public async Task AdminSignsInAndListsExtenders()
    {
        string token = await api.SignIn("admin", "admin");
        Assert.NotNull(token);

        var extenders = await api.ClientFor(token).GetFromJsonAsync<List<string>>("/Extenders");
        Assert.Contains("101", extenders);
        Assert.Contains("201", extenders);
    }

    [Fact]
    public async Task WrongPasswordAndMissingTokenAreRefused()
    {
        Assert.Null(await api.SignIn("admin", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Factory.CreateClient().GetAsync("/Extenders")).StatusCode);
    }
}
