using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using KVM.Protocol;

namespace API.Tests;

[Collection("api")]
public class AdvancedModeTests(ApiFixture api)
{
    private static bool IsDestination(JsonElement report, string ip) =>
        report.GetProperty("extenderId").GetString() == "101" && report.GetProperty("request").GetString() == "Destination"
        && report.GetProperty("value").GetProperty("ip").GetString() == ip && report.GetProperty("value").GetProperty("channel").GetString() == "Video";

    [Fact]
    public async Task SetDestinationIsReadBackAndInformed()
    {
        bool before = GlobalSettings.Current.APIAdvancedMode;
        GlobalSettings.Current.APIAdvancedMode = true;
        try
        {
            var set = new { Id = "101", Dest_Ip = "127.0.0.21", Channel = "0" };
            (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", set)).EnsureSuccessStatusCode();
            (await api.Client.GetAsync("/GetRequest/destination?id=101")).EnsureSuccessStatusCode();

            var responses = await api.Client.GetFromJsonAsync<JsonElement>("/Response");
            Assert.Contains(responses.EnumerateArray(), x => IsDestination(x, "127.0.0.21"));
            var informs = await api.Client.GetFromJsonAsync<JsonElement>("/InformRequest");
            Assert.Contains(informs.EnumerateArray(), x => IsDestination(x, "127.0.0.21"));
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
            GlobalSettings.Current.APIAdvancedMode = false;
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", new { Id = "101", Dest_Ip = "127.0.0.21", Channel = "0" })).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/GetRequest/destination?id=101")).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/Response")).StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, (await api.Client.GetAsync("/InformRequest")).StatusCode);

            GlobalSettings.Current.APIAdvancedMode = true;
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.PostAsJsonAsync("/SetRequest/set_request_destination", new { Id = "999", Dest_Ip = "127.0.0.21", Channel = "0" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.Client.GetAsync("/GetRequest/destination?id=999")).StatusCode);
        }
        finally
        {
            GlobalSettings.Current.APIAdvancedMode = before;
        }
    }
}
