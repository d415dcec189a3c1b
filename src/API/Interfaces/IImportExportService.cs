/*
 * Contract for exporting the database file and importing an uploaded one.
 */
using API.Helpers;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IImportExportService
    {
        IActionResult ImportDatabase(FileUploadApi fileUpload, string username);
        IActionResult ExportDatabase(string username);
    }
}
