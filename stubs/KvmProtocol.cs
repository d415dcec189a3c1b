// Stand-in for the KVM protocol library (the maker's library is not available here).
// KvmProtocol starts the stack: it reads the global settings and the extenders file, "discovers"
// the extenders listed there and hands commands to them; no packet leaves the machine.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Database;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.Classes.Scenario;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.EventArguments;
using KVM.Protocol.PermissionSystem;
using log4net;
using Newtonsoft.Json;

namespace KVM.Protocol
{
    public static class KvmProtocol
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KvmProtocol));
        private static string extendersFile;

        public static KvmExtenderManager ExtenderManager { get; private set; }
        public static MgsConfigManager MgsConfigManager { get; } = new MgsConfigManager();
        public static PreviewManager PreviewManager { get; } = new PreviewManager();

        /// <summary>Answers of the extenders to get requests, until they are read</summary>
        public static ConcurrentQueue<ExtenderReport> Responses { get; } = new ConcurrentQueue<ExtenderReport>();

        /// <summary>What the extenders sent unasked (changes of their state), until it is read</summary>
        public static ConcurrentQueue<ExtenderReport> InformRequests { get; } = new ConcurrentQueue<ExtenderReport>();

        /// <summary>Raised when a redundancy peer takes over; there is none here</summary>
        public static event EventHandler<ApiRedundancyChangedEventArgs> RedundancyStatusChanged;

        public static void Start(string extendersFilePath, string settingsFilePath)
        {
            GlobalSettings.Load(settingsFilePath);
            extendersFile = extendersFilePath;
            ExtenderManager = new KvmExtenderManager();
            Logger.Info("KVM stack started");
        }

        /// <summary>Finds the extenders (here: those of the extenders file) and the groups kept for them</summary>
        public static void DiscoverExtenders()
        {
            var definitions = JsonConvert.DeserializeObject<List<ExtenderDefinition>>(File.ReadAllText(extendersFile));
            foreach (var definition in definitions)
            {
                ExtenderManager.Add(new BaseKvmExtender(definition));
            }
            ReloadDatabase();
        }

        /// <summary>Reads again what the stack keeps in the database</summary>
        public static void ReloadDatabase()
        {
            using (var db = new SwitchingManagerContext())
            {
                foreach (var extender in ExtenderManager.AssociatedExtenders)
                {
                    if (!db.Extenders.Any(x => x.Id == extender.ExtenderID.Value))
                    {
                        db.Extenders.Add(new Database.Model.Extender { Id = extender.ExtenderID.Value, Name = extender.Name });
                    }
                }
                db.SaveChanges();
            }
            Authority.LoadFromDatabase();
            MultiheadGroup.LoadFromDatabase();
            SplitHeadManager.LoadFromDatabase();
        }

        public static IPAddress GetAddressfromID(ExtenderId id)
        {
            return ExtenderManager.GetAssociatedExtender(id)?.IPAddress;
        }

        public static bool Send(ExtenderId id, ITransceiveable command, UDPPort port)
        {
            BaseKvmExtender extender = ExtenderManager.GetAssociatedExtender(id);
            if (extender == null || !extender.Active)
            {
                Logger.Warn($"Command to extender {id} not sent: extender unknown or offline");
                return false;
            }
            extender.Receive((KvmCommand)command);
            return true;
        }

        /// <summary>Empties the queue, answering what it held</summary>
        public static List<ExtenderReport> TakeAll(ConcurrentQueue<ExtenderReport> queue)
        {
            var reports = new List<ExtenderReport>();
            while (queue.TryDequeue(out ExtenderReport report))
            {
                reports.Add(report);
            }
            return reports;
        }

        /// <summary>Sends a test command to every extender and lists those that answered</summary>
        public static List<string> SwitchTest()
        {
            return ExtenderManager.AssociatedExtenders.Where(x => x.Active).Select(x => x.Id).ToList();
        }
    }

    public class KvmExtenderManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KvmExtenderManager));
        private uint lastMulticastGroupId;

        public static ScenarioManager ScenarioManager { get; } = new ScenarioManager();

        public ObservableCollection<BaseKvmExtender> AssociatedExtenders { get; } = new ObservableCollection<BaseKvmExtender>();

        private readonly List<ExtenderConnection> connections = new List<ExtenderConnection>();

        public void Add(BaseKvmExtender extender)
        {
            if (!extender.IsRemote)
            {
                uint id = ++lastMulticastGroupId;
                uint start = GlobalSettings.Current.MultiCastGroupStartAddress.ToUInt32();
                extender.MulticastGroup = new MulticastGroup(id, start + id - 1, extender);
            }
            AssociatedExtenders.Add(extender);
            Logger.Info($"Extender {extender.Id} ({extender.Name}) discovered");
        }

        public BaseKvmExtender GetAssociatedExtender(ExtenderId id)
        {
            return AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == id.Value);
        }

        public ServiceResult DeleteAllOfflineExtenders(bool remote, string username)
        {
            // an extender that a multi-head or split-head group or an MGS configuration holds stays, as with a single delete
            foreach (var extender in AssociatedExtenders.Where(x => !x.Active && x.IsRemote == remote && x.MultiheadGroup == null && x.SplitheadGroup == null
                && KvmProtocol.MgsConfigManager.GetMGSConfigurationByExtender(x) == null).ToList())
            {
                AssociatedExtenders.Remove(extender);
                Logger.Info($"User: {username}, deleted offline extender {extender.Id}");
            }
            return new ServiceResult(ServiceResultType.Success);
        }

        public IEnumerable<MulticastGroup> GetMCGroup()
        {
            return AssociatedExtenders.Where(x => x.MulticastGroup != null).Select(x => x.MulticastGroup).ToList();
        }

        public List<ExtenderConnection> GetConnections()
        {
            lock (connections)
            {
                return connections.ToList();
            }
        }

        /// <summary>Connects the remote extender to the local one; a remote extender shows one local at a time</summary>
        public void Connect(BaseKvmExtender local, BaseKvmExtender remote, string[] channels, bool viewOnly)
        {
            lock (connections)
            {
                connections.Where(x => x.Remote == remote).ToList().ForEach(Disconnect);
                connections.Add(new ExtenderConnection(local, remote, channels, viewOnly));
            }
            Logger.Info($"Extender {remote.Id} connected to {local.Id}, view only: {viewOnly}");
            local.OnConnection(new LocalRemoteExtenderEventArgs { localExtenderID = local.ExtenderID, remoteExtenderID = remote.ExtenderID });
        }

        public void Disconnect(ExtenderConnection connection)
        {
            lock (connections)
            {
                if (!connections.Remove(connection))
                {
                    return;
                }
            }
            Logger.Info($"Extender {connection.Remote.Id} disconnected from {connection.Local.Id}");
            connection.Local.OnDisconnection(new LocalRemoteExtenderEventArgs { localExtenderID = connection.Local.ExtenderID, remoteExtenderID = connection.Remote.ExtenderID });
        }

        /// <summary>Ends every connection of the extender</summary>
        public void DisconnectAll(BaseKvmExtender extender)
        {
            GetConnections().Where(x => x.Local == extender || x.Remote == extender).ToList().ForEach(Disconnect);
        }
    }

    /// <summary>Settings of the whole stack, kept in a JSON file</summary>
    public class GlobalSettings
    {
        private static string path;

        public static GlobalSettings Current { get; private set; } = new GlobalSettings();

        public bool APIAdvancedMode { get; set; }
        public bool? ExtenderAutoAdd { get; set; } = true;
        public int? ExtenderTTLTimerIntervall { get; set; } = 10;
        public int? ExtenderTTL { get; set; } = 60;
        /// <summary>Id of the network interface the stack uses</summary>
        public string NetworkInterfaceName { get; set; } = string.Empty;
        public bool? RestoreLastConnection { get; set; } = false;
        public bool? EnableUSBHIDSharing { get; set; } = false;
        public bool? EnableUSB2Sharing { get; set; } = false;
        public string ProtocolBuildVersion { get; set; } = "stand-in";
        public string FailoverPeer { get; set; } = string.Empty;
        public string MultiCastGroupStartAddress { get; set; } = "239.1.0.1";
        public string MultiCastGroupEndAddress { get; set; } = "239.1.0.254";
        public string MgsMultiCastGroupStartAddress { get; set; } = "239.2.0.1";
        public string MgsMultiCastGroupEndAddress { get; set; } = "239.2.0.254";
        public bool? UserSystemEnabled { get; set; } = true;
        public bool? AutoMgsLoginEnabled { get; set; } = false;
        public int? LoginTTL { get; set; } = 0;
        public string ActiveDirectoryDomain { get; set; } = string.Empty;
        public string FallbackScenarioName { get; set; } = string.Empty;
        public bool? DhcpOnly { get; set; } = false;
        public bool? EnableUsb2Mode { get; set; } = false;
        public int? BackupTimeHour { get; set; } = 2;
        public int? BackupTimeMinute { get; set; } = 0;
        public int? MaxBackupFileCountDatabase { get; set; } = 10;
        public int? MaxBackupFileCountSettings { get; set; } = 10;

        public static void Load(string settingsFile)
        {
            path = settingsFile;
            Current = File.Exists(path) ? JsonConvert.DeserializeObject<GlobalSettings>(File.ReadAllText(path)) : new GlobalSettings();
        }

        public void Save()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    /// <summary>Looks up this machine's network interfaces</summary>
    public static class UDPWraper
    {
        public static IPAddress GetIPFromInterface(string interfaceId)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.Id == interfaceId || x.Name == interfaceId)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Select(x => x.Address)
                .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
        }

        public static string GetInterfaceIDFromIP(IPAddress ip)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(x => x.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(ip)))?.Id;
        }
    }

    /// <summary>Communication with a redundancy peer; there is none here</summary>
    public static class InterMangerCom
    {
        public static event EventHandler<ApiRedundancyChangedEventArgs> RedundancyStatusChanged;
    }

    /// <summary>A command that can be sent to an extender</summary>
    public interface ITransceiveable
    {
    }

    public static class IPAddressExtensions
    {
        /// <summary>The address as a number, first byte highest</summary>
        public static uint ToUInt32(this IPAddress address)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
        }

        public static uint ToUInt32(this string address)
        {
            return IPAddress.Parse(address).ToUInt32();
        }
    }

    /// <summary>A message of an extender: the answer to a get request, or an inform request</summary>
    public class ExtenderReport
    {
        public ExtenderReport(string extenderId, string request, object value)
        {
            ExtenderId = extenderId;
            Request = request;
            Value = value;
        }

        public string ExtenderId { get; }
        public string Request { get; }
        public object Value { get; }
    }
}
