/*
 * Exercises user and group administration through /RoleBased and how it limits users: API sign-in,
 * login at an extender through /Extenders/extenderLogin, and the extender list for a user. Users
 * and groups get names from a Guid, so reruns and other tests in the collection don't collide. The
 * later two tests remove what they created in finally blocks. The first test removes its user in
 * its own steps.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class UsersAndGroupsTests(ApiFixture api)
{
    [Fact]
    public async Task AdminCreatesEditsListsAndRemovesAUser()
    {
        // Eight hex characters of a Guid keep the name short while making clashes unlikely.
        string name = "user-" + Guid.NewGuid().ToString("N")[..8];
        var created = await api.Client.PostAsJsonAsync("/RoleBased/createuser", new { username = name, password = "pw1", role = "Viewer" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        long id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        Assert.NotNull(await api.SignIn(name, "pw1"));
        // known to the permission system: not allowed on an extender of no group of its own (409), rather than unknown (400)
        Assert.Equal(HttpStatusCode.Conflict, (await ExtenderLogin(101, name, "pw1")).StatusCode);

        // The edit changes the password and the role together. The old password must then fail for
        // API sign-in.
        var edited = await api.Client.PostAsJsonAsync("/RoleBased/editUser", new { id, username = name, password = "pw2", role = "GroupAdmin" });
        Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
        var user = await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getuserbyid?id={id}");
        Assert.Equal(name, user.GetProperty("username").GetString());
        Assert.Equal("GroupAdmin", user.GetProperty("role").GetString());
        Assert.Null(await api.SignIn(name, "pw1"));
        Assert.NotNull(await api.SignIn(name, "pw2"));
        // A wrong password at the extender answers 400, like an unknown user. The right one still
        // answers 409 because the user is in no group holding 101.
        Assert.Equal(HttpStatusCode.BadRequest, (await ExtenderLogin(101, name, "pw1")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await ExtenderLogin(101, name, "pw2")).StatusCode);
        var users = await api.Client.GetFromJsonAsync<List<JsonElement>>("/RoleBased/getusers");
        Assert.Contains(users, x => x.GetProperty("id").GetInt64() == id);

        // After removal the user is unknown everywhere: 404 by id, no token, and 400 at the
        // extender.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/RoleBased/removeuserbyid?id={id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/RoleBased/getuserbyid?id={id}")).StatusCode);
        Assert.Null(await api.SignIn(name, "pw2"));
        Assert.Equal(HttpStatusCode.BadRequest, (await ExtenderLogin(101, name, "pw2")).StatusCode);
    }

    [Fact]
    public async Task AdminManagesAGroupItsUsersAndExtenders()
    {
        long groupId = await CreateGroup();
        string name = "member-" + Guid.NewGuid().ToString("N")[..8];
        long userId = await CreateUser(api.Client, name, "Viewer");
        try
        {
            string newName = "renamed-" + Guid.NewGuid().ToString("N")[..8];
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync($"/RoleBased/editGroup?id={groupId}&newName={newName}", null)).StatusCode);
            // newAccess=true is what makes the group viewOnly, as the later getgroupbyid check
            // shows.
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync($"/RoleBased/editGroupAccess?id={groupId}&newAccess=true", null)).StatusCode);
            for (int i = 0; i < 2; i++) // assigning again changes nothing
            {
                Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsJsonAsync("/RoleBased/assignuserstogroup", new { userIDs = new[] { userId }, groupID = groupId })).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { extenderIDs = new[] { 101 }, groupID = groupId })).StatusCode);
            }

            var group = await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getgroupbyid?id={groupId}");
            Assert.Equal(newName, group.GetProperty("name").GetString());
            Assert.True(group.GetProperty("viewOnly").GetBoolean());
            Assert.Equal([userId], group.GetProperty("userIDs").EnumerateArray().Select(x => x.GetInt64()));
            Assert.Equal([101UL], group.GetProperty("extenderIDs").EnumerateArray().Select(x => x.GetUInt64()));
            var groups = await api.Client.GetFromJsonAsync<List<JsonElement>>("/RoleBased/getgroups");
            Assert.Contains(groups, x => x.GetProperty("id").GetInt64() == groupId && x.GetProperty("name").GetString() == newName);
            // This info lists the groups holding 101 by name, so it must show the new name.
            var deleteInfo = await api.Client.GetFromJsonAsync<JsonElement>("/Extenders/getdeleteextenderinfo?id=101");
            Assert.Contains(newName, deleteInfo.GetProperty("groupNamesList").EnumerateArray().Select(x => x.GetString()));

            var member = api.ClientFor(await api.SignIn(name, "pw"));
            // The member sees only its group's 101, while the admin's list also includes 201,
            // which is in none of the member's groups.
            Assert.Equal(["101"], await member.GetFromJsonAsync<List<string>>("/Extenders/getextendersforuser"));
            Assert.Contains("201", await api.Client.GetFromJsonAsync<List<string>>("/Extenders/getextendersforuser"));
            // Login succeeds at 101, which is in the member's group, and answers 409 at 102, which
            // the group doesn't hold.
            Assert.Equal(HttpStatusCode.OK, (await ExtenderLogin(101, name, "pw")).StatusCode);
            await api.Client.PostAsync("/Extenders/extenderLogout?id=101", null);
            Assert.Equal(HttpStatusCode.Conflict, (await ExtenderLogin(102, name, "pw")).StatusCode);

            // Removing 101 from the group empties the member's list, and login at 101 becomes a
            // conflict again.
            Assert.Equal(HttpStatusCode.OK, (await Delete("/RoleBased/removeextendersfromgroup", new { extenderIDs = new[] { 101 }, groupID = groupId })).StatusCode);
            Assert.Empty(await member.GetFromJsonAsync<List<string>>("/Extenders/getextendersforuser"));
            Assert.Equal(HttpStatusCode.Conflict, (await ExtenderLogin(101, name, "pw")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Delete("/RoleBased/removeusersfromgroup", new { userIDs = new[] { userId }, groupID = groupId })).StatusCode);
            group = await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getgroupbyid?id={groupId}");
            Assert.Empty(group.GetProperty("userIDs").EnumerateArray());
            Assert.Empty(group.GetProperty("extenderIDs").EnumerateArray());

            Assert.Equal(HttpStatusCode.OK, (await api.Client.DeleteAsync($"/RoleBased/removegroupbyid?id={groupId}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync($"/RoleBased/getgroupbyid?id={groupId}")).StatusCode);
        }
        finally
        {
            // Repeats the deletes so leftovers go even when an assert failed. After a normal run
            // they act on ids already removed, and their answers are ignored.
            await api.Client.DeleteAsync($"/RoleBased/removegroupbyid?id={groupId}");
            await api.Client.DeleteAsync($"/RoleBased/removeuserbyid?id={userId}");
        }
    }

    [Fact]
    public async Task TakenNamesAdminProtectionGroupAdminFilterAndMultiheadMembers()
    {
        long groupId = await CreateGroup();
        string groupName = (await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getgroupbyid?id={groupId}")).GetProperty("name").GetString();
        string tag = Guid.NewGuid().ToString("N")[..8];
        long groupAdminId = await CreateUser(api.Client, "ga-" + tag, "GroupAdmin");
        long outsiderId = await CreateUser(api.Client, "out-" + tag, "Viewer");
        // Starts at 0 so the cleanup loop can run even if the viewer was never created; the
        // removal answer for that id is ignored.
        long viewerId = 0;
        string mhName = "mh-" + tag;
        try
        {
            // names taken
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name = groupName, viewOnly = false })).StatusCode);
            // The name differs from "out-" plus the tag only in letter case and is still refused,
            // so usernames compare without regard to case.
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.PostAsJsonAsync("/RoleBased/createuser", new { username = "OUT-" + tag, password = "pw", role = "Viewer" })).StatusCode);

            // admin can't lose its role nor be removed
            var users = await api.Client.GetFromJsonAsync<List<JsonElement>>("/RoleBased/getusers");
            long adminId = users.Single(x => x.GetProperty("username").GetString() == "admin").GetProperty("id").GetInt64();
            // Changing admin's role and removing admin both answer 405, and the role afterwards is
            // still UniversalAdmin.
            Assert.Equal(405, (int)(await api.Client.PostAsJsonAsync("/RoleBased/editUser", new { id = adminId, username = "admin", role = "Viewer" })).StatusCode);
            Assert.Equal(405, (int)(await api.Client.DeleteAsync($"/RoleBased/removeuserbyid?id={adminId}")).StatusCode);
            Assert.Equal("UniversalAdmin", (await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getuserbyid?id={adminId}")).GetProperty("role").GetString());

            // a group admin in no group sees no users; once in one, its new user joins its group and it sees its group's users only
            var groupAdmin = api.ClientFor(await api.SignIn("ga-" + tag, "pw"));
            Assert.Empty(await groupAdmin.GetFromJsonAsync<List<JsonElement>>("/RoleBased/getusers"));
            await api.Client.PostAsJsonAsync("/RoleBased/assignuserstogroup", new { userIDs = new[] { groupAdminId }, groupID = groupId });
            // The viewer is created by the group admin, not the admin, so it joins the group
            // admin's group. That is why getusers then returns exactly these two ids.
            viewerId = await CreateUser(groupAdmin, "v-" + tag, "Viewer");
            var seen = (await groupAdmin.GetFromJsonAsync<List<JsonElement>>("/RoleBased/getusers")).Select(x => x.GetProperty("id").GetInt64()).Order();
            Assert.Equal(new[] { groupAdminId, viewerId }.Order(), seen);

            // assigning one extender of a multi-head group assigns its members too
            var mh = await api.Client.PostAsJsonAsync("/Extenders/addmultiheadgroup", new { id = "", name = mhName, type = "VideoHub", alignment = 0, extenders = new[] { "102", "103" } });
            Assert.Equal(HttpStatusCode.OK, mh.StatusCode);
            await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { extenderIDs = new[] { 102 }, groupID = groupId });
            var group = await api.Client.GetFromJsonAsync<JsonElement>($"/RoleBased/getgroupbyid?id={groupId}");
            Assert.Equal([102UL, 103UL], group.GetProperty("extenderIDs").EnumerateArray().Select(x => x.GetUInt64()).Order());
            // The viewer can log in at 103 although only 102 was assigned, so the member was
            // really added to the group.
            Assert.Equal(HttpStatusCode.OK, (await ExtenderLogin(103, "v-" + tag, "pw")).StatusCode);
            await api.Client.PostAsync("/Extenders/extenderLogout?id=103", null);
        }
        finally
        {
            // The answer of the add call is not read for an id, so multi-head groups are found by
            // their unique name and removed by each match's id.
            var mhGroups = await api.Client.GetFromJsonAsync<List<JsonElement>>("/Extenders/getmultiheadgroups");
            foreach (var mh in mhGroups.Where(x => x.GetProperty("name").GetString() == mhName))
            {
                await api.Client.PostAsync($"/Extenders/removemultiheadgroup?id={mh.GetProperty("id").GetString()}", null);
            }
            await api.Client.DeleteAsync($"/RoleBased/removegroupbyid?id={groupId}");
            foreach (long id in new[] { groupAdminId, outsiderId, viewerId })
            {
                await api.Client.DeleteAsync($"/RoleBased/removeuserbyid?id={id}");
            }
        }
    }

    /// <summary>
    /// Creates a group that isn't view-only, with a unique name, through the admin client and
    /// returns its id. A status other than 200 fails the test here.
    /// </summary>
    private async Task<long> CreateGroup()
    {
        var response = await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name = "group-" + Guid.NewGuid().ToString("N")[..8], viewOnly = false });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Takes the client so a group admin can create users as well. Every user gets the password pw,
    /// which the tests use to sign in.
    /// </summary>
    private static async Task<long> CreateUser(HttpClient client, string username, string role)
    {
        var response = await client.PostAsJsonAsync("/RoleBased/createuser", new { username, password = "pw", role });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Always sent through the admin client; the user's name and password travel in the body rather
    /// than as a token.
    /// </summary>
    private Task<HttpResponseMessage> ExtenderLogin(ulong extenderId, string userName, string password) =>
        api.Client.PostAsJsonAsync("/Extenders/extenderLogin", new { ExtenderID = extenderId, UserName = userName, Password = password });

    /// <summary>
    /// HttpClient has no DeleteAsync that takes a body, so the request is built by hand with JSON
    /// content.
    /// </summary>
    private Task<HttpResponseMessage> Delete(string url, object body) =>
        api.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(body) });
}
