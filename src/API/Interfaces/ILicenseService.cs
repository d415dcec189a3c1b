/*
 * Contract for reading the licence state, unlocking by key and uploading hardware licence files.
 */
using API.Helpers;
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface ILicenseService
    {
        IActionResult GetLicensesUnlock();
        IActionResult UnlockLicensesKey(LicensesKey licensesKey);
        IActionResult UploadHardwareLicenses(FileUploadApi files);
    }
}
