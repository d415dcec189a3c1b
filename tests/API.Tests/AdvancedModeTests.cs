/*
 * Checks the API's advanced-mode endpoints: set requests go to extenders, get requests put answers
 * on /Response, and state changes show up on /InformRequest. Each test saves the static
 * GlobalSettings.Current.APIAdvancedMode, switches it, and restores it in finally. The server sees
 * the switch at once, as the Conflict answers in the last test show. Reports are read back as JSON
 * and matched on extenderId, request and value.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using KVM.Protocol;

namespace API.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another and shares the ApiFixture among them,
/// so flipping the static flag here cannot race with another test in the collection.
/// </summary>
[Collection("api")]
public class AdvancedModeTests(ApiFixture api)
{
    /// <summary>
    /// Channel "0" is sent in the set request but "Video" is expected here, so the API reports
    /// channel 0 by that name.
    /// </summary>
    private static bool IsDestination(JsonElement report, string ip) =>
        report.GetProperty("extenderId").GetString() == "101" && report.GetProperty("request").GetString() == "Destination"
        && report.GetProperty("value").GetProperty("ip").GetString() == ip && report.GetProperty("value").GetProperty("channel").GetString() == "Video";

    [Fact]
    public async Task SetDestinationIsReadBackAndInformed()
    {
        // The flag is static, so leaving it changed would alter later tests; the finally block
        // restores it.
        bool before = GlobalSettings.Current.APIAdvancedMode;
        GlobalSettings.Current.APIAdvancedMode = true;
        try
        {
            var set = new { Id = "101", Dest_Ip = "127.0.0.21", Channel = "0" };
            (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", set)).EnsureSuccessStatusCode();
            (await api.Client.GetAsync("/GetRequest/destination?id=101")).EnsureSuccessStatusCode();

            // Contains is used rather than an exact list, because either queue may still hold
            // reports left by other tests.
            var responses = await api.Client.GetFromJsonAsync<JsonElement>("/Response");
            Assert.Contains(responses.EnumerateArray(), x => IsDestination(x, "127.0.0.21"));
            var informs = await api.Client.GetFromJsonAsync<JsonElement>("/InformRequest");
            Assert.Contains(informs.EnumerateArray(), x => IsDestination(x, "127.0.0.21"));

            // Only the status code of the MVC setup is checked; nothing is read back.
            var mvc = new { Id = "101", VideoIp = "127.0.0.21", Usb_Dest_Ip = "127.0.0.22" };
            (await api.Client.PostAsJsonAsync("/SetRequest/set_request_mvc_setup", mvc)).EnsureSuccessStatusCode();
        }
        finally
        {
            GlobalSettings.Current.APIAdvancedMode = before;
        }
    }

    [Fact]
    public async Task ReportsKeepTheStateOfTheirTimeAndALoginShowsInTheStatus()
    {
        bool before = GlobalSettings.Current.APIAdvancedMode;
        GlobalSettings.Current.APIAdvancedMode = true;
        try
        {
            // Reading both queues first and discarding the result empties them, as the exact
            // sequences asserted below require.
            await api.Client.GetAsync("/Response");
            await api.Client.GetAsync("/InformRequest");
            foreach (string brightness in new[] { "60", "80" })
            {
                (await api.Client.PostAsJsonAsync("/SetRequest/set_request_setting", new { Id = "203", Key = "Brightness", Int = brightness })).EnsureSuccessStatusCode();
                (await api.Client.GetAsync("/GetRequest/get_request_Setting?id=203")).EnsureSuccessStatusCode();
            }
            foreach (bool isLoggedIn in new[] { true, false })
            {
                (await api.Client.PostAsJsonAsync("/SetRequest/set_request_login", new { Id = "201", IsLoggedIn = isLoggedIn, Username = "operator7" })).EnsureSuccessStatusCode();
                (await api.Client.GetAsync("/GetRequest/status?id=201")).EnsureSuccessStatusCode();
            }

            // ToList because the responses are filtered twice, once for Setting and once for
            // Status.
            var responses = (await api.Client.GetFromJsonAsync<JsonElement>("/Response")).EnumerateArray().ToList();
            var informs = (await api.Client.GetFromJsonAsync<JsonElement>("/InformRequest")).EnumerateArray();
            // Brightness is sent as the string "60" but read back as the number 60. The order 60
            // then 80 shows that each report keeps the value current at its own get, not the
            // latest one.
            Assert.Equal([60, 80], responses.Where(x => x.GetProperty("request").GetString() == "Setting").Select(x => x.GetProperty("value").GetProperty("Brightness").GetInt32()));
            Assert.Equal([60, 80], informs.Where(x => x.GetProperty("request").GetString() == "Setting").Select(x => x.GetProperty("value").GetProperty("Brightness").GetInt32()));
            // Login true, then false, gives operator7 in the first status report and a null user
            // in the second.
            Assert.Equal(["operator7", null], responses.Where(x => x.GetProperty("request").GetString() == "Status").Select(x => x.GetProperty("value").GetProperty("loggedInUser").GetString()));
        }
        finally
        {
            GlobalSettings.Current.APIAdvancedMode = before;
        }
    }

    [Fact]
    public async Task RequestsNeedAdvancedModeAndAKnownExtender()
    {
        bool before = GlobalSettings.Current.APIAdvancedMode;
        try
        {
            // With advanced mode off, set, get and both queue reads are all refused with 409
            // Conflict.
            GlobalSettings.Current.APIAdvancedMode = false;
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", new { Id = "101", Dest_Ip = "127.0.0.21", Channel = "0" })).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/GetRequest/destination?id=101")).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/Response")).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/InformRequest")).StatusCode);

            GlobalSettings.Current.APIAdvancedMode = true;
            // A setting request without Int answers 500; the test fixes this behaviour as it
            // stands.
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Client.PostAsJsonAsync("/SetRequest/set_request_setting", new { Id = "203", Key = "Brightness" })).StatusCode);
            // An extender id the system does not know, here 999, gives 404 for both set and get.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", new { Id = "999", Dest_Ip = "127.0.0.21", Channel = "0" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/GetRequest/destination?id=999")).StatusCode);
        }
        finally
        {
            GlobalSettings.Current.APIAdvancedMode = before;
        }
    }
}
