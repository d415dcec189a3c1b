using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace API.Tests;

/// <summary>
/// One program for the whole test run, on a temp database and settings file, with the stand-in's extenders file;
/// Client is signed in as admin.
/// </summary>
public class ApiFixture : IDisposable
{
    public ApiFixture()
    {
        // Each run gets its own temp directory, so the database and settings file start fresh and
        // never touch another run.
        DataDirectory = Directory.CreateTempSubdirectory("kvm-api-tests-").FullName;
        // These are set before the factory builds the host so the program reads them; "__" stands
        // for the ":" section separator in ASP.NET Core configuration.
        Environment.SetEnvironmentVariable("Database__Path", Path.Combine(DataDirectory, "test.db"));
        Environment.SetEnvironmentVariable("KVM__SettingsFile", Path.Combine(DataDirectory, "globalsettings.json"));
        Factory = new WebApplicationFactory<Program>();
        // A constructor cannot await, so it blocks; if the admin sign-in is refused, the token is
        // null.
        Client = ClientFor(SignIn("admin", "admin").Result);
    }

    public string DataDirectory { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    /// <summary>The token of the user, or null when sign-in is refused</summary>
    public async Task<string> SignIn(string username, string password)
    {
        var response = await Factory.CreateClient().PostAsJsonAsync("/Users/authenticate", new { username, password });
        return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString() : null;
    }

    public HttpClient ClientFor(string token)
    {
        var client = Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public void Dispose()
    {
        // The host is stopped first, since it may still hold the database file open when the
        // directory is deleted.
        Factory.Dispose();
        Directory.Delete(DataDirectory, true);
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
}
