/*
 * Update upload, activation and status operations; Status takes several extender ids, and Program
 * registers UpdateService per request.
 */
using API.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IUpdateService
    {
        IWebHostEnvironment WebHostEnvironment { get; set; }
        IActionResult SendAndActivateUpdate(FileUploadApi files, string id, string username);
        IActionResult SendUpdate(FileUploadApi files, string id, string username);
        IActionResult ActivateUpdate(string id, string username);
        IActionResult Status(string[] extenderIds);
    }
}
