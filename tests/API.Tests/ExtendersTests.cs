/*
 * Exercises the /Extenders endpoints through the admin client of the shared "api" fixture. Every
 * test sees and changes the same database and extender state as the other test classes. Json
 * insists on a 200 status before parsing. Props and Prop read values back through
 * getExtenderProperties, so each change is checked by a second request and not by its own
 * response. Tests that change settings, groups or users undo the change at the end or in a finally
 * block, because other tests assert on starting values such as DDC being Auto on extender 101.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static System.Net.HttpStatusCode;

namespace API.Tests;

/// <summary>
/// Joining the "api" collection shares one ApiFixture with the other test classes, and xUnit runs a
/// collection's tests one at a time, so whatever one test leaves behind is what the next one sees.
/// </summary>
[Collection("api")]
public class ExtendersTests(ApiFixture api)
{
    /// <summary>
    /// Asserting the status first makes a refused request fail as a status mismatch rather than as
    /// a JSON parse error on an error body.
    /// </summary>
    private async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.Equal(OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// The url is relative to /Extenders/ and may carry a query, e.g. Get("getExtenderInfo?id=101")
    /// requests /Extenders/getExtenderInfo?id=101.
    /// </summary>
    private async Task<JsonElement> Get(string url) => await Json(await api.Client.GetAsync("/Extenders/" + url));

    /// <summary>The chosen settings of the extender, read through getExtenderProperties</summary>
    private async Task<JsonElement> Props(string id, params string[] names)
    {
        // The names go as the JSON array body. The Settings object can hold more than the names
        // asked for: DatabaseName is read in the first test though only Active and IsRemote were
        // requested.
        return (await Json(await Post("getExtenderProperties?id=" + id, names))).GetProperty("Settings");
    }

    private async Task<JsonElement> Prop(string id, string name) => (await Props(id, name)).GetProperty(name);

    /// <summary>Posts to the url, or to /Extenders/url when it does not start with a slash</summary>
    private Task<HttpResponseMessage> Post(string url, object body = null) => api.Client.PostAsJsonAsync(url.StartsWith('/') ? url : "/Extenders/" + url, body ?? new { });

    /// <summary>
    /// Only the status is kept. Post turns a null body into {}, so endpoints that read only the
    /// query still receive a JSON body.
    /// </summary>
    private async Task<HttpStatusCode> Code(string url, object body = null) => (await Post(url, body)).StatusCode;

    [Fact]
    public async Task ReadsExtendersTheirAddressesInfoPropertiesAndDiagnostics()
    {
        // Ids come back as strings, and 202 must be among the known extenders.
        var ids = await api.Client.GetFromJsonAsync<List<string>>("/Extenders");
        Assert.Contains("202", ids);

        // Each entry pairs extenderID with ip, and extender 202 is expected at 127.0.0.22.
        var ips = await Get("getIpForExtenders");
        Assert.Contains(ips.EnumerateArray(), x => x.GetProperty("extenderID").GetString() == "202" && x.GetProperty("ip").GetString() == "127.0.0.22");

        // One extender's answer carries its DeviceId, an Info block and a Settings block. Here 101
        // is not remote and is named Server room PC 1.
        var info = await Get("getExtenderInfo?id=101");
        Assert.Equal("101", info.GetProperty("DeviceId").GetString());
        Assert.False(info.GetProperty("Info").GetProperty("IsRemote").GetBoolean());
        Assert.Equal("Server room PC 1", info.GetProperty("Settings").GetProperty("Name").GetString());

        var props = await Props("202", "Active", "IsRemote");
        Assert.True(props.GetProperty("Active").GetBoolean() && props.GetProperty("IsRemote").GetBoolean());
        Assert.Equal("Control desk 2", props.GetProperty("DatabaseName").GetString());
        // GetStringAsync compares the raw body with no JSON quotes, so this endpoint is expected
        // to return the bare name as text.
        Assert.Equal("Control desk 2", await api.Client.GetStringAsync("/Extenders/getDataBaseNameById?id=202"));

        // Extender 102 must have a multicast group in 239.1.0.x, while 202, reported remote above,
        // must have no entry at all.
        var mcGroups = (await Get("getMCGroups")).GetProperty("MCGroups");
        Assert.Contains(mcGroups.EnumerateArray(), x => x.GetProperty("ExtenderID").GetUInt64() == 102 && x.GetProperty("IP").GetString().StartsWith("239.1.0."));
        Assert.DoesNotContain(mcGroups.EnumerateArray(), x => x.GetProperty("ExtenderID").GetUInt64() == 202);
    }

    [Fact]
    public async Task ChangesSettingsAndChannelSettingsReachTheWholeMultiheadGroup()
    {
        // Four value kinds are sent in one body: an enum-like string, a bool, a number and a name.
        // Each differs from the value written back afterwards, so a setting that is ignored would
        // fail its check.
        var settings = new Dictionary<string, object> { ["DDC"] = "Off", ["ConnectChanelAudio"] = true, ["ScreenSaverTimeout"] = 30, ["Name"] = "Desk under test" };
        Assert.Equal(OK, (await Post("changesettings?id=201", settings)).StatusCode);
        var props = await Props("201", "DDC", "ConnectChanelAudio", "ScreenSaverTimeout", "Name");
        Assert.Equal("Off", props.GetProperty("DDC").GetString());
        Assert.True(props.GetProperty("ConnectChanelAudio").GetBoolean());
        // The timeout is read back as an unsigned 32-bit number, so the stored 30 must round-trip
        // as a whole number.
        Assert.Equal(30u, props.GetProperty("ScreenSaverTimeout").GetUInt32());
        Assert.Equal("Desk under test", props.GetProperty("Name").GetString());
        // Writes back Auto, false, 0 and Control desk 1 so later tests find those values. Being
        // outside a finally block, this step is skipped when a check above fails.
        await Post("changesettings?id=201", new Dictionary<string, object> { ["DDC"] = "Auto", ["ConnectChanelAudio"] = false, ["ScreenSaverTimeout"] = 0, ["Name"] = "Control desk 1" });

        // The GUID makes the name unique, which lets the group be picked out of a list that can
        // hold groups from other tests.
        string name = "mh-set-" + Guid.NewGuid();
        // An empty id creates a group, whereas a known id edits one. The response is not read, so
        // the id is looked up by name below.
        await Post("addmultiheadgroup", new { id = "", name, type = "ControlHub", alignment = 0, extenders = new[] { "202", "203" } });
        // Single fails the test if no group or more than one group has this name.
        string groupId = (await Get("getmultiheadgroups")).EnumerateArray().Single(x => x.GetProperty("name").GetString() == name).GetProperty("id").GetString();
        try
        {
            // Audio is set on 202 only. The check on 203 proves that a setting change spreads to
            // the other member of the multihead group.
            await Post("changesettings?id=202", new Dictionary<string, bool> { ["ConnectChanelAudio"] = true });
            Assert.True((await Prop("203", "ConnectChanelAudio")).GetBoolean());
        }
        finally
        {
            // Audio is turned off again while the group still exists, so the reset also spreads to
            // 203. Removing the group first would leave 203 with audio on.
            await Post("changesettings?id=202", new Dictionary<string, bool> { ["ConnectChanelAudio"] = false });
            await Post("removemultiheadgroup?id=" + groupId);
        }
    }

    [Fact]
    public async Task BlinksRebootsSendsMessagesAndDeletesOfflineExtenders()
    {
        // Blinking takes extender ids as JSON numbers, unlike the string ids used by the group
        // endpoints.
        await Post("startBlinking", new { extenderIDs = new[] { 101 } });
        Assert.True((await Prop("101", "Blinking")).GetBoolean());
        await Post("stopBlinking", new { extenderIDs = new[] { 101 } });
        Assert.False((await Prop("101", "Blinking")).GetBoolean());

        // Connecting 101 to 201 gives 201 a video partner, so the reboot below has a link to
        // clear.
        await Post("/Switching/connections", new { sourceId = "101", destinationIds = new[] { "201" } });
        Assert.NotEqual(JsonValueKind.Null, (await Prop("201", "VideoPartner")).ValueKind);
        // The response lists the rebooted ids. The following check shows that a reboot drops the
        // video partner.
        var rebooted = await Json(await Post("rebootExtenders", new { extenderIDs = new[] { 201 } }));
        Assert.Equal(201ul, rebooted[0].GetUInt64());
        Assert.Equal(JsonValueKind.Null, (await Prop("201", "VideoPartner")).ValueKind);

        // %20 decodes to spaces, so the stored screen message reads "Service at 6".
        Assert.Equal(OK, await Code("sendMessageToExtender?id=201&message=Service%20at%206"));
        Assert.Equal("Service at 6", (await Prop("201", "ScreenMessage")).GetString());

        string mgsName = "mgs-del-" + Guid.NewGuid();
        // Puts 104 into a new MGS config as one 1920x1080 tile at 0,0. The response body is the
        // new config's id, which is needed to delete it later.
        var mgs = await Post("/Switching/mgs?name=" + mgsName, new[] { new { extenderId = "104", x = 0, y = 0, width = 1920, height = 1080 } });
        string mgsId = await mgs.Content.ReadAsStringAsync();
        // A second holder for 104, a role group, so getdeleteextenderinfo must report both an MGS
        // name and a group name.
        var group = await (await Post("/RoleBased/creategroup", new { name = "del-info-" + Guid.NewGuid(), viewOnly = false })).Content.ReadFromJsonAsync<JsonElement>();
        long groupId = group.GetProperty("id").GetInt64();
        await Post("/RoleBased/assignextenderstogroup", new { extenderIDs = new[] { 104 }, groupID = groupId });

        var deleteInfo = await Get("getdeleteextenderinfo?id=104");
        Assert.Equal(mgsName, deleteInfo.GetProperty("mgsGroupName").GetString());
        // Reading index 0 relies on 104 being in only this one group.
        Assert.Equal(group.GetProperty("name").GetString(), deleteInfo.GetProperty("groupNamesList")[0].GetString());
        var msgConfigs = await Get("getMSGConfigs");
        Assert.Contains(msgConfigs.EnumerateArray(), x => x.GetProperty("Name").GetString() == mgsName && x.GetProperty("Extenders")[0].GetProperty("ExtenderId").GetUInt64() == 104);
        // While an MGS config or group still holds 104, deletion is refused with 409.
        Assert.Equal(Conflict, await Code("deleteById?id=104"));

        await Post("/Switching/delete_mgs_config?mgsId=" + mgsId);
        await api.Client.DeleteAsync("/RoleBased/removegroupbyid?id=" + groupId);
        // 101 is refused with 409 even though this test linked it to nothing. It also survives the
        // offline sweeps below, so it counts as online.
        Assert.Equal(Conflict, await Code("deleteById?id=101"));
        Assert.Equal(OK, await Code("deleteById?id=104"));
        // With remote=false the sweep succeeds but leaves 204 in the list.
        Assert.Equal(OK, await Code("deleteAllOfflineExtenders?remote=false"));
        Assert.Contains("204", await api.Client.GetFromJsonAsync<List<string>>("/Extenders"));
        string mhName = "mh-offline-" + Guid.NewGuid();
        // A multihead group holding 205 shields it. The remote sweep still returns 200, but the
        // group keeps both members and 205 stays listed.
        await Post("addmultiheadgroup", new { id = "", name = mhName, type = "ControlHub", alignment = 0, extenders = new[] { "202", "205" } });
        Assert.Equal(OK, await Code("deleteAllOfflineExtenders?remote=true"));
        var mh = (await Get("getmultiheadgroups")).EnumerateArray().Single(x => x.GetProperty("name").GetString() == mhName);
        Assert.Equal(["202", "205"], mh.GetProperty("extenders").EnumerateArray().Select(x => x.GetString()));
        Assert.Contains("205", await api.Client.GetFromJsonAsync<List<string>>("/Extenders"));
        await Post("removemultiheadgroup?id=" + mh.GetProperty("id").GetString());
        // Once the group is removed, the same sweep deletes 205.
        Assert.Equal(OK, await Code("deleteAllOfflineExtenders?remote=true"));
        var ids = await api.Client.GetFromJsonAsync<List<string>>("/Extenders");
        // 104 (deleted by id), 204 and 205 are gone, while 101 is kept.
        Assert.Empty(ids.Intersect(new[] { "104", "204", "205" }));
        Assert.Contains("101", ids);
    }

    [Fact]
    public async Task LogsUsersInAndOutOnExtenders()
    {
        Assert.Equal(OK, await Code("extenderLogin", new { extenderID = 102, userName = "admin", password = "admin" }));
        Assert.Equal("admin", (await Prop("102", "LoggedInUser")).GetString());
        // After one logout nobody is logged in, so a second logout is refused with 409.
        Assert.Equal(OK, await Code("extenderLogout?id=102"));
        Assert.Equal(JsonValueKind.Null, (await Prop("102", "LoggedInUser")).ValueKind);
        Assert.Equal(Conflict, await Code("extenderLogout?id=102"));
        // A wrong password is a 400, not a 404 or 409.
        Assert.Equal(BadRequest, await Code("extenderLogin", new { extenderID = 102, userName = "admin", password = "wrong" }));

        // The unique name is reused as the role group's name, so both can be told apart from
        // leftovers of other tests.
        string username = "ext-login-" + Guid.NewGuid();
        var user = await (await Post("/RoleBased/createuser", new { username, password = "pw", role = "Viewer" })).Content.ReadFromJsonAsync<JsonElement>();
        var group = await (await Post("/RoleBased/creategroup", new { name = username, viewOnly = false })).Content.ReadFromJsonAsync<JsonElement>();
        long userId = user.GetProperty("id").GetInt64(), groupId = group.GetProperty("id").GetInt64();
        try
        {
            // The user's group holds only extender 101. Login therefore works there and is refused
            // with 409 on 102, which the group does not hold.
            await Post("/RoleBased/assignuserstogroup", new { userIDs = new[] { userId }, groupID = groupId });
            await Post("/RoleBased/assignextenderstogroup", new { extenderIDs = new[] { 101 }, groupID = groupId });
            Assert.Equal(OK, await Code("extenderLogin", new { extenderID = 101, userName = username, password = "pw" }));
            Assert.Equal(Conflict, await Code("extenderLogin", new { extenderID = 102, userName = username, password = "pw" }));
        }
        finally
        {
            // The user is logged out before the group and the user are removed, leaving 101 free
            // for the other login checks.
            await Post("extenderLogout?id=101");
            await api.Client.DeleteAsync("/RoleBased/removegroupbyid?id=" + groupId);
            await api.Client.DeleteAsync("/RoleBased/removeuserbyid?id=" + userId);
        }
    }

    [Fact]
    public async Task UnknownExtenderLongMessageEmptyLoginAndAdvancedModeAreRefused()
    {
        // 999 is not a known extender, and every endpoint, GET and POST alike, answers 404 for it.
        Assert.Equal(NotFound, (await api.Client.GetAsync("/Extenders/getExtenderInfo?id=999")).StatusCode);
        Assert.Equal(NotFound, await Code("getExtenderProperties?id=999", new[] { "Name" }));
        Assert.Equal(NotFound, await Code("changesettings?id=999", new Dictionary<string, string> { ["DDC"] = "Off" }));
        Assert.Equal(NotFound, await Code("sendMessageToExtender?id=999&message=hi"));
        Assert.Equal(NotFound, await Code("extenderLogin", new { extenderID = 999, userName = "admin", password = "admin" }));
        Assert.Equal(NotFound, await Code("extenderLogout?id=999"));

        // 250 characters pass and 251 fail, so the message limit is 250 inclusive.
        Assert.Equal(OK, await Code("sendMessageToExtender?id=201&message=" + new string('a', 250)));
        Assert.Equal(BadRequest, await Code("sendMessageToExtender?id=201&message=" + new string('a', 251)));
        // A missing password or a missing username is a 400.
        Assert.Equal(BadRequest, await Code("extenderLogin", new { extenderID = 102, userName = "admin" }));
        Assert.Equal(BadRequest, await Code("extenderLogin", new { extenderID = 102, password = "admin" }));

        // WebApplicationFactory hosts the API in this same process, so flipping the static
        // settings object switches the running server into advanced mode.
        KVM.Protocol.GlobalSettings.Current.APIAdvancedMode = true;
        try
        {
            Assert.Equal(Conflict, (await api.Client.GetAsync("/Extenders")).StatusCode);
            Assert.Equal(Conflict, (await api.Client.GetAsync("/Extenders/getExtenderInfo?id=101")).StatusCode);
            Assert.Equal(Conflict, await Code("changesettings?id=101", new Dictionary<string, string> { ["DDC"] = "Off" }));
        }
        finally
        {
            // Without this reset, every later /Extenders call in the collection would get 409.
            KVM.Protocol.GlobalSettings.Current.APIAdvancedMode = false;
        }
        // The refused change left DDC at its starting value, Auto.
        Assert.Equal("Auto", (await Prop("101", "DDC")).GetString());
    }
}
