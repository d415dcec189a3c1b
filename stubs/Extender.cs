// Stand-in for the KVM protocol library (the maker's library is not available here):
// an extender, the KVM device. Its state is kept here; a command changes that state and is logged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using API.Services;
using KVM.Protocol.Classes.Extender.Interface;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.EventArguments;
using KVM.Protocol.PermissionSystem;
using KVM.Protocol.Session;
using log4net;

namespace KVM.Protocol.Classes.Extender.Interface
{
    public interface IKvmExtender
    {
        string Name { get; }
        ExtenderId ExtenderID { get; }
        bool IsRemote { get; }
        bool USBHIDMode { get; }
        ExtenderId UsbPartnerID { get; }
    }

    /// <summary>An extender that can take part in mouse glide and switch</summary>
    public interface IMouseGlideNSwitchExtender
    {
    }
}

namespace KVM.Protocol.Classes.Extender
{
    public struct ExtenderId
    {
        public ExtenderId(ulong value)
        {
            Value = value;
        }

        public ulong Value { get; }

        public static implicit operator ulong(ExtenderId id) => id.Value;

        public static explicit operator ExtenderId(ulong value) => new ExtenderId(value);

        public override string ToString() => Value.ToString();
    }

    /// <summary>An extender as the extenders file describes it</summary>
    public class ExtenderDefinition
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        public bool Remote { get; set; }
        public bool Active { get; set; }
        public ProductType ProductType { get; set; }
        public string Address { get; set; }
        public string Firmware { get; set; }
        public List<ScalableConfiguration> ScalableConfigurations { get; set; } = new List<ScalableConfiguration>();
    }

    /// <summary>
    /// A local (computer side) or remote (console side) extender. Public settable properties are its settings,
    /// the others its info.
    /// </summary>
    public class BaseKvmExtender : IKvmExtender, IMouseGlideNSwitchExtender
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BaseKvmExtender));
        private readonly Dictionary<string, object> requestState = new Dictionary<string, object>();
        private string name;
        private DDCSetting ddc;
        private DDCSetting ddc1;
        private DataWidth dataWidth;
        private Baudrate baudrate;
        private bool connectChanelVideo = true;
        private bool connectChanelVideo1;
        private bool connectChanelUSBHID = true;
        private bool connectChanelUSB2;
        private bool connectChanelAudio;
        private bool connectChanelSerial;
        private uint screenSaverTimeout;

        public BaseKvmExtender(ExtenderDefinition definition)
        {
            ExtenderID = new ExtenderId(definition.Id);
            name = definition.Name;
            IsRemote = definition.Remote;
            Active = definition.Active;
            ProductType = definition.ProductType;
            IPAddress = IPAddress.Parse(definition.Address);
            Firmware = definition.Firmware ?? "1.0.0";
            ScalableConfigurations = definition.ScalableConfigurations ?? new List<ScalableConfiguration>();
            CommandFactory = new CommandFactory();
        }

        public event EventHandler<LocalRemoteExtenderEventArgs> Connection;
        public event EventHandler<LocalRemoteExtenderEventArgs> Disconnection;
        public event EventHandler ActiveStatusChanged;
        public event EventHandler HealthStatusChanged;
        public event EventHandler SettingChanged;
        public event EventHandler<MessageFromExtenderEventArgs> ExtenderMessageReceived;

        public ExtenderId ExtenderID { get; }
        public string Id => ExtenderID.ToString();
        public bool IsRemote { get; }
        public bool Active { get; private set; }
        public ProductType ProductType { get; }
        public IPAddress IPAddress { get; }
        public string HealthStatus { get; private set; } = "OK";
        public bool Blinking { get; private set; }
        public string ScreenMessage { get; private set; }
        public string LoggedInUser { get; private set; }
        public string Firmware { get; private set; }
        public string PendingFirmware { get; private set; }
        public string UpdateState { get; private set; } = "None";
        public string VirtualMachine { get; private set; }
        public List<ScalableConfiguration> ScalableConfigurations { get; }
        public int ActiveScalableConfiguration { get; private set; } = -1;
        public MulticastGroup MulticastGroup { get; internal set; }
        public MulticastGroup MulticastGroupVideo1 { get; internal set; }
        public CommandFactory CommandFactory { get; }
        public bool USBHIDMode => ConnectChanelUSBHID;

        /// <summary>The extender this one is connected to</summary>
        public IKvmExtender VideoPartner =>
            KvmProtocol.ExtenderManager.GetConnections().Where(x => x.Local == this || x.Remote == this)
                .Select(x => x.Local == this ? x.Remote : x.Local).FirstOrDefault();

        public ExtenderId UsbPartnerID => VideoPartner?.ExtenderID ?? default;

        public MultiheadGroup MultiheadGroup { get; set; }
        public SplitHeadGroup SplitheadGroup { get; set; }
        public string Name { get => name; set => Set(ref name, value); }
        public DDCSetting DDC { get => ddc; set => Set(ref ddc, value); }
        public DDCSetting DDC1 { get => ddc1; set => Set(ref ddc1, value); }
        public DataWidth DataWidth { get => dataWidth; set => Set(ref dataWidth, value); }
        public Baudrate Baudrate { get => baudrate; set => Set(ref baudrate, value); }
        public bool ConnectChanelVideo { get => connectChanelVideo; set => Set(ref connectChanelVideo, value); }
        public bool ConnectChanelVideo1 { get => connectChanelVideo1; set => Set(ref connectChanelVideo1, value); }
        public bool ConnectChanelUSBHID { get => connectChanelUSBHID; set => Set(ref connectChanelUSBHID, value); }
        public bool ConnectChanelUSB2 { get => connectChanelUSB2; set => Set(ref connectChanelUSB2, value); }
        public bool ConnectChanelAudio { get => connectChanelAudio; set => Set(ref connectChanelAudio, value); }
        public bool ConnectChanelSerial { get => connectChanelSerial; set => Set(ref connectChanelSerial, value); }
        public uint ScreenSaverTimeout { get => screenSaverTimeout; set => Set(ref screenSaverTimeout, value); }

        public bool Reboot()
        {
            if (!Active)
            {
                return false;
            }
            Logger.Info($"Extender {Id} reboots");
            KvmProtocol.ExtenderManager.DisconnectAll(this);
            SetActive(false);
            SetHealthStatus("Rebooting");
            SetActive(true);
            SetHealthStatus("OK");
            return true;
        }

        public void SendNotifyLedCommand(bool blinking)
        {
            Blinking = blinking;
            Logger.Info($"Extender {Id} blinking: {blinking}");
        }

        public void SendMessageToExtender(string message)
        {
            ScreenMessage = message;
            Logger.Info($"Extender {Id} shows message: {message}");
        }

        /// <summary>Logs a user of the permission system in on this extender</summary>
        public ServiceResult ExtenderLogin(string username, string password)
        {
            var user = Authority.GetUsers().FirstOrDefault(x => x.Username == username && UserService.VerifyPassword(x.Password, password));
            if (user == null)
            {
                return new ServiceResult(ServiceResultType.BadRequest, "Wrong username or password");
            }
            if (!user.IsAdmin && !user.Groups.Any(g => g.AllowedExtenders.Contains(this)))
            {
                return new ServiceResult(ServiceResultType.Conflict, "User is not allowed on this extender");
            }
            LoggedInUser = username;
            Logger.Info($"User {username} logged in on extender {Id}");
            return new ServiceResult(ServiceResultType.Success);
        }

        public ServiceResult HandleLogoutRequest(SessionCloseReasonType reason)
        {
            if (LoggedInUser == null)
            {
                return new ServiceResult(ServiceResultType.Conflict, "No user is logged in");
            }
            Logger.Info($"User {LoggedInUser} logged out from extender {Id}: {reason}");
            LoggedInUser = null;
            return new ServiceResult(ServiceResultType.Success);
        }

        /// <summary>Takes a firmware file, to be activated later</summary>
        public ServiceResult SendFirmware(string file)
        {
            if (!Active)
            {
                return new ServiceResult(ServiceResultType.Conflict, "Extender is offline");
            }
            PendingFirmware = Path.GetFileName(file);
            UpdateState = "Sent";
            Logger.Info($"Extender {Id} received firmware {PendingFirmware}");
            return new ServiceResult(ServiceResultType.Success);
        }

        public ServiceResult ActivateFirmware()
        {
            if (PendingFirmware == null)
            {
                return new ServiceResult(ServiceResultType.Conflict, "No firmware was sent to the extender");
            }
            Firmware = PendingFirmware;
            PendingFirmware = null;
            UpdateState = "Activated";
            Logger.Info($"Extender {Id} activates firmware {Firmware}");
            Reboot();
            return new ServiceResult(ServiceResultType.Success);
        }

        /// <summary>Shows a virtual machine on a gateway extender</summary>
        public ServiceResult ConnectVirtualMachine(string virtualMachineName)
        {
            if (ProductType != ProductType.Gateway)
            {
                return new ServiceResult(ServiceResultType.BadRequest, "Extender is no gateway");
            }
            VirtualMachine = virtualMachineName;
            Logger.Info($"Gateway {Id} shows virtual machine {virtualMachineName}");
            return new ServiceResult(ServiceResultType.Success);
        }

        public void DisconnectVirtualMachine()
        {
            Logger.Info($"Gateway {Id} no longer shows virtual machine {VirtualMachine}");
            VirtualMachine = null;
        }

        public ServiceResult RenameScalableConfiguration(int index, string newName)
        {
            return ChangeScalableConfiguration(index, x => x.Name = newName);
        }

        public ServiceResult ApplyScalableConfiguration(int index)
        {
            return ChangeScalableConfiguration(index, x => ActiveScalableConfiguration = index);
        }

        public ServiceResult DeleteScalableConfiguration(int index)
        {
            return ChangeScalableConfiguration(index, x =>
            {
                ScalableConfigurations.Remove(x);
                if (ActiveScalableConfiguration == index)
                {
                    ActiveScalableConfiguration = -1;
                }
            });
        }

        private ServiceResult ChangeScalableConfiguration(int index, Action<ScalableConfiguration> change)
        {
            var configuration = ScalableConfigurations.FirstOrDefault(x => x.Index == index);
            if (configuration == null)
            {
                return new ServiceResult(ServiceResultType.NotFound, "Scalable configuration not found");
            }
            change(configuration);
            Logger.Info($"Extender {Id}: scalable configuration {index} changed");
            return new ServiceResult(ServiceResultType.Success);
        }

        /// <summary>Applies a set request to the state, or answers a get request from it</summary>
        internal void Receive(KvmCommand command)
        {
            Logger.Info($"Extender {Id} received {(command.IsGet ? "get" : "set")} request {command.Request}");
            if (command.IsGet)
            {
                object value = command.Request == "Status" ? new { Active, Firmware, LoggedInUser } : requestState.GetValueOrDefault(command.Request);
                KvmProtocol.Responses.Enqueue(new ExtenderReport(Id, command.Request, value));
                return;
            }
            if (command.Request == "Login")
            {
                dynamic login = command.Value;
                LoggedInUser = login.IsLoggedIn ? login.Username : null;
            }
            if (command.Key == null)
            {
                requestState[command.Request] = command.Value;
            }
            else
            {
                // a copy: what was queued before keeps the values it had then
                var values = new Dictionary<string, object>(requestState.GetValueOrDefault(command.Request) as Dictionary<string, object> ?? new Dictionary<string, object>());
                values[command.Key] = command.Value;
                requestState[command.Request] = values;
            }
            KvmProtocol.InformRequests.Enqueue(new ExtenderReport(Id, command.Request, requestState[command.Request]));
        }

        internal void OnConnection(LocalRemoteExtenderEventArgs args) => Connection?.Invoke(this, args);

        internal void OnDisconnection(LocalRemoteExtenderEventArgs args) => Disconnection?.Invoke(this, args);

        private void SetActive(bool active)
        {
            Active = active;
            ActiveStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetHealthStatus(string status)
        {
            HealthStatus = status;
            HealthStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            Logger.Info($"Extender {Id}: setting changed to {value}");
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
