using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class WebSocketTests(ApiFixture api)
{
    private static async Task<JsonElement> Receive(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
    }

    [Fact]
    public async Task ClientGetsItsIdThenTheEventsOfChanges()
    {
        using var socket = await api.Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(api.Factory.Server.BaseAddress, "ws"), CancellationToken.None);
        var hello = await Receive(socket);
        Assert.Equal("id", hello.GetProperty("Event").GetString());
        Assert.StartsWith("WebClient", hello.GetProperty("Data").GetString());

        var response = await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name = "ws-" + Guid.NewGuid(), viewOnly = false });
        string groupId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").ToString();
        try
        {
            JsonElement message;
            do
            {
                message = await Receive(socket);
            }
            while (message.GetProperty("Event").GetString() != "GroupCreate");
            Assert.Equal("GroupCreate", message.GetProperty("Event").GetString());
            Assert.Equal(groupId, message.GetProperty("Data").GetProperty("GroupId").GetString());
        }
        finally
        {
            await api.Client.DeleteAsync("/RoleBased/removegroupbyid?id=" + groupId);
        }
    }
}
