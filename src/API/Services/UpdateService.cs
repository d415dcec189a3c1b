/*
 * Sends firmware files to extenders and activates them. SendUpdate stores the first uploaded file
 * in an updates folder under the content root and hands that path to the extender's SendFirmware;
 * ActivateUpdate calls ActivateFirmware, and SendAndActivateUpdate chains the two. Status reports
 * update state and firmware for several extenders, refusing the whole list when one id is unknown.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using KVM.Protocol.Classes.Extender;
using log4net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// Firmware updates of the extenders
    /// </summary>
    public class UpdateService : IUpdateService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Must be set before SendUpdate runs, as its ContentRootPath gives the storage folder.
        /// </summary>
        public IWebHostEnvironment WebHostEnvironment { get; set; }

        public IActionResult SendAndActivateUpdate(FileUploadApi files, string id, string username)
        {
            IActionResult result = SendUpdate(files, id, username);
            // The send result must be an OkResult; any other type, including OkObjectResult, is
            // returned as it is without activating.
            return result is OkResult ? ActivateUpdate(id, username) : result;
        }

        /// <summary>
        /// Stores the firmware file under the content root and sends it to the extender
        /// </summary>
        public IActionResult SendUpdate(FileUploadApi files, string id, string username)
        {
            // The extender is looked up before the files are checked, so an unknown id gives 404
            // even when no file was sent.
            BaseKvmExtender extender = KvmHelpers.FindExtender(id);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + id);
            }
            if (files?.Files == null || files.Files.Count == 0)
            {
                return new BadRequestObjectResult("No firmware file");
            }
            string directory = Path.Combine(WebHostEnvironment.ContentRootPath, "updates");
            Directory.CreateDirectory(directory);
            // Path.GetFileName keeps only the name part of the uploaded file name, so the file
            // lands in the updates folder, and File.Create overwrites a file of the same name
            // there.
            string path = Path.Combine(directory, Path.GetFileName(files.Files[0].FileName));
            using (var stream = File.Create(path))
            {
                files.Files[0].CopyTo(stream);
            }
            _logger.Info($"User: {username}, sends update {path} to extender {id}");
            return ExtenderService.ConvertServiceResultToActionResult(extender.SendFirmware(path));
        }

        public IActionResult ActivateUpdate(string id, string username)
        {
            BaseKvmExtender extender = KvmHelpers.FindExtender(id);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + id);
            }
            _logger.Info($"User: {username}, activates the update of extender {id}");
            return ExtenderService.ConvertServiceResultToActionResult(extender.ActivateFirmware());
        }

        public IActionResult Status(string[] extenderIds)
        {
            // FindExtenders gives null entries for unknown ids, so this check must precede the
            // projection; a null id array gives an empty list.
            var extenders = KvmHelpers.FindExtenders(extenderIds, out string unknownId);
            if (unknownId != null)
            {
                return new NotFoundObjectResult("Extender not found: " + unknownId);
            }
            return new OkObjectResult(extenders.Select(x => new
            {
                ExtenderId = x.Id,
                x.UpdateState,
                x.Firmware,
                x.PendingFirmware
            }).ToList());
        }
    }
}
