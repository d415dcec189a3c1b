/*
 * Routes license requests under License to ILicenseService: listing unlockable licenses, unlocking
 * with a submitted key, and uploading hardware license files as form data. The class has no
 * [Authorize] attribute of its own.
 */
using API.Controllers;
using API.Helpers;
using API.Interfaces;
using API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class LicenseController : ControllerBase
    {
        private ILicenseService _licenseService;

        public LicenseController(ILicenseService licenseService)
        {
            _licenseService = licenseService;
        }

        [HttpGet("getlicensesUnlock")]
        public IActionResult GetLicensesUnlock()
        {
            IActionResult iar = _licenseService.GetLicensesUnlock();
            return iar;
        }

        /// <summary>
        /// With [ApiController], a complex parameter with no binding attribute, such as
        /// licenseKeysAPI, is bound from the request body.
        /// </summary>
        [HttpPost("unlocklicenseKey")]
        public IActionResult UnlockLicensesKey(LicensesKey licenseKeysAPI)
        {
            IActionResult iar = _licenseService.UnlockLicensesKey(licenseKeysAPI);
            return iar;
        }
        [HttpPost("uploadhwlicenses")]
        public IActionResult UploadHardwareLicenses([FromForm] FileUploadApi files)
        {
            IActionResult iar = _licenseService.UploadHardwareLicenses(files);
            return iar;
        }
    }
}
