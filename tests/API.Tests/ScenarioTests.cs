/*
 * Tests scenarios: sets of connections saved under a name, then edited, applied and deleted
 * through /Scenario. Link builds a one-destination video body that is posted both to connect and
 * to disconnect. PassivesOf reads which extenders a local extender's multicast group lists as
 * passive, which is how an applied scenario is observed. The second test shows that a scenario
 * saved by one user is not found by another.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class ScenarioTests(ApiFixture api)
{
    /// <summary>
    /// Video only with accessMode 0. The same object is posted to /Switching/connections and
    /// /Switching/disconnect.
    /// </summary>
    private static object Link(string local, string remote) => new { sourceId = local, destinationIds = new[] { remote }, channels = new[] { "Video" }, accessMode = 0 };

    private async Task<JsonElement?> Scenario(string name)
    {
        var scenarios = await api.Client.GetFromJsonAsync<JsonElement>("/Scenario/getScenarios");
        // The cast lets FirstOrDefault return null when no scenario has the name.
        return scenarios.EnumerateArray().Cast<JsonElement?>().FirstOrDefault(x => x.Value.GetProperty("name").GetString() == name);
    }

    private async Task<List<ulong>> PassivesOf(ulong local)
    {
        var json = JsonDocument.Parse(await api.Client.GetStringAsync("/Extenders/getMCGroups")).RootElement;
        // Single fails the test if the local extender has no multicast group or more than one.
        var group = json.GetProperty("MCGroups").EnumerateArray().Single(x => x.GetProperty("ExtenderID").GetUInt64() == local);
        return group.GetProperty("PassiveExtenders").EnumerateArray().Select(x => x.GetUInt64()).ToList();
    }

    [Fact]
    public async Task SaveEditApplyAndDeleteAScenario()
    {
        // The 101 to 201 link is made, saved and then removed, so the scenario holds it while the
        // live state no longer does.
        string name = "scenario-" + Guid.NewGuid();
        (await api.Client.PostAsJsonAsync("/Switching/connections", Link("101", "201"))).EnsureSuccessStatusCode();
        (await api.Client.PostAsync("/Scenario/saveActualScenario?name=" + name, null)).EnsureSuccessStatusCode();
        (await api.Client.PostAsJsonAsync("/Switching/disconnect", Link("101", "201"))).EnsureSuccessStatusCode();

        var saved = (await Scenario(name)).Value;
        Assert.Contains(saved.GetProperty("connections").EnumerateArray(), x => x.GetProperty("localExtenderId").GetUInt64() == 101 && x.GetProperty("remoteExtenderId").GetUInt64() == 201);
        string id = saved.GetProperty("id").GetString();

        // Keeps the id but replaces the name and the connections with a single video link from 101
        // to 202.
        var edited = new { Id = id, Name = name + "-edited", Connections = new[] { new { LocalExtenderId = 101, RemoteExtenderId = 202, Channels = "Video", ViewOnly = false } } };
        (await api.Client.PostAsJsonAsync("/Scenario/saveSubScenario", edited)).EnsureSuccessStatusCode();
        // The rename replaced the old name instead of adding a second scenario, and the id is
        // kept.
        Assert.Null(await Scenario(name));
        Assert.Equal(id, (await Scenario(name + "-edited")).Value.GetProperty("id").GetString());

        Assert.DoesNotContain(202UL, await PassivesOf(101));
        (await api.Client.PostAsync("/Scenario/applyScenario?id=" + id, null)).EnsureSuccessStatusCode();
        // The passives are read before the link made by applying is undone, so the checks run on
        // the state the apply produced.
        var passives = await PassivesOf(101);
        (await api.Client.PostAsJsonAsync("/Switching/disconnect", Link("101", "202"))).EnsureSuccessStatusCode();
        Assert.Contains(202UL, passives);
        // 201 is absent from the edited scenario, so applying does not connect it.
        Assert.DoesNotContain(201UL, passives);

        (await api.Client.PostAsync("/Scenario/deleteScenario?id=" + id, null)).EnsureSuccessStatusCode();
        Assert.Null(await Scenario(name + "-edited"));
    }

    [Fact]
    public async Task UnknownScenarioAndAnotherUsersScenarioAreNotFound()
    {
        string id = Guid.NewGuid().ToString();
        // A random id matches no scenario, so apply and delete answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Scenario/applyScenario?id=" + id, null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Scenario/deleteScenario?id=" + id, null)).StatusCode);

        string name = "scenario-" + Guid.NewGuid();
        (await api.Client.PostAsync("/Scenario/saveActualScenario?name=" + name, null)).EnsureSuccessStatusCode();
        id = (await Scenario(name)).Value.GetProperty("id").GetString();
        // The scenario id makes the user name unique.
        var created = await api.Client.PostAsJsonAsync("/RoleBased/createuser", new { username = "op-" + id, password = "pw", role = "Viewer" });
        long userId = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        try
        {
            var other = api.ClientFor(await api.SignIn("op-" + id, "pw"));
            // Another user gets 404 for apply, delete and rename of the admin's scenario, as if it
            // did not exist.
            Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync("/Scenario/applyScenario?id=" + id, null)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync("/Scenario/deleteScenario?id=" + id, null)).StatusCode);
            var renamed = new { Id = id, Name = "taken", Connections = new object[0] };
            Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsJsonAsync("/Scenario/saveSubScenario", renamed)).StatusCode);
            // The refused rename to "taken" left the scenario under its name.
            Assert.NotNull(await Scenario(name));
        }
        finally
        {
            // The admin deletes the scenario and the user, even if a check above failed.
            await api.Client.PostAsync("/Scenario/deleteScenario?id=" + id, null);
            await api.Client.DeleteAsync($"/RoleBased/removeuserbyid?id={userId}");
        }
    }
}
