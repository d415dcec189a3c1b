/*
 * Exposes HTTP-facing operations on the KVM extenders held in
 * KvmProtocol.ExtenderManager.AssociatedExtenders. These operations manage multihead and splithead
 * groups, read and write extender properties by reflection, send reboot, blink, message, login and
 * preview commands, and produce debug dumps of multicast groups and mouse-glide configurations.
 * Most methods first find a live extender whose ExtenderID.Value, written as a decimal string,
 * equals the requested id, and then act on that object directly. Group edits change the in-memory
 * objects first and then persist through static helpers on MultiheadGroup and SplitHeadManager;
 * name changes and name lookups go through the injected extenderDataService. Most methods catch
 * exceptions, log them through log4net and answer with a 500 status. ServiceResult values from the
 * protocol layer become action results through ConvertServiceResultToActionResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Timers;
using API.Helpers;
using API.Interfaces;
using API.Models;
using API.Models.Extenders;
using API.Serialization;
using Database;
using Database.Model;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.Interface;
using KVM.Protocol.Classes.Features;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.Session;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace API.Services
{
    public class ExtenderService : IExtenderService
    {
        /// <summary>
        /// Debug record built by GetMSGConfigs for one mouse-glide switch configuration row,
        /// holding that row's name, Guid and id together with snapshots of the live extenders its
        /// virtual monitors point to.
        /// </summary>
        public class msgconfig
        {
            public string Name { get; set; }

            public Guid Guid { get; set; }

            public ulong Id { get; set; }

            /// <summary>
            /// Starts as an empty list so GetMSGConfigs can add to it without a null check; a
            /// configuration with no matching live extender serializes with an empty array.
            /// </summary>
            public List<debugextender> Extenders { get; set; } = new List<debugextender>();
        }

        /// <summary>
        /// Snapshot of one extender's remote flag, USB channel flags, HID mode and USB partner id,
        /// as copied by GetMSGConfigs. VideoPartner nests a second snapshot one level deep;
        /// GetMSGConfigs never fills the partner's own VideoPartner.
        /// </summary>
        public class debugextender
        {
            public ulong ExtenderId { get; set; }

            public bool IsRemote { get; set; }

            public bool ConnectChanelUSBHID { get; set; }

            public bool ConnectChanelUSB2 { get; set; }

            public ulong UsbPartnerID { get; set; }

            public debugextender VideoPartner { get; set; }
            
            public bool USBHIDMode { get; set; }
        }

        /// <summary>
        /// One logger shared by all instances, named after ExtenderService through the reflected
        /// declaring type.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Used for group renames and database name lookups; it stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private readonly IExtenderDataService extenderDataService;

        public ExtenderService(IExtenderDataService extenderDataService)
        {
            // A null data service is rejected at construction, so later calls in the group update
            // paths, GetExtenderProperties and GetDataBaseName never see a null from this
            // constructor.
            this.extenderDataService = extenderDataService ?? throw new ArgumentNullException(nameof(IExtenderDataService));
        }
        /// <summary>
        /// Leaves extenderDataService null, so an instance built this way reaches the catch blocks,
        /// and returns 500, in any method that calls the data service.
        /// </summary>
        public ExtenderService()
        {

        }
        
        /// <summary>
        /// Creates a multihead group when id is the empty string, otherwise edits the existing
        /// group with that Guid. A ControlHub group only takes remote extenders and a VideoHub
        /// group only takes non-remote ones; extenders of the wrong kind are skipped without an
        /// error. The method returns 200 on success, 400 on bad input and 500 on any exception.
        /// </summary>
        public IActionResult AddMultiheadGroup(JsonMultiheadGroup jsonMultiheadGroup, string username)
        {
            try
            {
                // Alignment 2 is the quad layout: for example 5 ids with alignment 2 give 400
                // before anything changes. Other alignments have no member limit here.
                if (jsonMultiheadGroup.alignment == 2 && jsonMultiheadGroup.extenders.Count > 4)
                {
                    return new BadRequestObjectResult("Only 4 extenders are allowed in quad view");
                }

                // Enum.TryParse matches the type name case-sensitively and also accepts numeric
                // strings, so "1" parses as well as a member name.
                bool isTypeParsable =
                    Enum.TryParse(jsonMultiheadGroup.type, out MultiheadGroup.MultiheadGroupType requestedType);
                if (!isTypeParsable)
                {
                    return new BadRequestObjectResult("type was not recognized");
                }

                MultiheadGroup multiheadGroup = null;

                // Only an exactly empty id means create. A null id takes the update branch, where
                // Guid.Parse throws and the caller gets 500.
                if (jsonMultiheadGroup.id == string.Empty)
                {
                    multiheadGroup = new MultiheadGroup()
                    {
                        ID = Guid.NewGuid(),
                        Name = jsonMultiheadGroup.name,
                        Alignment = jsonMultiheadGroup.alignment,
                    };
                    multiheadGroup.Type = requestedType;

                    // An unknown id returns 400 partway through the loop. The new group has not
                    // yet been passed to MultiheadGroup.Add at that point, so the partly filled
                    // object is simply dropped.
                    foreach (string extenderID in jsonMultiheadGroup.extenders)
                    {
                        // The request ids are compared with ordinal string equality on the decimal
                        // value, so "007" does not match extender 7.
                        var multiheadGroupMemberToAdd = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
                        if (multiheadGroupMemberToAdd == null)
                        {
                            return new BadRequestObjectResult("ExtenderId was null");
                        }

                        // Worked case: a ControlHub request listing one remote and one local
                        // extender puts only the remote one in the group, and the call still
                        // returns 200.
                        if ((multiheadGroupMemberToAdd.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.ControlHub)
                            || (!multiheadGroupMemberToAdd.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.VideoHub))
                        {
                            multiheadGroup.Extenders.Add(multiheadGroupMemberToAdd);
                        }
                    }

                    _logger.Debug(username + " added Multiheadgroup: " + multiheadGroup.Name);
                    // The group is registered first and its connections are dropped afterwards, so
                    // the disconnect runs on the fully populated, stored group.
                    MultiheadGroup.Add(multiheadGroup);
                    multiheadGroup.DisconnectAllConnections();
                }
                else
                {
                    // This context is only used for the final SaveChanges. The lookups and writes
                    // below go through static MultiheadGroup helpers and extenderDataService,
                    // which are not handed this context.
                    using (var db = new SwitchingManagerContext())
                    {
                        // An unknown Guid leaves multiheadGroup null, so the whole edit is skipped
                        // and 200 is still returned. A malformed id string makes Guid.Parse throw,
                        // which gives 500.
                        multiheadGroup = MultiheadGroup.GetMultiHeadGroupByID(Guid.Parse(jsonMultiheadGroup.id));

                        if (multiheadGroup != null)
                        {
                            // The new name is written through the data service before the
                            // in-memory fields change, so the stored name is updated even if a
                            // later step returns 400.
                            extenderDataService.UpdateMultiHeadGroupName(multiheadGroup.ID, jsonMultiheadGroup.name);

                            multiheadGroup.Name = jsonMultiheadGroup.name;
                            multiheadGroup.Type = requestedType;
                            multiheadGroup.Alignment = jsonMultiheadGroup.alignment;
                            // Connections are dropped before membership changes, while the member
                            // list still reflects the old group.
                            multiheadGroup.DisconnectAllConnections();

                            // The loop walks the global extender list rather than the group's own
                            // list. This lets it remove entries from multiheadGroup.Extenders
                            // without changing the collection being enumerated.
                            foreach (var extender in KvmProtocol.ExtenderManager.AssociatedExtenders)
                            {
                                if (extender.MultiheadGroup == multiheadGroup)
                                {
                                    // Members missing from the requested list leave the group:
                                    // they are removed from the member list, their stored index
                                    // rows are deleted, and their back-reference is cleared.
                                    if (jsonMultiheadGroup.extenders.FirstOrDefault(x => x == extender.ExtenderID.ToString()) == null)
                                    {
                                        multiheadGroup.Extenders.Remove(extender);
                                        MultiheadGroup.DeleteExtenderIndicesFromDatabase(extender, multiheadGroup);
                                        extender.MultiheadGroup = null;
                                    }
                                    // Members whose remote flag no longer fits the requested type
                                    // are evicted too. For example, changing a VideoHub into a
                                    // ControlHub removes every local member even if its id is
                                    // still in the request.
                                    if ((!extender.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.ControlHub) || (extender.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.VideoHub))
                                    {
                                        multiheadGroup.Extenders.Remove(extender);
                                        MultiheadGroup.DeleteExtenderIndicesFromDatabase(extender, multiheadGroup);
                                        extender.MultiheadGroup = null;
                                    }
                                }
                            }

                            // New ids are added after the removals. An unknown id here returns 400
                            // with the rename, field changes and removals already applied, and
                            // db.SaveChanges is not reached.
                            foreach (string extenderID in jsonMultiheadGroup.extenders)
                            {
                                BaseKvmExtender multiheadGroupMemberToAdd = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));

                                if (multiheadGroupMemberToAdd == null)
                                {
                                    return new BadRequestObjectResult("ExtenderId was null");
                                }

                                // Ids that are already members are skipped, so repeating an id in
                                // the request does not add the extender twice.
                                if(!multiheadGroup.Extenders.Contains(multiheadGroupMemberToAdd))
                                {
                                    if ((multiheadGroupMemberToAdd.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.ControlHub)
                                    || (!multiheadGroupMemberToAdd.IsRemote && requestedType == MultiheadGroup.MultiheadGroupType.VideoHub))
                                    {
                                        multiheadGroup.Extenders.Add(multiheadGroupMemberToAdd);
                                        // The group is persisted once for each newly added member,
                                        // so three new members mean three writes. If nothing new
                                        // is added, this branch writes nothing beyond the rename
                                        // and the index deletions.
                                        MultiheadGroup.AddOrUpdateDatabase(multiheadGroup);
                                    }
                                }
                            }
                        }
                        db.SaveChanges();
                    }
                }

                return new OkResult();
            }
            catch (Exception ex)
            {
                // The failure text and the exception are logged separately; the caller only
                // receives a bare 500 with no body.
                _logger.Error("Error AddMultiheadGroup");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Same create-or-update flow as AddMultiheadGroup, but a splithead group has no type, so
        /// every found extender is accepted regardless of its remote flag. Persistence goes through
        /// SplitHeadManager.
        /// </summary>
        public IActionResult AddSplitheadGroup(JsonMultiheadGroup jsonSplitheadGroup, string username)
        {
            try
            {
                if (jsonSplitheadGroup.alignment == 2 && jsonSplitheadGroup.extenders.Count > 4)
                {
                    return new BadRequestObjectResult("Only 4 extenders are allowed in quad view");
                }

                SplitHeadGroup splitheadGroup = null;

                if (jsonSplitheadGroup.id == string.Empty)
                {
                    // This constructor receives the new Guid, the name and the alignment all at
                    // once.
                    splitheadGroup = new SplitHeadGroup(Guid.NewGuid(), jsonSplitheadGroup.name, jsonSplitheadGroup.alignment);

                    foreach (string extenderID in jsonSplitheadGroup.extenders)
                    {
                        var splitheadGroupMemberToAdd = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));

                        if (splitheadGroupMemberToAdd == null)
                        {
                            return new BadRequestObjectResult("ExtenderId was null");
                        }
                        // The create path has no Contains check, so an id repeated in the request
                        // adds the same extender twice.
                        splitheadGroup.Extenders.Add(splitheadGroupMemberToAdd);
                    }

                    _logger.Debug(username + " added Splitheadgroup: " + splitheadGroup.Name);
                    // Registration happens before the disconnect, mirroring the multihead create
                    // path.
                    SplitHeadManager.Add(splitheadGroup);
                    splitheadGroup.DisconnectAllConnections();
                }
                else
                {
                    using (var db = new SwitchingManagerContext())
                    {
                        // An unknown Guid skips the edit and still returns 200; a malformed id
                        // makes Guid.Parse throw and gives 500.
                        splitheadGroup = SplitHeadManager.GetSplitHeadGroupByID(Guid.Parse(jsonSplitheadGroup.id));

                        if (splitheadGroup != null)
                        {
                            extenderDataService.UpdateSplitHeadGroupName(splitheadGroup.ID, jsonSplitheadGroup.name);

                            splitheadGroup.Name = jsonSplitheadGroup.name;
                            splitheadGroup.Alignment = jsonSplitheadGroup.alignment;
                            splitheadGroup.DisconnectAllConnections();

                            foreach (var extender in KvmProtocol.ExtenderManager.AssociatedExtenders)
                            {
                                // Only membership against the requested list is checked here;
                                // unlike multihead groups, there is no eviction based on the
                                // remote flag.
                                if (extender.SplitheadGroup == splitheadGroup)
                                {
                                    if (jsonSplitheadGroup.extenders.FirstOrDefault(x => x == extender.ExtenderID.ToString()) == null)
                                    {
                                        splitheadGroup.Extenders.Remove(extender);
                                        SplitHeadManager.DeleteExtenderIndicesFromDatabase(extender, splitheadGroup);
                                        extender.SplitheadGroup = null;
                                    }
                                }
                            }

                            foreach (string extenderID in jsonSplitheadGroup.extenders)
                            {
                                // An unknown id returns 400 at this point, after the rename and
                                // removals have already been applied.
                                BaseKvmExtender splitHeadGroupMemberToAdd = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));

                                if (splitHeadGroupMemberToAdd == null)
                                {
                                    return new BadRequestObjectResult("ExtenderId was null");
                                }

                                if(!splitheadGroup.Extenders.Contains(splitHeadGroupMemberToAdd))
                                {
                                    splitheadGroup.Extenders.Add(splitHeadGroupMemberToAdd);
                                }

                                // This runs for every requested id, including ids that were
                                // already members. An update listing four extenders therefore
                                // persists the group four times.
                                SplitHeadManager.AddOrUpdateDatabase(splitheadGroup);
                            }
                        }

                        db.SaveChanges();
                    }
                }

                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error AddSplitheadGroup");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Applies each property of the JSON object to the same-named public property of the
        /// extender's runtime type, converting the value according to that property's type. Unknown
        /// names, enum values that fail to parse, signed integers and unsupported types are
        /// silently ignored. The call returns 200 even if nothing was written.
        /// </summary>
        public IActionResult ChangeExtenderSettings(string extenderID, JsonElement settings, string username)
        {
            try
            {
                // The advanced-mode flag blocks this whole endpoint with 409 before any lookup
                // takes place.
                if (GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is enabled");
                }

                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
                if (extender == null)
                {
                    _logger.Error("ExtenderId was null");
                    return new NotFoundResult();
                }

                // settings must be a JSON object. For an array or a scalar, EnumerateObject
                // throws, and the catch below turns that into 500.
                foreach (var dataCat in settings.EnumerateObject())
                {
                    var key = dataCat.Name;
                    // JsonElement.ToString gives the raw text for strings and numbers, so both
                    // "19200" and 19200 reach the parsers below as the same text.
                    var value = dataCat.Value.ToString();

                    // Reflection lookup by exact, case-sensitive name. A key such as "ddc" finds
                    // no property and is skipped.
                    var prop = extender.GetType().GetProperty(key);

                    if (prop != null)
                    {
                        // DDC and DDC1 are parsed as DDCSetting. An unparsable value leaves the
                        // property unchanged, and continue keeps the value away from the generic
                        // switch below.
                        if (prop.Name == "DDC" || prop.Name == "DDC1")
                        {
                            var ddc = DDCSetting.Auto;
                            bool enumResult = Enum.TryParse(value, out ddc);
                            if (enumResult)
                            {
                                prop.SetValue(extender, ddc);
                            }
                            continue;
                        }

                        // DataWidth and Baudrate follow the same pattern as DDC, each using its
                        // own enum type.
                        if (prop.Name == "DataWidth")
                        {
                            var dataWidth = DataWidth.unset;
                            bool enumResult = Enum.TryParse(value, out dataWidth);

                            if (enumResult)
                            {
                                prop.SetValue(extender, dataWidth);
                            }
                            continue;
                        }

                        if (prop.Name == "Baudrate")
                        {
                            var baudrate = Baudrate.unset;
                            bool enumResult = Enum.TryParse(value, out baudrate);

                            if (enumResult)
                            {
                                prop.SetValue(extender, baudrate);
                            }

                            continue;
                        }

                        // For enum properties, Type.GetTypeCode reports the underlying integer
                        // type, so enums other than the three handled above land in the numeric
                        // cases below.
                        switch (Type.GetTypeCode(prop.PropertyType))
                        {
                            // Signed integer properties are matched but deliberately left
                            // unwritten.
                            case TypeCode.Int16:
                            case TypeCode.Int32:
                            case TypeCode.Int64:
                                break;
                            case TypeCode.UInt16:
                            case TypeCode.UInt32:
                            case TypeCode.UInt64:
                                // Convert.ChangeType throws on out-of-range text. For example,
                                // "70000" for a UInt16 gives OverflowException, so the request
                                // returns 500 with the earlier keys already applied.
                                prop.SetValue(extender, Convert.ChangeType(value, prop.PropertyType));
                                break;
                            case TypeCode.Boolean:
                                // Changing one of the listed channel flags on a multihead member
                                // writes the same value to every member of that group, this
                                // extender included, so the group's channels stay consistent.
                                if ((key == "ConnectChanelVideo" || key == "ConnectChanelVideo1" || key == "ConnectChanelUSBHID" || key == "ConnectChanelUSB2" || key == "ConnectChanelAudio" || key == "ConnectChanelSerial") && extender.MultiheadGroup != null)
                                {
                                    foreach (IKvmExtender ext in extender.MultiheadGroup.Extenders)
                                    {
                                        prop.SetValue(ext, bool.Parse(value));
                                    }
                                }
                                else
                                {
                                    prop.SetValue(extender, bool.Parse(value));
                                }
                                break;
                            case TypeCode.String:
                                // String properties take the text unchanged.
                                prop.SetValue(extender, value);
                                break;
                            case TypeCode.Byte:
                                // byte.Parse throws for text outside 0 to 255, such as "300",
                                // which ends the request with 500.
                                prop.SetValue(extender, byte.Parse(value));
                                break;
                            // Any other property type, such as objects, doubles or dates, is
                            // accepted but not written.
                            default:
                                break;
                        };
                    }
                }

                _logger.Debug("User: " + username + ", changed Extender Settings of " + extender.Id);
                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error ChangeExtenderSettings()");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Returns the decimal ids of every associated extender. The advanced-mode check sits
        /// outside the try, so it runs before any list access.
        /// </summary>
        public IActionResult GetAllExtenders()
        {
            if (GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is enabled");
            }
            try
            {
                // Ids come out in the order of the global list, written as strings to match the
                // form other endpoints expect.
                List<string> extenderListAsStrings = KvmProtocol.ExtenderManager.AssociatedExtenders.Select(extender => extender.ExtenderID.Value.ToString()).ToList();
                return new OkObjectResult(extenderListAsStrings);
            }
            catch (Exception ex)
            {
                _logger.Error("Error GetAllExtenders()");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Pairs each extender id with its network address. This endpoint has no advanced-mode
        /// check.
        /// </summary>
        public IActionResult GetIpForExtenders()
        {
            try
            {
                // ToList copies the global list first, so the loop is unaffected if the list
                // changes while addresses are being resolved.
                var extenderlist = KvmProtocol.ExtenderManager.AssociatedExtenders.ToList();
                var ipList = new List<IpExtender>();

                foreach (var extender in extenderlist)
                {
                    // If no address is resolved for an id, ToString on the result throws, and the
                    // whole request returns 500 instead of a partial list.
                    string ip = KvmProtocol.GetAddressfromID(extender.ExtenderID).ToString();
                    string extenderID = extender.ExtenderID.Value.ToString();
                    ipList.Add(new IpExtender(extenderID, ip));
                }
                return new OkObjectResult(ipList);
            }
            catch (Exception ex)
            {
                _logger.Error("Error GetIpForExtenders()");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Describes one extender by reflecting over all of its public properties. Properties with
        /// a public setter go into Settings and all other properties go into Info. The response is
        /// serialized to indented JSON text with Newtonsoft, and that text is the result value.
        /// </summary>
        public IActionResult GetExtenderInfo(string extenderID)
        {
            var response = new ExtenderJson();

            try
            {
                if (GlobalSettings.Current.APIAdvancedMode)
                {
                    return new ConflictObjectResult("ApiAdvancedmode is enabled");
                }

                // Only this lookup trims the id, so " 12 " finds extender 12 here. A null id
                // throws and returns 500.
                extenderID = extenderID.Trim();

                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
                if (extender == null)
                {
                    _logger.Error("ExtenderId was null");
                    return new NotFoundResult();
                }

                response.DeviceId = extender.ExtenderID.Value.ToString();

                foreach (var prop in extender.GetType().GetProperties())
                {
                    // GetSetMethod(true) also returns non-public setters, so IsPublic is what
                    // separates settable properties from read-only ones.
                    if (prop.CanWrite && prop.GetSetMethod(true).IsPublic)
                    {
                        // Reading a list property is wrapped in its own try, so a throwing getter
                        // just drops that key instead of failing the whole response.
                        if (typeof(List<ulong>).IsAssignableFrom(prop.PropertyType))
                        {
                            try
                            {
                                response.Settings.Add(prop.Name, prop.GetValue(extender));
                            }
                            catch
                            {
                            }
                        }
                        else if (prop.PropertyType == typeof(IKvmExtender))
                        {
                            // Linked extenders are reduced to their Name, so the response never
                            // embeds a whole second extender object; a null link yields a null
                            // entry.
                            IKvmExtender ext = (IKvmExtender)prop.GetValue(extender);
                            if (ext != null)
                            {
                                try
                                {
                                    response.Settings.Add(prop.Name, ext.Name);
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                try
                                {
                                    response.Settings.Add(prop.Name, null);
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Other settable properties are read without a local try. A getter
                            // that throws here aborts the method and gives 500.
                            response.Settings.Add(prop.Name, prop.GetValue(extender));
                        }
                    }
                    else if (!prop.CanWrite || prop.GetSetMethod(true) == null || !prop.GetSetMethod(true).IsPublic)
                    {
                        // Read-only properties go into Info; each branch below has its own try, so
                        // a failing getter simply leaves the key out.
                        if (typeof(List<ulong>).IsAssignableFrom(prop.PropertyType))
                        {
                            try
                            {
                                response.Info.Add(prop.Name, prop.GetValue(extender));
                            }
                            catch
                            {
                            }
                        }

                        // Read-only links are reduced to the linked extender's Name in the same
                        // way as the settable ones.
                        if (prop.PropertyType == typeof(IKvmExtender))
                        {
                            IKvmExtender ext = (IKvmExtender)prop.GetValue(extender);
                            if (ext != null)
                            {
                                try
                                {
                                    response.Info.Add(prop.Name, ext.Name);
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                try
                                {
                                    response.Info.Add(prop.Name, null);
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Any other read-only value is added as it is, and a throwing getter
                            // is skipped silently.
                            try
                            {
                                response.Info.Add(prop.Name, prop.GetValue(extender));
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                }

                // ReferenceLoopHandling.Ignore drops properties that would point back into an
                // object already being written. StringEnumConverter writes enum names instead of
                // numbers, and the two IP converters are passed for address and endpoint values.
                var output = JsonConvert.SerializeObject(response, Formatting.Indented,
                    new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        Converters =
                        {
                            new StringEnumConverter(),
                            new IPAddressConverter(),
                            new IPEndPointConverter()
                        }
                    });

                return new OkObjectResult(output);
            }
            catch (Exception ex)
            {
                _logger.Error("Error getExtenderInfo");
                // Only the message is logged, not the stack trace, unlike the group methods, which
                // log the full exception.
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Returns only the requested properties of one extender, plus a DatabaseName entry taken
        /// from the data service. Unknown names are skipped, and a getter that throws yields an
        /// empty string for that key.
        /// </summary>
        public IActionResult GetExtenderProperties(string extenderID, List<string> propertyNames)
        {
            try
            {
                // The id "0" is answered with 404 without searching the extender list.
                if (extenderID == "0")
                {
                    return new NotFoundResult();
                }

                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));
                if (extender == null)
                {
                    _logger.Error("ExtenderId was null");
                    return new NotFoundResult();
                }

                var response = new ExtenderJson()
                {
                    DeviceId = extender.ExtenderID.Value.ToString()
                };

                foreach (var val in propertyNames)
                {
                    // The lookup is by exact, case-sensitive property name on the runtime type.
                    var prop = extender.GetType().GetProperty(val);

                    if (prop != null)
                    {
                        object propValue;
                        try
                        {
                            propValue = prop.GetValue(extender);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Exception happend while trying to get property " + val + " of extender " + extenderID);
                            _logger.Error(ex);
                            // The empty string stands in for the value, so the key still appears
                            // and the request does not fail.
                            propValue = "";
                        }

                        response.Settings.Add(prop.Name, propValue);
                    }
                }

                // The stored name is added after the requested properties. A null service or a
                // failing lookup throws here, which gives 500.
                response.Settings.Add("DatabaseName", extenderDataService.GetNameById(extender.ExtenderID.Value));
                var output = JsonConvert.SerializeObject(response, Formatting.Indented,
                    new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        Converters =
                        {
                            new StringEnumConverter(),
                            new IPAddressConverter(),
                            new IPEndPointConverter()
                        }
                    });

                return new OkObjectResult(output);
            }
            catch (Exception ex)
            {
                _logger.Error("Error hapend in GetExtenderProperties");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Lists every multihead group as a JsonMultiheadGroup, the same shape that
        /// AddMultiheadGroup accepts, with member ids written as strings.
        /// </summary>
        public IActionResult GetMultiheadGroups()
        {
            try
            {
                List<MultiheadGroup> mhGroups = MultiheadGroup.GetAllMultiHeadGroups();
                List<JsonMultiheadGroup> mhGroupsReturn = new List<JsonMultiheadGroup>();

                foreach (var mhGroup in mhGroups)
                {
                    var group = new JsonMultiheadGroup();
                    group.id = mhGroup.ID.ToString();
                    // A group with a null Name throws here, and the whole list request returns
                    // 500.
                    group.name = mhGroup.Name.ToString();
                    group.type = mhGroup.Type.ToString();
                    group.alignment = mhGroup.Alignment;
                    group.extenders = new List<string>();
                    foreach (var m in mhGroup.Extenders)
                    {
                        // Member ids come from ExtenderID.ToString().
                        group.extenders.Add(m.ExtenderID.ToString());
                    }
                    mhGroupsReturn.Add(group);
                }

                return new OkObjectResult(mhGroupsReturn);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting GetMultiheadGroups");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Deletes a multihead group in a fixed order: connections are dropped while the membership
        /// is intact, then each extender's back-reference is cleared, then the group is deleted.
        /// Unknown ids give 404; a malformed Guid gives 500.
        /// </summary>
        public IActionResult RemoveMultiheadGroup(string multiheadGroupID, string username)
        {
            try
            {
                MultiheadGroup multiheadToDelete = MultiheadGroup.GetMultiHeadGroupByID(Guid.Parse(multiheadGroupID));

                if (multiheadToDelete == null)
                {
                    return new NotFoundResult();
                }

                multiheadToDelete.DisconnectAllConnections();
                // ToList fixes the affected set before the loop clears the property that the Where
                // filter tests.
                List<BaseKvmExtender> effectedExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(x => x.MultiheadGroup == multiheadToDelete).ToList();

                foreach (BaseKvmExtender kvmExtender in effectedExtenders)
                {
                    if (kvmExtender.MultiheadGroup == multiheadToDelete)
                    {
                        kvmExtender.MultiheadGroup = null;
                    }
                }

                // Deletion runs only after no extender points at the group any more.
                MultiheadGroup.Delete(multiheadToDelete);
                _logger.Debug("User: " + username + ", removed Multiheadgroup: " + multiheadToDelete.Name);

                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while RemoveMultiheadGroup");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Same projection as GetMultiheadGroups; type stays unset because splithead groups have
        /// none.
        /// </summary>
        public IActionResult GetSplitheadGroups()
        {
            try
            {
                List<SplitHeadGroup> shGroups = SplitHeadManager.GetAllSplitHeadGroups();
                List<JsonMultiheadGroup> shGroupsReturn = new List<JsonMultiheadGroup>();

                foreach (var shGroup in shGroups)
                {
                    var group = new JsonMultiheadGroup();
                    group.id = shGroup.ID.ToString();
                    group.name = shGroup.Name.ToString();
                    group.alignment = shGroup.Alignment;
                    group.extenders = new List<string>();
                    foreach (var m in shGroup.Extenders)
                    {
                        group.extenders.Add(m.ExtenderID.ToString());
                    }
                    shGroupsReturn.Add(group);
                }

                return new OkObjectResult(shGroupsReturn);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting GetSplitheadGroups");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Mirror of RemoveMultiheadGroup for splithead groups: disconnect, clear back-references,
        /// then delete through SplitHeadManager.
        /// </summary>
        public IActionResult RemoveSplitheadGroup(string splitheadGroupID, string username)
        {
            try
            {
                SplitHeadGroup splitheadToDelete = SplitHeadManager.GetSplitHeadGroupByID(Guid.Parse(splitheadGroupID));

                if (splitheadToDelete == null)
                {
                    return new NotFoundResult();
                }

                splitheadToDelete.DisconnectAllConnections();
                // The affected extenders are copied to a list so clearing SplitheadGroup inside
                // the loop does not change which extenders are visited.
                List<BaseKvmExtender> effectedExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(x => x.SplitheadGroup == splitheadToDelete).ToList();

                foreach (BaseKvmExtender kvmExtender in effectedExtenders)
                {
                    if (kvmExtender.SplitheadGroup == splitheadToDelete)
                    {
                        kvmExtender.SplitheadGroup = null;
                    }
                }

                SplitHeadManager.Delete(splitheadToDelete);
                _logger.Debug("User: " + username + ", removed Splitheadgroup: " + splitheadToDelete.Name);

                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error while RemoveSplitheadGroup");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Returns the ids of live extenders that a user may access. A UniversalAdmin gets every
        /// live id. Other users get the union of their groups' extenders, limited to live ones. An
        /// unknown user gets an empty list with 200.
        /// </summary>
        public IActionResult GetExtendersForUser(long userID)
        {
            try
            {
                // The live ids are collected first and later used as the filter that drops
                // database entries for extenders that are no longer associated.
                List<string> allExtenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Select(ext => ext.ExtenderID.Value.ToString()).ToList();

                using (var db = new SwitchingManagerContext())
                {
                    // The long id is cast to ulong, so a negative id such as -1 becomes
                    // 18446744073709551615 and matches no user, which gives an empty list.
                    User user = db.Users.Include(x => x.Groups).FirstOrDefault(x => x.Id == (ulong)userID);

                    if (user == null)
                    {
                        return new OkObjectResult(new List<string>());
                    }

                    // The role is stored as text and is compared with the enum member's name.
                    if (user.Role == Enum.GetName(typeof(RoleType), RoleType.UniversalAdmin))
                    {
                        return new OkObjectResult(allExtenders);
                    }

                    List<string> extenderOfUser = new List<string>();
                    foreach (var userGroup in user.Groups)
                    {
                        var groupId = userGroup.Id;
                        // Each group is reloaded with its Extenders included, which costs one
                        // query per group the user belongs to.
                        Group group = db.Groups.Include(x => x.Extenders).FirstOrDefault(x => x.Id == groupId);
                        if (group != null)
                        {
                            extenderOfUser.AddRange(group.Extenders.Select(ext => ext.Id.ToString()).ToList());
                        }
                    }

                    // Worked case: group extenders 5, 7 and 7 with live ids 5 and 9 give the list
                    // 5. Intersect already drops repeats, and the Distinct after it leaves the
                    // result unchanged.
                    extenderOfUser = extenderOfUser.Intersect(allExtenders).ToList();
                    extenderOfUser = extenderOfUser.Distinct().ToList();
                    return new OkObjectResult(extenderOfUser);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting GetExtendersForUser");
                _logger.Error(ex.Message);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Always returns 200, because BlinkExtender logs and swallows its own errors and skips
        /// unknown ids.
        /// </summary>
        public IActionResult StartBlinkExtenders(List<ulong> extenderIDs)
        {
            BlinkExtender(extenderIDs, true);

            return new OkResult();
        }

        /// <summary>
        /// Same as StartBlinkExtenders with blinking turned off; the result is always 200.
        /// </summary>
        public IActionResult StopBlinkExtenders(List<ulong> extenderIDs)
        {
            BlinkExtender(extenderIDs, false);
            return new OkResult();
        }

        /// <summary>
        /// Sends a reboot to each listed extender and skips unknown ids. A failed reboot is only
        /// logged. The response echoes the requested ids, not the ones that actually rebooted.
        /// </summary>
        public IActionResult RebootExtenders(List<ulong> extenderIDs, string username)
        {
            try
            {
                foreach (ulong extenderID in extenderIDs)
                {
                    BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderID);

                    if (extender == null)
                    {
                        _logger.Error("ExtenderId was null");
                        continue;
                    }
                    var result = extender.Reboot();
                    // The reboot is logged before checking its result, so the log also records
                    // attempts that failed.
                    _logger.Debug("User: " + username + ", reboots " + extender.Id);

                    if (!result)
                    {
                        _logger.Error("Error while rebooting device: " + extenderID);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so extenders earlier in the list have already been
                // rebooted when 500 is returned.
                _logger.Error("Error while getting");
                _logger.Error(ex.Message);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
            return new OkObjectResult(extenderIDs);
        }

        /// <summary>
        /// Collects what still references an extender before it is deleted: its multihead group
        /// name, its mouse-glide configuration name and the names of permission groups that allow
        /// it.
        /// </summary>
        public IActionResult GetDeleteExtenderInfo(ulong id)
        {
            try
            {
                // If the extender is not found, a null is passed to the configuration lookup. A
                // found extender that does not implement IMouseGlideNSwitchExtender makes the cast
                // throw, which gives 500.
                var deleteExtenderInfo = new DeleteExtenderInfoJson
                {
                    ExtenderID = id,
                    MultiheadGroupName = MultiheadGroup.GetMultiHeadGroupByExtenderAddress(id)?.Name,
                    MgsGroupName = KvmProtocol.MgsConfigManager.GetMGSConfigurationByExtender((IMouseGlideNSwitchExtender)KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(ext => ext.ExtenderID == id))?.Name
                };

                // Permission groups store extender ids as strings, so the numeric id is converted
                // to a string for the comparison.
                List<KVM.Protocol.PermissionSystem.Group> groupsContainingTheExtender = KVM.Protocol.PermissionSystem.Authority.GetGroups().Where(group => group.AllowedExtenders.FirstOrDefault(ext => ext.Id == id.ToString()) != null).ToList();
                groupsContainingTheExtender.ForEach(group => deleteExtenderInfo.GroupNamesList.Add(group.Name));

                return new OkObjectResult(deleteExtenderInfo);
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetDeleteExtenderInfo");
                _logger.Error(ex.Message);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Removes an extender from the in-memory list only if no ExtenderIndex or VirtualMonitor
        /// row references it, it is found, and it is not Active. Every other case, including
        /// unknown or active extenders, gets the same 409 message.
        /// </summary>
        public IActionResult DeleteById(ulong id, string username)
        {
            try
            {
                using (var db = new SwitchingManagerContext())
                {
                    // These two tables hold the group index and virtual monitor rows that tie an
                    // extender to a multihead or mouse-glide configuration.
                    var exti = db.ExtenderIndexes.FirstOrDefault(x => x.ExtenderId == id);
                    var vmm = db.VirtualMonitors.FirstOrDefault(x => x.ExtenderId == id);
                    if (exti == null && vmm == null)
                    {
                        BaseKvmExtender ext = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID == id);

                        if (ext != null && !ext.Active)
                        {
                            // Only the in-memory list is changed here; this method removes no
                            // database row.
                            KvmProtocol.ExtenderManager.AssociatedExtenders.Remove(ext);
                            _logger.Debug("User: " + username + ", delets offline Extender " + ext.Id);

                            return new OkResult();
                        }
                    }
                }

                return new ConflictObjectResult("Extender is in MGS or MH config, please remove before delete");
            }
            catch (Exception ex)
            {
                _logger.Error("Error in DeleteById");
                _logger.Error(ex.Message);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Delegates to the extender manager and maps its ServiceResult, without a local try.
        /// </summary>
        public IActionResult DeleteAllOfflineExtenders(bool remote, string username)
        {
            ServiceResult result = KvmProtocol.ExtenderManager.DeleteAllOfflineExtenders(remote, username);
            return ConvertServiceResultToActionResult(result);
        }

        /// <summary>
        /// Returns the stored name for an id; a null and an empty name both come back as an empty
        /// string with 200.
        /// </summary>
        public IActionResult GetDataBaseName(ulong id)
        {
            try
            {
                string name = extenderDataService.GetNameById(id);

                if (!string.IsNullOrEmpty(name))
                {
                    return new OkObjectResult(name);
                }
                else
                {
                    return new OkObjectResult(string.Empty);
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error in GetDataBaseName");
                _logger.Error(ex.Message);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Debug view of multicast groups. For each group it lists the id, address, main local
        /// extender and passive extenders, sorted by id, together with the ids missing between the
        /// lowest and highest id and any ids that occur more than once.
        /// </summary>
        public IActionResult GetMCGroup()
        {
            try
            {
                var mcg = KvmProtocol.ExtenderManager.GetMCGroup();
                List<MCGroup> tempMcGroup = new List<MCGroup>();

                foreach (var group in mcg)
                {
                    MCGroup mg = new MCGroup();
                    mg.ID = group.ID;
                    mg.IP = group.McAddress.ToString();
                    var localExtender = group.GetMainLocalExtender();
                    if (localExtender != null)
                    {
                        // ExtenderID stays 0 when a group has no main local extender.
                        mg.ExtenderID = localExtender.ExtenderID.Value;
                    }
                    foreach (var passiveExtender in group.PassiveExtenders)
                    {
                        mg.PassiveExtenders.Add(passiveExtender.ExtenderID.Value);
                    }

                    tempMcGroup.Add(mg);
                }

                var MCGroups = tempMcGroup.OrderBy(o => o.ID).ToList();

                var MCGroupIds = tempMcGroup.Select(x => x.ID).ToList();
                List<uint> MCGroupGaps = new List<uint>();
                MCGroupIds.Sort();

                // Worked case: ids 3, 5, 5 and 8 give gaps 4, 6 and 7. The scan runs from 3 up to
                // 7 and stops before the highest id. With no groups, the loop never runs.
                uint gapCheck = MCGroupIds.Count > 0 ? MCGroupIds[0] : 0;
                while (MCGroupIds.Count > 0 && gapCheck < MCGroupIds.Last())
                {
                    // Contains is a linear search, so the cost grows with the span between the
                    // lowest and highest id, not just with the number of groups.
                    if (!MCGroupIds.Contains(gapCheck))
                    {
                        MCGroupGaps.Add(gapCheck);
                    }
                    gapCheck += 1;
                }

                // Groups equal ids together and keeps each id that occurs more than once; the
                // example above yields 5.
                var dupes = from x in MCGroupIds
                            group x by x into g
                            where g.Count() > 1
                            select g.Key;

                DebugGroups mgg = new DebugGroups();
                mgg.MCGroups = MCGroups;
                // Gaps and duplicates are joined with commas, giving an empty string when there
                // are none.
                mgg.GoupGaps = string.Join(',', MCGroupGaps);
                mgg.Duplicates = string.Join(',', dupes);

                var output = JsonConvert.SerializeObject(mgg, Formatting.Indented);
                return new OkObjectResult(output);
            }
            catch (Exception)
            {
                // This catch returns 500 without logging the exception.
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// For each mouse-glide configuration, loads its virtual monitors, finds the live extenders
        /// those monitors point to, and records their USB and partner state. There is no try here,
        /// so an exception reaches the caller.
        /// </summary>
        public IActionResult GetMSGConfigs()
        {
            List<msgconfig> configs = new List<msgconfig>();

            using (var db = new SwitchingManagerContext())
            {
                List<MouseGlideSwitchConfiguration> dbConfigs = db.MouseGlideSwitchConfigurations.Include(x => x.VirtualMonitors).ToList();
                foreach (var dbc in dbConfigs)
                {
                    var c = new msgconfig() { Name = dbc.Name, Guid = dbc.Guid, Id = dbc.Id };
                    var dbids = dbc.VirtualMonitors.Select(x => x.ExtenderId).ToList();
                    // Monitor extenders with no live counterpart are omitted, and the order
                    // follows the global list rather than the monitors.
                    List<BaseKvmExtender> dbexts = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(e => dbids.Contains(e.ExtenderID.Value)).ToList();
                    foreach (var dbe in dbexts)
                    {
                        var ex = new debugextender();
                        ex.ExtenderId = dbe.ExtenderID.Value;
                        ex.IsRemote = dbe.IsRemote;
                        ex.USBHIDMode = dbe.USBHIDMode;
                        if (dbe.VideoPartner != null)
                        {
                            // The partner's channel flags are read after casting it to
                            // BaseKvmExtender; its other values come through the partner reference
                            // directly.
                            var partner = new debugextender()
                            {
                                ExtenderId = dbe.VideoPartner.ExtenderID.Value,
                                IsRemote = dbe.VideoPartner.IsRemote,
                                USBHIDMode = dbe.VideoPartner.USBHIDMode,
                                UsbPartnerID = dbe.VideoPartner.UsbPartnerID.Value,
                                ConnectChanelUSB2 = (dbe.VideoPartner as BaseKvmExtender).ConnectChanelUSB2,
                                ConnectChanelUSBHID = (dbe.VideoPartner as BaseKvmExtender).ConnectChanelUSBHID,
                            };
                            ex.VideoPartner = partner;
                        }
                        ex.UsbPartnerID = dbe.UsbPartnerID.Value;
                        ex.ConnectChanelUSB2 = dbe.ConnectChanelUSB2;
                        ex.ConnectChanelUSBHID = dbe.ConnectChanelUSBHID;
                        c.Extenders.Add(ex);
                    }

                    configs.Add(c);
                }
            }

            var output = JsonConvert.SerializeObject(configs, Formatting.Indented);
            return new OkObjectResult(output);
        }

        /// <summary>
        /// Messages are limited to 250 UTF-16 characters, and null is rejected with the same 400
        /// text. The lookup happens outside the try.
        /// </summary>
        public IActionResult SendMessageToExtender(string extenderID, string message)
        {
            if (message == null || message.Length > 250)
            {
                return new BadRequestObjectResult("Max length of message is 250");
            }

            BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value.ToString().Equals(extenderID));

            if (extender == null)
            {
                _logger.Error("ExtenderId was null");
                return new NotFoundResult();
            }

            try
            {
                // Only the send itself is inside the try; an exception from it gives 500.
                extender.SendMessageToExtender(message);
                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error GetIpForExtenders()");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Logs an extender in with the given credentials. Null fields give 400, while empty
        /// strings pass on to the extender.
        /// </summary>
        public IActionResult ExtenderLogin(ExtenderLoginJson loginCredentials)
        {
            if (loginCredentials.UserName == null || loginCredentials.Password == null)
            {
                return new BadRequestObjectResult("Empty username or password");
            }

            BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == loginCredentials.ExtenderID);

            if (extender == null)
            {
                _logger.Error("Extender not found");
                return new NotFoundResult();
            }
            // The extender's ServiceResult decides the status: for example, a Conflict with a
            // message becomes 409 carrying that message.
            ServiceResult result = extender.ExtenderLogin(loginCredentials.UserName, loginCredentials.Password);

            return ConvertServiceResultToActionResult(result);

        }

        /// <summary>
        /// Ends the extender's session with the admin-command reason and maps the returned
        /// ServiceResult to a status.
        /// </summary>
        public IActionResult ExtenderLogout(ulong id)
        {
            BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == id);

            if (extender == null)
            {
                _logger.Error("Extender not found");
                return new NotFoundResult();
            }
            ServiceResult result = extender?.HandleLogoutRequest(SessionCloseReasonType.AdminCommand);

            return ConvertServiceResultToActionResult(result);
        }

        /// <summary>
        /// Requests a preview from a non-remote extender and returns the bitmap bytes. An unknown
        /// or remote extender gives a bare 400.
        /// </summary>
        public IActionResult ExtenderPreview(ExtenderPreviewJson extenderPreviewData)
        {
            try
            {
                BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderPreviewData.ExtenderID && !x.IsRemote);

                if (extender == null)
                {
                    return new StatusCodeResult(StatusCodes.Status400BadRequest);
                }

                KvmProtocol.PreviewManager.RequestPreview(extender, extenderPreviewData.Scalefactor);
                // The request thread blocks for a fixed 10 seconds, and the bytes read next are
                // whatever the preview manager holds at that moment.
                System.Threading.Thread.Sleep(10000);

                byte[] jpgArray = KvmProtocol.PreviewManager.BitmapByteArray(extender.ExtenderID, false);
                return new OkObjectResult(jpgArray);
            }
            catch (Exception ex)
            {
                _logger.Error("Error ExtenderPreview()");
                _logger.Error(ex);
                return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Maps a ServiceResult to a status: Success gives 200 with no body, Conflict, NotFound and
        /// BadRequest carry the message, and Error or any unlisted type gives a bare 500.
        /// </summary>
        public static IActionResult ConvertServiceResultToActionResult(ServiceResult result)
        {
            switch (result.Type)
            {
                case ServiceResultType.Success:
                    return new OkResult();
                case ServiceResultType.Error:
                    return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
                case ServiceResultType.Conflict:
                    return new ConflictObjectResult(result.Message);
                case ServiceResultType.NotFound:
                    return new NotFoundObjectResult(result.Message);
                case ServiceResultType.BadRequest:
                    return new BadRequestObjectResult(result.Message);
                default:
                    return new StatusCodeResult((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Turns the notify LED on or off for each listed extender, skipping unknown ids and the
        /// VHD160 and VHD161 product types. An exception stops the remaining ids and is only
        /// logged.
        /// </summary>
        private void BlinkExtender(List<ulong> extenderIDs, bool blinking)
        {
            try
            {
                foreach (ulong extenderID in extenderIDs)
                {
                    BaseKvmExtender extender = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.ExtenderID.Value == extenderID);

                    if (extender != null && extender.ProductType != ProductType.VHD160 && extender.ProductType != ProductType.VHD161)
                    {
                        extender.SendNotifyLedCommand(blinking);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in Method ExtenderServie.BlinkExtender");
                _logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Output shape of GetMCGroup; the gap and duplicate lists are comma-joined strings.
        /// </summary>
        public class DebugGroups
        {
            public string GoupGaps { get; set; }
            public string Duplicates { get; set; }
            /// <summary>
            /// Derived from the list on each read, so it always equals the number of entries in
            /// MCGroups.
            /// </summary>
            public int IPCount { get { return MCGroups.Count; } }

            /// <summary>
            /// A public field rather than a property; Newtonsoft still serializes it, and it starts
            /// empty so IPCount never sees null.
            /// </summary>
            public List<MCGroup> MCGroups = new List<MCGroup>();
        }

        /// <summary>
        /// Flattened view of one multicast group for GetMCGroup; ExtenderID is 0 when no main local
        /// extender exists.
        /// </summary>
        public class MCGroup
        {
            public uint ID { get; set; }
            public string IP { get; set; }
            public ulong ExtenderID { get; set; }

            /// <summary>
            /// Starts empty so GetMCGroup can append passive extender ids directly.
            /// </summary>
            public List<ulong> PassiveExtenders = new List<ulong>();
        }
    }
}
