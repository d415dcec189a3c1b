using System;
using System.IO;
using API.Helpers;
using API.Interfaces;
using Database;
using KVM.Protocol;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;

namespace API.Services
{
    /// <summary>
    /// Export of the database file, and import of one in its place
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ImportExportService));

        public IActionResult ExportDatabase(string username)
        {
            SqliteConnection.ClearAllPools();
            byte[] database = File.ReadAllBytes(SwitchingManagerContext.DatabasePath);
            _logger.Info($"User: {username}, exported the database");
            return new FileContentResult(database, "application/octet-stream") { FileDownloadName = Path.GetFileName(SwitchingManagerContext.DatabasePath) };
        }

        /// <summary>
        /// Puts the uploaded database in place of the current one; the KVM stack reads it again
        /// </summary>
        public IActionResult ImportDatabase(FileUploadApi fileUpload, string username)
        {
            if (fileUpload?.Files == null || fileUpload.Files.Count == 0)
            {
                return new BadRequestObjectResult("No database file");
            }
            try
            {
                SqliteConnection.ClearAllPools();
                File.Delete(SwitchingManagerContext.DatabasePath + "-wal");
                File.Delete(SwitchingManagerContext.DatabasePath + "-shm");
                using (var stream = File.Create(SwitchingManagerContext.DatabasePath))
                {
                    fileUpload.Files[0].CopyTo(stream);
                }
                KvmProtocol.ReloadDatabase();
                _logger.Info($"User: {username}, imported the database {fileUpload.Files[0].FileName}");
                return new OkResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error ImportDatabase");
                _logger.Error(ex);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
