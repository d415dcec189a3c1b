/*
 * Pushes JSON event messages to at most 100 connected web socket clients. The constructor
 * subscribes to redundancy and scenario events. RegisterEvents later hooks the extender
 * collection, and per-extender handlers are attached as extenders are added. Each handler builds a
 * payload and calls InformClients, which wraps it in a SocketMessage; SendAll then sends it to
 * every open socket, one send per socket at a time. AddClient registers a socket under a generated
 * id, sends it that id and keeps draining incoming messages until the socket closes. Redundancy
 * events can stop new clients and abort all current ones.
 */
using API.Interfaces;
using API.WebSockets;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.EventArguments;
using Database;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using API.Services.Payload;
using KVM.Protocol.Classes;

namespace API.Services
{
    /// <summary>
    /// Service for page with web sockets
    /// </summary>
    public class WebSocketService : IWebSocketService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keyed by the "WebClientN" ids from GenerateId. AddClient and DisconnectAllWebSockets
        /// write it, and every broadcast reads a snapshot of it.
        /// </summary>
        private ConcurrentDictionary<string, WebSocket> _clients = new ConcurrentDictionary<string, WebSocket>();

        /// <summary>
        /// One lock for each web socket, as a web socket takes one send at a time.
        /// </summary>
        private readonly ConditionalWeakTable<WebSocket, System.Threading.SemaphoreSlim> _sendLocks = new ConditionalWeakTable<WebSocket, System.Threading.SemaphoreSlim>();

        /// <summary>
        /// Bool to decide whether we want to accept new websocket connections or discard them.
        /// </summary>
        public bool DiscardNewWebSockets = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebSocketService" /> class.
        /// </summary>
        public WebSocketService()
        {
            //subscribe to the KVMStack that we need to inform the clients about
            KvmProtocol.RedundancyStatusChanged += RedundancyChanged;
            KvmExtenderManager.ScenarioManager.ScenarioAdded += ScenarioAdded;
            KvmExtenderManager.ScenarioManager.ScenarioRemoved += ScenarioRemoved;
            KvmExtenderManager.ScenarioManager.ScenarioModified += ScenarioModified;
            // Both sources feed the same handler, so whichever event arrives last decides whether
            // new sockets are accepted.
            InterMangerCom.RedundancyStatusChanged += RedundancyChanged;
        }

        private void RedundancyChanged(object obj, ApiRedundancyChangedEventArgs discardWS)
        {
            // A change that does not disable websockets only re-enables accepting new ones;
            // sockets that were aborted earlier are not restored.
            if (!discardWS.DisableWebsocket)
            {
                DiscardNewWebSockets = false;
                return;
            }
            // The flag is set before the teardown so that AddClient calls arriving during the
            // disconnect return at once.
            DiscardNewWebSockets = true;
            DisconnectAllWebSockets();
        }

