/*
 * Drives the /Switching endpoints and checks their effects through other endpoints: multicast
 * groups from /Extenders/getMCGroups, extender info, and a scenario that is saved and deleted at
 * once to read view-only flags. The tests use 101 and 102 as sources, 201-203 as destinations and
 * 301 as a gateway, and share them with the other "api" collection classes.
 * AdminConnectsAndDisconnects and UsersConnectOnlyWhatTheirGroupsAllow therefore disconnect
 * 201-203 in finally blocks. Passive and ViewOnly keep only 201-203, so other connections in the
 * data don't disturb the comparisons.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class SwitchingTests(ApiFixture api)
{
    /// <summary>
    /// Disposing the JsonDocument here would invalidate the returned RootElement, which is only
    /// valid while its document lives. A body that isn't JSON throws here.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// GetProperty is case-sensitive, so the PascalCase names used for /Extenders answers must
    /// match exactly, while /Scenario and /Switching answers are read in camelCase.
    /// </summary>
    private async Task<JsonElement> Info(string id) => (await Json(await api.Client.GetAsync("/Extenders/getExtenderInfo?id=" + id))).GetProperty("Info");

    /// <summary>
    /// Takes the group whose ExtenderID is the given local and returns its passives, limited to
    /// 201-203. First throws when the local has no group, so the endpoint is expected to list a
    /// group even when it has no passives, as the Assert.Empty checks need.
    /// </summary>
    private async Task<List<ulong>> Passive(ulong local)
    {
        var groups = (await Json(await api.Client.GetAsync("/Extenders/getMCGroups"))).GetProperty("MCGroups").EnumerateArray();
        return groups.First(x => x.GetProperty("ExtenderID").GetUInt64() == local).GetProperty("PassiveExtenders").EnumerateArray().Select(x => x.GetUInt64()).Where(x => x is 201 or 202 or 203).ToList();
    }

    /// <summary>View only of the connections of the local extender with 201-203, read from a scenario the user saves and deletes again</summary>
    private static async Task<Dictionary<ulong, bool>> ViewOnly(HttpClient client, ulong local)
    {
        string name = "switching-" + Guid.NewGuid();
        // A unique scenario name lets Single find exactly this scenario among any others.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Scenario/saveActualScenario?name=" + name, null)).StatusCode);
        var scenario = (await client.GetFromJsonAsync<JsonElement>("/Scenario/getScenarios")).EnumerateArray().Single(x => x.GetProperty("name").GetString() == name);
        // The scenario is deleted before its connections are read, because the element already
        // fetched is enough and nothing is left behind. The delete's status is not checked.
        await client.PostAsync("/Scenario/deleteScenario?id=" + scenario.GetProperty("id").GetString(), null);
        // ToDictionary throws on a duplicate remote, so each local-remote pair is expected to
        // appear once in a scenario.
        return scenario.GetProperty("connections").EnumerateArray().Where(x => x.GetProperty("localExtenderId").GetUInt64() == local && x.GetProperty("remoteExtenderId").GetUInt64() is 201 or 202 or 203)
            .ToDictionary(x => x.GetProperty("remoteExtenderId").GetUInt64(), x => x.GetProperty("viewOnly").GetBoolean());
    }

    /// <summary>
    /// Every /Switching call goes out with a JSON body. The query-string cases below pass null
    /// here, and it is still posted as JSON content.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string url, object body) => client.PostAsJsonAsync("/Switching/" + url, body);

    [Fact]
    public async Task AdminConnectsAndDisconnects()
    {
        try
        {
            // Connects the video channel of 101 to 201 and 202. The passives are sorted so the
            // check doesn't depend on the order in which the endpoint lists them.
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "connections", new { sourceId = "101", destinationIds = new[] { "201", "202" }, channels = new[] { "Video" } })).StatusCode);
            Assert.Equal([201ul, 202ul], (await Passive(101)).Order());
            Assert.Equal("Server room PC 1", (await Info("201")).GetProperty("VideoPartner").GetString());

            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "connectChannels", new { ExtenderId = "102", Address = "127.0.0.21", Channel = 0 })).StatusCode);
            Assert.Contains(201ul, await Passive(102));
            Assert.DoesNotContain(201ul, await Passive(101));

            // The crossover from 203 to 101 is why 203 later shows among 101's passives, giving
            // the expected [201, 203].
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "connections_crossover", new { sourceId = "203", destinationIds = new[] { "101" } })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "connectVideoSharing", new { sourceId = "102", destinationIds = new[] { "202" } })).StatusCode);
            // Reconnecting 201 with accessMode 1 makes that link view-only. The crossover link to
            // 203 stays false, and 202 is missing from 101's map because video sharing moved it to
            // 102, where it is view-only.
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "connections", new { sourceId = "101", destinationIds = new[] { "201" }, accessMode = 1 })).StatusCode);
            Assert.Equal(new Dictionary<ulong, bool> { [201] = true, [203] = false }, await ViewOnly(api.Client, 101));
            Assert.True((await ViewOnly(api.Client, 102))[202]);

            // with a source, only the connections with that source end
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "disconnect", new { sourceId = "102", destinationIds = new[] { "201", "202", "203" } })).StatusCode);
            Assert.Empty(await Passive(102));
            Assert.Equal([201ul, 203ul], (await Passive(101)).Order());
            // Without a source, every connection to the listed destinations ends, whichever local
            // holds it.
            Assert.Equal(HttpStatusCode.OK, (await Post(api.Client, "disconnect", new { destinationIds = new[] { "201", "202", "203" } })).StatusCode);
            Assert.Empty((await Passive(101)).Concat(await Passive(102)));
            // When nothing is connected, the info reports VideoPartner as JSON null rather than
            // omitting it; GetProperty would throw on a missing property.
            Assert.Equal(JsonValueKind.Null, (await Info("201")).GetProperty("VideoPartner").ValueKind);
        }
        finally
        {
            // Runs even after a failed assert, so later tests start with 201-203 free; its answer
            // is ignored.
            await Post(api.Client, "disconnect", new { destinationIds = new[] { "201", "202", "203" } });
        }
    }

    [Fact]
    public async Task PreviewAsksActiveLocalExtenders()
    {
        // A POST to /Switching with no body returns local extender ids. Superset allows more than
        // 101 and 102, but 104 and the remote 201 must be absent.
        var ids = await (await api.Client.PostAsync("/Switching", null)).Content.ReadFromJsonAsync<List<string>>();
        Assert.Superset(new HashSet<string> { "101", "102" }, ids.ToHashSet());
        Assert.DoesNotContain("104", ids);
        Assert.DoesNotContain("201", ids);
    }

    [Fact]
    public async Task MgsConfigurationIsCreatedChangedAndDeleted()
    {
        string name = "mgs-" + Guid.NewGuid();
        // Two monitors side by side: 102 starts at X 1920, exactly the width of 101, which gives a
        // 3840 by 1080 layout.
        var monitors = new[] { new { ExtenderId = "101", X = 0, Y = 0, Width = 1920, Height = 1080 }, new { ExtenderId = "102", X = 1920, Y = 0, Width = 1920, Height = 1080 } };
        // An empty mgsId creates a new configuration. The body of the answer is its id as plain
        // text, and the rest of the test uses that id as the key.
        string id = await (await api.Client.PostAsJsonAsync("/Switching/mgs?mgsId=&name=" + name, monitors)).Content.ReadAsStringAsync();
        try
        {
            var saved = (await api.Client.GetFromJsonAsync<JsonElement>("/Switching/get_mgs_config")).EnumerateArray().Single(x => x.GetProperty("guid").GetString() == id);
            Assert.Equal(name, saved.GetProperty("name").GetString());
            Assert.Equal([101ul, 102ul], saved.GetProperty("virtualMonitors").EnumerateArray().Select(x => x.GetProperty("extenderId").GetUInt64()).Order());
            // The same configuration must also show under /Extenders/getMSGConfigs, which uses
            // PascalCase Guid and ExtenderId.
            var listed = (await Json(await api.Client.GetAsync("/Extenders/getMSGConfigs"))).EnumerateArray().Single(x => x.GetProperty("Guid").GetString() == id);
            Assert.Equal([101ul, 102ul], listed.GetProperty("Extenders").EnumerateArray().Select(x => x.GetProperty("ExtenderId").GetUInt64()).Order());

            // Posting with an existing id replaces the configuration rather than adding one: the
            // id returned is the same, the name changes, and only the 102 monitor remains.
            var response = await api.Client.PostAsJsonAsync($"/Switching/mgs?mgsId={id}&name={name}-2", new[] { monitors[1] });
            Assert.Equal(id, await response.Content.ReadAsStringAsync());
            saved = (await api.Client.GetFromJsonAsync<JsonElement>("/Switching/get_mgs_config")).EnumerateArray().Single(x => x.GetProperty("guid").GetString() == id);
            Assert.Equal(name + "-2", saved.GetProperty("name").GetString());
            Assert.Equal(102ul, saved.GetProperty("virtualMonitors").EnumerateArray().Single().GetProperty("extenderId").GetUInt64());

            // The status of this connection is not checked. It only gives
            // disconnectAllVirtualMonitors something on 102 to clear.
            await Post(api.Client, "connections", new { sourceId = "102", destinationIds = new[] { "202" } });
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/disconnectAllVirtualMonitors?extenderID=102", null)).StatusCode);
            Assert.Empty(await Passive(102));
        }
        finally
        {
            // The delete in finally is asserted, so a failure here replaces any exception from the
            // try block.
            Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/delete_mgs_config?mgsId=" + id, null)).StatusCode);
        }
        // The raw JSON text is searched for the id, so it must be gone from every field. A second
        // delete of the same id answers 404.
        Assert.DoesNotContain(id, (await api.Client.GetStringAsync("/Switching/get_mgs_config")));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Switching/delete_mgs_config?mgsId=" + id, null)).StatusCode);
    }

    [Fact]
    public async Task ScalableConfigurationsAreListedRenamedAppliedAndDeleted()
    {
        // Posts with no body and returns the list of configurations for the given extender.
        async Task<JsonElement> Configs(string id) => await (await api.Client.PostAsync("/Switching/getScalableConfigs?extenderId=" + id, null)).Content.ReadFromJsonAsync<JsonElement>();

        // 201 is expected to start with exactly the indexes 0 and 1, in that order.
        Assert.Equal([0, 1], (await Configs("201")).EnumerateArray().Select(x => x.GetProperty("index").GetInt32()));
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/renameScalableConfig?ExtenderId=101&Index=1&Name=Renamed", null)).StatusCode);
        Assert.Equal("Renamed", (await Configs("101")).EnumerateArray().Single(x => x.GetProperty("index").GetInt32() == 1).GetProperty("name").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/applyScalabeConfiguration?extenderId=101&index=1", null)).StatusCode);
        Assert.Equal(1, (await Info("101")).GetProperty("ActiveScalableConfiguration").GetInt32());

        // Deleting the active configuration 1 also resets ActiveScalableConfiguration of 101 to
        // -1. The deletion is not undone afterwards.
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/deleteScalabeConfiguration?extenderId=101&index=1", null)).StatusCode);
        Assert.DoesNotContain(1, (await Configs("101")).EnumerateArray().Select(x => x.GetProperty("index").GetInt32()));
        Assert.Equal(-1, (await Info("101")).GetProperty("ActiveScalableConfiguration").GetInt32());
        // A second delete of the same index answers 404, and so does applying index 7, which 201
        // doesn't have.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Switching/deleteScalabeConfiguration?extenderId=101&index=1", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Switching/applyScalabeConfiguration?extenderId=201&index=7", null)).StatusCode);
    }

    [Fact]
    public async Task GatewayConnectsToVirtualMachine()
    {
        // A unique machine name. Connecting 301 shows it in the info, disconnecting by name sets
        // it to null, and a second disconnect finds nothing.
        string vm = "vm-" + Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync($"/Switching/connectGwToVirtualMachine?extenderID=301&virtualMachineName={vm}", null)).StatusCode);
        Assert.Equal(vm, (await Info("301")).GetProperty("VirtualMachine").GetString());

        Assert.Equal(HttpStatusCode.OK, (await api.Client.PostAsync("/Switching/disconnectGwAndVirtualMachine?virtualMachineName=" + vm, null)).StatusCode);
        Assert.Equal(JsonValueKind.Null, (await Info("301")).GetProperty("VirtualMachine").ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsync("/Switching/disconnectGwAndVirtualMachine?virtualMachineName=" + vm, null)).StatusCode);
    }

    /// <summary>
    /// Posts to a /RoleBased create endpoint and returns the id field of the answer as a long.
    /// </summary>
    private async Task<long> Create(string url, object body) => (await Json(await api.Client.PostAsJsonAsync("/RoleBased/" + url, body))).GetProperty("id").GetInt64();

    [Fact]
    public async Task UsersConnectOnlyWhatTheirGroupsAllow()
    {
        string suffix = Guid.NewGuid().ToString("N");
        // The full group holds 102 and 202 with viewOnly false. The view group holds 102, 202 and
        // 203 with viewOnly true. The group admin is in both groups, and the viewer is in full
        // only.
        long full = await Create("creategroup", new { name = "full-" + suffix, viewOnly = false });
        long view = await Create("creategroup", new { name = "view-" + suffix, viewOnly = true });
        await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { ExtenderIDs = new[] { 102, 202 }, GroupID = full });
        await api.Client.PostAsJsonAsync("/RoleBased/assignextenderstogroup", new { ExtenderIDs = new[] { 102, 202, 203 }, GroupID = view });
        long groupAdmin = await Create("createuser", new { username = "ga-" + suffix, password = "pw", role = "GroupAdmin" });
        long viewer = await Create("createuser", new { username = "vi-" + suffix, password = "pw", role = "Viewer" });
        await api.Client.PostAsJsonAsync("/RoleBased/assignuserstogroup", new { UserIDs = new[] { groupAdmin }, GroupID = full });
        await api.Client.PostAsJsonAsync("/RoleBased/assignuserstogroup", new { UserIDs = new[] { groupAdmin }, GroupID = view });
        await api.Client.PostAsJsonAsync("/RoleBased/assignuserstogroup", new { UserIDs = new[] { viewer }, GroupID = full });
        var ga = api.ClientFor(await api.SignIn("ga-" + suffix, "pw"));
        var vi = api.ClientFor(await api.SignIn("vi-" + suffix, "pw"));
        try
        {
            // 201 is in none of its groups: nothing is connected, not even the allowed 202
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(ga, "connections", new { sourceId = "102", destinationIds = new[] { "202", "201" } })).StatusCode);
            Assert.Empty(await Passive(102));
            // The viewer's only group, full, doesn't hold 203, so the whole request is refused.
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(vi, "connections", new { sourceId = "102", destinationIds = new[] { "203" } })).StatusCode);

            // 202 is in both of the group admin's groups, and the expected false shows that full
            // access wins. 203 is only in the view group, so its link is view-only.
            Assert.Equal(HttpStatusCode.OK, (await Post(ga, "connections", new { sourceId = "102", destinationIds = new[] { "202", "203" } })).StatusCode);
            Assert.Equal(new Dictionary<ulong, bool> { [202] = false, [203] = true }, await ViewOnly(ga, 102));

            // The viewer is in the full group only, yet its link to 202 is view-only, so the
            // Viewer role alone makes the connection view-only.
            Assert.Equal(HttpStatusCode.OK, (await Post(vi, "connections", new { sourceId = "102", destinationIds = new[] { "202" } })).StatusCode);
            Assert.True((await ViewOnly(vi, 102))[202]);
        }
        finally
        {
            // Only the connections are undone. The groups and users created above stay in the
            // database.
            await Post(api.Client, "disconnect", new { destinationIds = new[] { "202", "203" } });
        }
    }

    [Fact]
    public async Task UnknownIdsAnswer404AndWrongKinds400()
    {
        var cases = new (string Url, object Body, HttpStatusCode Expected)[]
        {
            ("connections", new { sourceId = "999", destinationIds = new[] { "201" } }, HttpStatusCode.NotFound),
            ("connections", new { sourceId = "101", destinationIds = new[] { "999" } }, HttpStatusCode.NotFound),
            ("connections", new { sourceId = "201", destinationIds = new[] { "101" } }, HttpStatusCode.BadRequest),
            ("connections", new { sourceId = "101", destinationIds = new[] { "102" } }, HttpStatusCode.BadRequest),
            ("disconnect", new { destinationIds = new[] { "999" } }, HttpStatusCode.NotFound),
            ("connectChannels", new { ExtenderId = "999", Address = "127.0.0.21", Channel = 0 }, HttpStatusCode.NotFound),
            ("connectChannels", new { ExtenderId = "101", Address = "127.0.0.99", Channel = 0 }, HttpStatusCode.NotFound),
            ("connectChannels", new { ExtenderId = "101", Address = "127.0.0.12", Channel = 0 }, HttpStatusCode.BadRequest),
            ("connectChannels", new { ExtenderId = "101", Address = "nonsense", Channel = 0 }, HttpStatusCode.BadRequest),
            ("mgs?name=x", new[] { new { ExtenderId = "999" } }, HttpStatusCode.NotFound),
            ($"mgs?mgsId={Guid.NewGuid()}&name=x", new[] { new { ExtenderId = "101" } }, HttpStatusCode.NotFound),
            ("delete_mgs_config?mgsId=" + Guid.NewGuid(), null, HttpStatusCode.NotFound),
            ("delete_mgs_config?mgsId=x", null, HttpStatusCode.BadRequest),
            ("disconnectAllVirtualMonitors?extenderID=999", null, HttpStatusCode.NotFound),
            ("connectGwToVirtualMachine?extenderID=999&virtualMachineName=x", null, HttpStatusCode.NotFound),
            ("connectGwToVirtualMachine?extenderID=201&virtualMachineName=x", null, HttpStatusCode.BadRequest),
            ("getScalableConfigs?extenderId=999", null, HttpStatusCode.NotFound),
            ("renameScalableConfig?ExtenderId=999&Index=0&Name=x", null, HttpStatusCode.NotFound),
        };
        foreach (var (url, body, expected) in cases)
        {
            // The url is the assert message, so a failure names the case that broke.
            Assert.True(expected == (await Post(api.Client, url, body)).StatusCode, url);
        }
    }
}
