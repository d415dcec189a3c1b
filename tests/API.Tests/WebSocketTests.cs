/*
 * Checks the server's WebSocket endpoint at "ws" through the in-memory test server. Every client's
 * first message has an Event and a Data field, and the Data holds the client's id. Both tests
 * create a group over HTTP to trigger a "GroupCreate" broadcast and then delete it. One test
 * checks that an aborted client's id is given out again and that the remaining client still gets
 * events. The other checks the first message and the group id carried in the event.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace API.Tests;

[Collection("api")]
public class WebSocketTests(ApiFixture api)
{
    /// <summary>
    /// Waits up to 10 seconds for a single receive and parses its bytes as JSON, so a missing
    /// message ends in a cancellation exception instead of a hung test.
    /// </summary>
    private static async Task<JsonElement> Receive(WebSocket socket)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)).RootElement;
    }

    private async Task<WebSocket> Connect()
    {
        return await api.Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(api.Factory.Server.BaseAddress, "ws"), CancellationToken.None);
    }

    [Fact]
    public async Task AClientThatGoesAwayWithoutClosingGivesUpItsPlace()
    {
        using var staying = await Connect();
        await Receive(staying);
        // Abort drops this client without a close handshake, so the server has to notice on its
        // own that the socket is gone.
        var killed = await Connect();
        string killedId = (await Receive(killed)).GetProperty("Data").GetString();
        killed.Abort();

        // the lowest free id goes to the next client: the killed client's, once its place is free
        string id = null;
        // At most 20 tries spaced 100 ms apart. Each probe closes normally, so its own id is freed
        // before the next try.
        for (int i = 0; i < 20 && id != killedId; i++)
        {
            await Task.Delay(100);
            using var next = await Connect();
            id = (await Receive(next)).GetProperty("Data").GetString();
            await next.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        Assert.Equal(killedId, id);

        // The group is created and removed only to cause a broadcast. Reading it on the staying
        // socket shows that the abort did not cut that client off.
        var response = await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name = "ws-" + Guid.NewGuid(), viewOnly = false });
        string groupId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").ToString();
        await api.Client.DeleteAsync("/RoleBased/removegroupbyid?id=" + groupId);
        JsonElement message;
        do
        {
            message = await Receive(staying);
        }
        while (message.GetProperty("Event").GetString() != "GroupCreate");
    }

    [Fact]
    public async Task ClientGetsItsIdThenTheEventsOfChanges()
    {
        // Connects the same way Connect does.
        using var socket = await api.Factory.Server.CreateWebSocketClient().ConnectAsync(new Uri(api.Factory.Server.BaseAddress, "ws"), CancellationToken.None);
        var hello = await Receive(socket);
        Assert.Equal("id", hello.GetProperty("Event").GetString());
        Assert.StartsWith("WebClient", hello.GetProperty("Data").GetString());

        var response = await api.Client.PostAsJsonAsync("/RoleBased/creategroup", new { name = "ws-" + Guid.NewGuid(), viewOnly = false });
        string groupId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").ToString();
        try
        {
            JsonElement message;
            // Other events may arrive first, so they are skipped until GroupCreate shows up.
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
            // Runs even when an assertion fails, so the test group is not left behind.
            await api.Client.DeleteAsync("/RoleBased/removegroupbyid?id=" + groupId);
        }
    }
}
