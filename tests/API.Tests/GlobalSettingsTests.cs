/*
 * Checks the /GlobalSettings endpoints against both the running settings and the JSON file the
 * fixture points KVM__SettingsFile at. The first test posts changed values, reads them back
 * through GET and then parses the file. It then writes the old values back onto
 * GlobalSettings.Current and saves, so the rest of the shared collection sees them unchanged.
 */
using System.Net.Http.Json;
using System.Text.Json;
using KVM.Protocol;

namespace API.Tests;

[Collection("api")]
public class GlobalSettingsTests(ApiFixture api)
{
    [Fact]
    public async Task PostedSettingsShowInGetAndAreSavedToTheFile()
    {
        // The old values go into locals first, because the post changes this same Current object
        // and they are put back on it at the end.
        var saved = GlobalSettings.Current;
        (int? ttl, string domain, string nic, int? loginTtl) = (saved.ExtenderTTL, saved.ActiveDirectoryDomain, saved.NetworkInterfaceName, saved.LoginTTL);
        try
        {
            string newDomain = "domain-" + Guid.NewGuid().ToString("N");
            // LoginTTL is left out of the body, and the GET expects it unchanged, so omitted
            // fields keep their values.
            var post = await api.Client.PostAsJsonAsync("/GlobalSettings", new { extenderTTL = ttl + 1, activeDirectoryDomain = newDomain, networkInterfaceName = "127.0.0.1" });
            post.EnsureSuccessStatusCode();

            var settings = await api.Client.GetFromJsonAsync<JsonElement>("/GlobalSettings");
            Assert.Equal(ttl + 1, settings.GetProperty("extenderTTL").GetInt32());
            Assert.Equal(newDomain, settings.GetProperty("activeDirectoryDomain").GetString());
            Assert.Equal("127.0.0.1", settings.GetProperty("networkInterfaceName").GetString());
            Assert.Equal(loginTtl, settings.GetProperty("loginTTL").GetInt32());

            // the file read at the next start: the interface is kept by its id, not its address
            var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(api.DataDirectory, "globalsettings.json"))).RootElement;
            Assert.Equal(ttl + 1, file.GetProperty("ExtenderTTL").GetInt32());
            Assert.Equal(newDomain, file.GetProperty("ActiveDirectoryDomain").GetString());
            Assert.Equal(UDPWraper.GetInterfaceIDFromIP(System.Net.IPAddress.Loopback), file.GetProperty("NetworkInterfaceName").GetString());
        }
        finally
        {
            (saved.ExtenderTTL, saved.ActiveDirectoryDomain, saved.NetworkInterfaceName) = (ttl, domain, nic);
            // Save writes the restored values to the settings file as well. LoginTTL needs no
            // restore because it was never changed.
            saved.Save();
        }
    }

    [Fact]
    public async Task InterfacesListTheLoopback()
    {
        var interfaces = await api.Client.GetFromJsonAsync<JsonElement>("/GlobalSettings/interfaces");
        Assert.Contains(interfaces.EnumerateArray(), x => x.GetProperty("addresses").EnumerateArray().Any(a => a.GetString() == "127.0.0.1"));
    }
}
