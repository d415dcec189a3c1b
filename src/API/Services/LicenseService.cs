/*
 * Exposes the KVM stack's Licensing: the licence state with the allowed admin count, unlocking by
 * key, and uploading hardware licence files. Results from the stack become HTTP results through
 * ExtenderService.ConvertServiceResultToActionResult.
 */
using System.IO;
using API.Helpers;
using API.Interfaces;
using API.Models;
using KVM.Protocol.Classes;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.PermissionSystem;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// Licences, through the licensing of the KVM stack
    /// </summary>
    public class LicenseService : ILicenseService
    {
        public IActionResult GetLicensesUnlock()
        {
            return new OkObjectResult(new { Licensing.Licensed, Licensing.AllowedAdmins });
        }

        public IActionResult UnlockLicensesKey(LicensesKey licensesKey)
        {
            // A missing body gives a null key, which is passed on to Licensing.UnlockKey as it is.
            return ExtenderService.ConvertServiceResultToActionResult(Licensing.UnlockKey(licensesKey?.Key));
        }

        public IActionResult UploadHardwareLicenses(FileUploadApi files)
        {
            if (files?.Files == null || files.Files.Count == 0)
            {
                return new BadRequestObjectResult("No licence file");
            }
            // Files are uploaded in order and the loop stops at the first one not answered with
            // Success, so files before it stay uploaded and later ones are not tried.
            foreach (var file in files.Files)
            {
                using (var stream = new MemoryStream())
                {
                    file.CopyTo(stream);
                    ServiceResult result = Licensing.UploadLicenseFile(file.FileName, stream.ToArray());
                    if (result.Type != ServiceResultType.Success)
                    {
                        return ExtenderService.ConvertServiceResultToActionResult(result);
                    }
                }
            }
            return new OkResult();
        }
    }
}