        /// <summary>
        /// Adds a client that uses the websocket.
        /// This also starts a loop that waits for messages from the client and discards them.
        /// </summary>
        /// <param name="socket">Websocket to the client</param>
        public async Task AddClient(WebSocket socket)
        {
            // A socket that arrives while discarding is neither registered nor sent anything.
            if (DiscardNewWebSockets)
            {
                return;
            }
            try
            {
                string id = GenerateId();
                // GenerateId returns "-1" when WebClient1 through WebClient100 are all in use. The
                // count check applies the same cap of 100 clients.
                if (_clients.Count >= 100 || id == "-1")
                {
                    _logger.Info("Too many web socket clients");
                    return;
                }
                if (id == null || socket == null)
                {
                    if (id == null) { _logger.Error("Try adding websocket with id null"); }
                    if (socket == null) { _logger.Error("Try adding websocket with socket null"); }
                    return;
                }

                // TryAdd fails if a concurrent AddClient took the same id after GenerateId ran.
                // The exception is logged by the outer catch.
                if (!_clients.TryAdd(id, socket)) { throw new InvalidOperationException("Web socket client id taken: " + id); }
                try
                {
                    // Blocks until the id message has been sent. The socket is already in _clients
                    // at this point, so broadcasts can also reach it.
                    SendClientTheirId(id, socket).Wait();

                    // The loop keeps the socket drained and notices when the socket leaves the
                    // Open state; received messages trigger no action.
                    while (socket.State == WebSocketState.Open)
                    {
                        byte[] buffer = new byte[4096];

                        List<byte> package = new List<byte>();
                        WebSocketReceiveResult result;
                        // Frames are appended until EndOfMessage. For example, a 10,000-byte
                        // message could arrive as reads of 4096, 4096 and 1808 bytes.
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
                            package.AddRange(new ArraySegment<byte>(buffer, 0, result.Count));
                        } while (!result.EndOfMessage);

                        string message = Encoding.ASCII.GetString(package.ToArray());
                    }
                    // If the socket was aborted, this call can throw. The finally block still
                    // removes the id, and the outer catch logs the error.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", System.Threading.CancellationToken.None);
                }
                finally
                {
                    // Runs on both normal exit and exception, which frees the id for GenerateId to
                    // hand out again.
                    _clients.TryRemove(id, out _);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while creating web socket client");
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Send message object to all clients.
        /// This automatically uses the name of the SocketMessage as the Event code.
        /// </summary>
        /// <param name="messagePayload">Event data to send</param>
        public async Task InformClients(IMessagePayload messagePayload)
        {
            // The payload's own Event property is JsonIgnore, so the event name appears only once,
            // at the top level of the message.
            SocketMessage<IMessagePayload> eventMessage = new SocketMessage<IMessagePayload>()
            {
                Event = messagePayload.Event,
                Data = messagePayload
            };
            // SendAll catches and logs all errors, so callers never see send failures. Event
            // handlers call InformClients without awaiting it.
            await SendAll(eventMessage.ToJson());
        }

        /// <summary>
        /// Task to wait until the needed manager are initialized in KVMProtocol and add the CollectionChanged event of them
        /// </summary>
        public async Task RegisterEvents()
        {
            await Task.Run(() =>
            {
                int timer = 0;
                // Polls every 10 ms on a thread-pool thread, with no timeout, until
                // ExtenderManager exists.
                while (KvmProtocol.ExtenderManager == null)
                {
                    System.Threading.Thread.Sleep(10);
                    timer++;
                }

                if (KvmProtocol.ExtenderManager != null)
                {
                    // Extenders already in the collection before this subscription get no
                    // per-extender handlers, because handlers are only attached on Add
                    // notifications.
                    KvmProtocol.ExtenderManager.AssociatedExtenders.CollectionChanged += AssociatedExtenders_CollectionChanged;
                }
            });
        }

        private void AssociatedExtenders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; other actions such as Reset or Replace attach and
            // detach nothing and send no event.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                List<string> newAssociatedExtenders = new List<string>();
                foreach (BaseKvmExtender newExtender in e.NewItems)
                {
                    newExtender.Connection += Extender_Connection;
                    newExtender.Disconnection += Extender_Disconnection;
                    newExtender.ActiveStatusChanged += Extender_ActiveStatusChanged;
                    newExtender.HealthStatusChanged += Extender_HealthStatusChanged;
                    newExtender.SettingChanged += Extender_SettingChanged;
                    newExtender.ExtenderMessageReceived += Extender_MessageReceived;

                    // Warnings are only sent for local extenders. The main group and the Video1
                    // group are checked separately, so one extender can produce two
                    // MulticastLimitReached events.
                    if (newExtender.IsRemote == false && newExtender.MulticastGroup != null && newExtender.MulticastGroup.CloseToEndaddress == true)
                        InformClients(new MulticastLimitReached
                        {
                            ExtenderId = newExtender.Id,
                            MulticastAddress = newExtender.MulticastGroup.McAddress.ToUInt32(),
                            NumberOfFreeAddresses = MulticastGroup.GetNumberOfFreeMCGAddresses(newExtender.MulticastGroup.McAddress),
                        });
                    if (newExtender.IsRemote == false && newExtender.MulticastGroupVideo1 != null && newExtender.MulticastGroupVideo1.CloseToEndaddress == true)
                        InformClients(new MulticastLimitReached
                        {
                            ExtenderId = newExtender.Id,
                            MulticastAddress = newExtender.MulticastGroupVideo1.McAddress.ToUInt32(),
                            NumberOfFreeAddresses = MulticastGroup.GetNumberOfFreeMCGAddresses(newExtender.MulticastGroupVideo1.McAddress),
                        });

                    newAssociatedExtenders.Add(newExtender.Id);
                }

                // One ExtendersAdded event is sent per collection change, listing every extender
                // id added in that change.
                InformClients(new ExtendersAdded
                {
                    ExtenderIds = newAssociatedExtenders
                });
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                List<string> removedExtenders = new List<string>();
                foreach (BaseKvmExtender removedExtender in e.OldItems)
                {
                    // These removals mirror the subscriptions made on Add, so a removed extender
                    // no longer produces events.
                    removedExtender.Connection -= Extender_Connection;
                    removedExtender.Disconnection -= Extender_Disconnection;
                    removedExtender.ActiveStatusChanged -= Extender_ActiveStatusChanged;
                    removedExtender.HealthStatusChanged -= Extender_HealthStatusChanged;
                    removedExtender.SettingChanged -= Extender_SettingChanged;
                    removedExtender.ExtenderMessageReceived -= Extender_MessageReceived;

                    removedExtenders.Add(removedExtender.Id);
                }

                InformClients(new ExtendersRemoved
                {
                    ExtenderIds = removedExtenders
                });
            }
        }

        private void Extender_ActiveStatusChanged(object sender, EventArgs e)
        {
            // Each status, setting, health and message handler assumes the sender is a
            // BaseKvmExtender and sends its Id as text.
            InformClients(new ExtenderStatusChanged
            {
                ExtenderId = ((BaseKvmExtender)sender).Id.ToString()
            });
        }

