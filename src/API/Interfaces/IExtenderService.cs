/*
 * Contract of the extender operations the API exposes: listing and inspecting extenders, changing
 * their settings, managing multi-head and split-head groups, blinking, rebooting, deleting,
 * messaging and extender login. Every method returns an IActionResult, so an implementation
 * decides the HTTP status and body itself.
 */
using System.Collections.Generic;
using System.Text.Json;
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IExtenderService
    {
        IActionResult GetAllExtenders();
        IActionResult GetExtendersForUser(long userID);
        /// <summary>
        /// Some calls name an extender by a string id and others by a ulong id, so a caller may
        /// have to convert between the two forms.
        /// </summary>
        IActionResult GetExtenderInfo(string extenderID);
        IActionResult GetIpForExtenders();
        IActionResult GetExtenderProperties(string extenderID, List<string> propertyNames);
        /// <summary>
        /// Settings arrive as a raw JsonElement, so parsing and checking them is left to the
        /// implementation.
        /// </summary>
        IActionResult ChangeExtenderSettings(string extenderID, JsonElement settings, string username);
        IActionResult GetMultiheadGroups();
        IActionResult AddMultiheadGroup(JsonMultiheadGroup jsonMultiheadGroup, string username);
        IActionResult RemoveMultiheadGroup(string multiheadGroupID, string username);
        IActionResult GetSplitheadGroups();
        IActionResult AddSplitheadGroup(JsonMultiheadGroup jsonSplitheadGroup, string username);
        IActionResult RemoveSplitheadGroup(string splitheadGroupID, string username);
        IActionResult StartBlinkExtenders(List<ulong> extenderIDs);
        IActionResult StopBlinkExtenders(List<ulong> extenderIDs);
        IActionResult RebootExtenders(List<ulong> extenderIDs, string username);
        IActionResult GetDeleteExtenderInfo(ulong id);
        IActionResult DeleteById(ulong id, string username);
        IActionResult DeleteAllOfflineExtenders(bool remote, string username);
        IActionResult GetDataBaseName(ulong id);
        IActionResult GetMCGroup();
        IActionResult GetMSGConfigs();
        IActionResult SendMessageToExtender(string extenderID, string message);
        IActionResult ExtenderLogin(ExtenderLoginJson loginCredentials);
        IActionResult ExtenderLogout(ulong id);
        IActionResult ExtenderPreview(ExtenderPreviewJson extenderPreviewData);
    }
}
