/*
 * Checks sign-in to the API: an admin token lists extenders, a wrong password or a missing token
 * is refused, and passwords are kept hashed. Classes marked with the "api" collection share one
 * ApiFixture and, under xUnit, do not run in parallel with each other, so the users written here
 * stay in the shared database.
 */
using System.Net;
using System.Net.Http.Json;
using Database;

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

    [Fact]
    public async Task PasswordsAreStoredHashedAndARowFromBeforeIsHashedAtSignIn()
    {
        string name = "hash-" + Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsJsonAsync("/RoleBased/createuser", new { username = name, password = "pw1", role = "Viewer" })).StatusCode);
        Assert.NotEqual("pw1", StoredPassword(name));
        Assert.NotNull(await api.SignIn(name, "pw1"));
        // The stored hash must not work as a password, so sign-in has to hash the input rather
        // than match the stored text.
        Assert.Null(await api.SignIn(name, StoredPassword(name)));

        using (var db = new SwitchingManagerContext())
        {
            // Writes a plaintext password straight into the database, past the API, to act as a
            // row from before hashing; the next sign-in must accept it and replace it with a hash.
            db.Users.Single(x => x.Username == name).Password = "plain";
            db.SaveChanges();
        }
        Assert.NotNull(await api.SignIn(name, "plain"));
        Assert.NotEqual("plain", StoredPassword(name));
        // Signing in again proves that the hash written during the previous sign-in verifies the
        // same password.
        Assert.NotNull(await api.SignIn(name, "plain"));
    }

    private static string StoredPassword(string username)
    {
        using var db = new SwitchingManagerContext();
        return db.Users.Single(x => x.Username == username).Password;
    }
}
