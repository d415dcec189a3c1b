/*
 * Forwards "set request" commands from the HTTP API to KVM extenders over UDP. Every operation
 * except the parameterless SetRequest first refuses with 409 unless
 * GlobalSettings.Current.APIAdvancedMode is on. It then finds the target among the associated
 * extenders by comparing the decimal text of ExtenderID.Value with the request's Id, answering 404
 * if none matches. The operation then builds a command through that extender's CommandFactory and
 * sends it to the extender on the KVR-over-UDP port. Parsing and conversion errors are logged and
 * answered with 500, and SetRequestSetting first turns the request's typed value fields into a
 * single object through GetValidObject.
 */
using API.Interfaces;
using API.Models;
using KVM.OSD.FeatureExtender.Uvx;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.Classes.Scenario;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.Modes.UvxExtended;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using log4net;
using System.Reflection;
using System.Net;
using Microsoft.Extensions.Configuration;

namespace API.Services
{
    public class SetRequestService : ISetRequestService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Performs no work and always answers 200.
        /// </summary>
        public IActionResult SetRequest()
        {
            return new OkResult();
        }

        public IActionResult SetRequestDestination(SetRequest setRequest)
        {
            // Unlike the other operations, this mode check sits outside the try block, but it only
            // reads a setting and returns 409 when advanced mode is off.
            if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            }
            try
            {
                // Matches on the string form of ExtenderID.Value, so setRequest.Id must be written
                // the same way; for example "12" matches ID 12, but "012" does not.
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }

                KvmProtocol.Send(
                    extender.ExtenderID,
                    extender.CommandFactory.MakeSetRequestDestinationCommand(BitConverter.ToUInt32(IPAddress.Parse(setRequest.Dest_Ip).GetAddressBytes(), 0), (DestinationChannel)Convert.ToUInt32(setRequest.Channel)),
                    UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult(); 
        }

        public IActionResult SetRequestLogin( SetRequest setRequest)
        {
            try
            {
                if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }
                // IsLoggedIn and Username are passed through unchecked; only the mode and extender
                // checks come before the send.
                KvmProtocol.Send(
                                extender.ExtenderID,
                                extender.CommandFactory.MakeSetRequestLoginCommand(setRequest.IsLoggedIn, setRequest.Username),
                                UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestMgsSetup(SetRequest setRequest)
        {
            try
            {
                if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }
                // The virtual monitor is built before the extender lookup, so an unparsable
                // Monitor_Ip or Usb_Dest_Ip yields 500 even when no extender matches. Active is
                // stored as byte 1 or 0, and both addresses are packed into uint the same way as
                // in SetRequestDestination.
                VirtualMonitor virtualMonitor = new VirtualMonitor()
                {
                    active = (setRequest.Active) ? (byte)1 : (byte)0,
                    X = setRequest.X,
                    Y = setRequest.Y,
                    W = setRequest.Width,
                    H = setRequest.Height,
                    monitor_mac = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Monitor_Ip).GetAddressBytes(), 0),
                    usb_dst_ip = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Usb_Dest_Ip).GetAddressBytes(), 0)
                };

                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // The Index is converted to uint, so a negative or non-numeric index throws and
                // ends as 500.
                KvmProtocol.Send(extender.ExtenderID,
                            extender.CommandFactory.MakeSetRequestMGSSetupCommand(Convert.ToUInt32(setRequest.Index), virtualMonitor, true),
                                UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();            
        }

        public IActionResult SetRequestMvcSetup(SetRequest setRequest)
        {
            try
            {
                if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }

                // Reuses the same Id text that selected the extender, converted to a byte;
                // Convert.ToByte throws above 255, so an extender matched with ID 300 still ends
                // in a 500 here.
                byte id = Convert.ToByte(setRequest.Id);
                uint videoIp = BitConverter.ToUInt32(IPAddress.Parse(setRequest.VideoIp).GetAddressBytes(), 0);
                uint usbDestIp = BitConverter.ToUInt32(IPAddress.Parse(setRequest.Usb_Dest_Ip).GetAddressBytes(), 0);

                KvmProtocol.Send(
                    extender.ExtenderID,
                    extender.CommandFactory.MakeSetRequestMVCSetupCommand(id, videoIp, usbDestIp),
                    UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestSetting(SetRequest setRequest)
        {
            try
            {
                if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }
                // Runs before the extender lookup, so a request with no usable value field gets
                // the 500 from GetValidObject even if the extender does not exist.
                object validObject = GetValidObject(setRequest);
                // GetValidObject signals failure by returning an action result instead of a value,
                // and this pattern match tells the two apart.
                if (validObject is IActionResult errorResult)
                {
                    return errorResult;
                }



                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }

                KvmProtocol.Send(extender.ExtenderID,
                                extender.CommandFactory.MakeSetRequestSettingCommand(setRequest.Key, (UvxGeneralSettingsDataType)Convert.ToUInt32(setRequest.Type), validObject),
                                UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        public IActionResult SetRequestShareList(SetRequest setRequest)
        {
            try
            {
                if (!KVM.Protocol.GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is disabled");
                }
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(setRequest.Id));

                if (extender == null)
                {
                    return new NotFoundResult();
                }
                // PageNo, PageMax and Length must all convert to uint; any failure throws and is
                // answered with 500.
                uint pageNo = Convert.ToUInt32(setRequest.PageNo);
                uint pageMax = Convert.ToUInt32(setRequest.PageMax);
                uint length = Convert.ToUInt32(setRequest.Length);

                // The single Name is wrapped in a one-element array, and Length is passed again as
                // a signed int next to its uint form.
                ITransceiveable cmd = extender.CommandFactory.MakeSetRequestShareListCommand(pageNo, pageMax, length, new String[] { setRequest.Name }, Convert.ToInt32(setRequest.Length), null);

                KvmProtocol.Send(extender.ExtenderID, cmd, UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }

            return new OkResult();
        }

        /// <summary>
        /// Picks the first filled field in fixed order: Bool (only the exact, case-sensitive texts
        /// "true" or "false"), then Int, then String, then Array. For example Bool = "True" with
        /// Int = "5" yields the integer 5, because "True" matches neither branch.
        /// </summary>
        private object GetValidObject(SetRequest setRequest)
        {
            if (setRequest.Bool == "true")
            {
                return true;
            }
            else if (setRequest.Bool == "false")
            {
                return false;
            }
            else if (setRequest.Int != null)
            {
                // Convert.ToInt32 throws for non-numeric text; the caller's catch turns that into
                // a 500.
                return Convert.ToInt32(setRequest.Int);
            }
            else if (setRequest.String != null)
            {
                return setRequest.String;
            }
            else if (setRequest.Array != null)
            {
                // The Array field holds one string, so it is sent as a one-element array.
                return new string[]
                {
                    setRequest.Array
                };
            }

            // Reached when no field is set; this 500 result is returned as the object, and
            // SetRequestSetting recognises it and returns it directly.
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }
    }
}
