/*
 * Moves the whole SQLite database file in and out. Export closes pooled connections and returns
 * the file's bytes. Import writes the upload to a temp file, lets CheckDatabase test it, and only
 * if it passes replaces the live file and has the KVM stack reload it; the finally block deletes
 * the temp file whatever the outcome.
 */
using System;
using System.IO;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using Database;
using KVM.Protocol;
using KVM.Protocol.PermissionSystem;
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
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IActionResult ExportDatabase(string username)
        {
            // Pooled connections are closed first so none holds the file while it is read.
            SqliteConnection.ClearAllPools();
            byte[] database = File.ReadAllBytes(SwitchingManagerContext.DatabasePath);
            _logger.Info($"User: {username}, exported the database");
            return new FileContentResult(database, "application/octet-stream") { FileDownloadName = Path.GetFileName(SwitchingManagerContext.DatabasePath) };
        }

        /// <summary>
        /// Checks the uploaded database, then puts it in place of the current one; the KVM stack reads it again
        /// </summary>
        public IActionResult ImportDatabase(FileUploadApi fileUpload, string username)
        {
            if (fileUpload?.Files == null || fileUpload.Files.Count == 0)
            {
                return new BadRequestObjectResult("No database file");
            }
            // The live database stays untouched until this temp copy has passed the check.
            string upload = Path.GetTempFileName();
            try
            {
                using (var stream = File.Create(upload))
                {
                    // Only the first uploaded file is used.
                    fileUpload.Files[0].CopyTo(stream);
                }
                string refusal = CheckDatabase(upload);
                if (refusal != null)
                {
                    _logger.Warn($"User: {username}, import of the database {fileUpload.Files[0].FileName} refused: {refusal}");
                    return new BadRequestObjectResult(refusal);
                }
                // Before the swap, pooled connections are closed and the old -wal and -shm files
                // removed, so no open handle or leftover log of the old database acts on the
                // imported file; File.Delete does nothing when they are absent.
                SqliteConnection.ClearAllPools();
                File.Delete(SwitchingManagerContext.DatabasePath + "-wal");
                File.Delete(SwitchingManagerContext.DatabasePath + "-shm");
                File.Copy(upload, SwitchingManagerContext.DatabasePath, true);
                KvmProtocol.ReloadDatabase();
                _logger.Info($"User: {username}, imported the database {fileUpload.Files[0].FileName}");
                return new OkResult();
            }
            catch (Exception ex)
            {
                // Errors while saving, checking or swapping are logged and answered with 500.
                _logger.Error("Error ImportDatabase");
                _logger.Error(ex);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
            finally
            {
                File.Delete(upload);
            }
        }

        /// <summary>
        /// Why the file can't be imported: it is no database of this program, or it holds more admins than the licence allows; null when it can
        /// </summary>
        private static string CheckDatabase(string path)
        {
            // Pooling is off so the connection truly closes when the using ends and the temp file
            // can then be deleted.
            using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
            {
                var command = connection.CreateCommand();
                // Naming these columns makes the query fail on a file without such a Users table,
                // and that SqliteException is what marks the file as foreign.
                command.CommandText = "SELECT COUNT(*) FROM (SELECT Id, Username, Password, Role FROM Users) WHERE Role = $role";
                // Roles are stored by name, so the text UniversalAdmin is compared.
                command.Parameters.AddWithValue("$role", RoleType.UniversalAdmin.ToString());
                try
                {
                    connection.Open();
                    long admins = (long)command.ExecuteScalar();
                    // Example: with 2 admins allowed, a file with 3 UniversalAdmin users is
                    // refused and one with 2 is accepted.
                    if (admins > Licensing.AllowedAdmins)
                    {
                        return $"The database holds {admins} admins, the licence allows {Licensing.AllowedAdmins}";
                    }
                }
                catch (SqliteException)
                {
                    return "The file is not a database of this program";
                }
            }
            return null;
        }
    }
}