        private void Extender_SettingChanged(object sender, EventArgs e)
        {
            InformClients(new ExtenderSettings
            {
                ExtenderId = ((BaseKvmExtender)sender).Id.ToString()
            });
        }

        private void Extender_Disconnection(object sender, LocalRemoteExtenderEventArgs e)
        {
            // Connection and disconnection events take both ids from the event arguments, not from
            // the sender.
            InformClients(new ExtendersDisconnected
            {
                LocalExtenderId = e.localExtenderID.ToString(),
                RemoteExtenderId = e.remoteExtenderID.ToString()
            });
        }

        private void Extender_Connection(object sender, LocalRemoteExtenderEventArgs e)
        {
            InformClients(new ExtendersConnected
            {
                LocalExtenderId = e.localExtenderID.ToString(),
                RemoteExtenderId = e.remoteExtenderID.ToString()
            });
        }

        private void Extender_HealthStatusChanged(object sender, EventArgs e)
        {
            InformClients(new ExtenderHealthStatusChanged
            {
                ExtenderId = ((BaseKvmExtender)sender).Id.ToString()
            });
        }

        private void Extender_MessageReceived(object sender, MessageFromExtenderEventArgs e)
        {
            InformClients(new ExtenderMessageReceived
            {
                ExtenderId = ((BaseKvmExtender)sender).Id.ToString(),
                Message = e.Message
            });
        }

        private void ScenarioAdded(object sender, ScenarioEventArgs e)
        {
            InformClients(new ScenarioAdded
            {
                ScenarioId = e.ScenarioId
            });
        }

        private void ScenarioRemoved(object sender, ScenarioEventArgs e)
        {
            InformClients(new ScenarioRemoved
            {
                ScenarioId = e.ScenarioId
            });
        }

        private void ScenarioModified(object sender, ScenarioEventArgs e)
        {
            InformClients(new ScenarioModified
            {
                ScenarioId = e.ScenarioId
            });
        }

        private async Task SendAll(string message)
        {
            try
            {
                // ToArray takes a snapshot, so clients that join or leave during this broadcast do
                // not change who receives it.
                await Send(message, _clients?.Values.ToArray());
            }
            catch (Exception ex)
            {
                _logger.Error("Error while sending web socket message to clients");
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// Closes the web sockets of all clients and deletes them from the clients dictonary.
        /// </summary>
        private void DisconnectAllWebSockets()
        {
            foreach (WebSocket socket in _clients.Values)
            {
                // Abort ends each socket without a close handshake. Each AddClient loop then
                // exits, and its TryRemove finds the entry already cleared.
                socket.Abort();
            }
            _clients.Clear();
        }

        private async Task Send(string message, params WebSocket[] socketsToSendTo)
        {
            try
            {
                if (socketsToSendTo == null || socketsToSendTo.Any(s => s == null))
                {
                    _logger.Debug("Websocket null while sending");
                }

                // Null entries and sockets that are not Open are skipped. Sockets are served one
                // after another, each awaited before the next.
                IEnumerable<WebSocket> openSockets = socketsToSendTo?.Where(s => s?.State == WebSocketState.Open);
                foreach (WebSocket socket in openSockets)
                {
                    try
                    {
                        byte[] msg = Encoding.UTF8.GetBytes(message);
                        var arraySegment = new ArraySegment<byte>(msg, 0, msg.Length);
                        // One semaphore per socket is created on first use and lives as long as
                        // the socket. Concurrent broadcasts to the same socket wait here, because
                        // a WebSocket takes one send at a time.
                        System.Threading.SemaphoreSlim sendLock = _sendLocks.GetValue(socket, s => new System.Threading.SemaphoreSlim(1, 1));
                        await sendLock.WaitAsync();
                        try
                        {
                            await socket.SendAsync(arraySegment, WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                        }
                        finally
                        {
                            sendLock.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one socket is logged at debug level, and the loop continues
                        // with the remaining sockets.
                        _logger.Debug("TryCatch, WebsocketService, Send-function, Exception: ");
                        _logger.Debug("Exception: " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while sending web socket message to clients");
                _logger.Error(ex);
            }
        }

        private async Task SendClientTheirId(string id, WebSocket socket)
        {
            SocketMessage<string> message = new SocketMessage<string>()
            {
                Event = "id",
                Data = id
            };
            // The client receives a message with event "id" whose data is its assigned id.
            await Send(message.ToJson(), socket);
        }

        private string GenerateId()
        {
            string preStr = "WebClient";

            bool freeIdFound = false;
            int i = 1;
            string client = preStr + i;
            // Returns the first free name from WebClient1 to WebClient100. For example, with
            // WebClient1 and WebClient2 taken it returns WebClient3. If all 100 are taken the loop
            // ends with "-1".
            while (!freeIdFound && i <= 100) //Limits number of web socket clients to 100
            {
                client = preStr + i;
                if (_clients.ContainsKey(client))
                {
                    i++;
                    client = "-1";
                }
                else
                {
                    freeIdFound = true;
                }
            }

            return client;
        }
    }
}
