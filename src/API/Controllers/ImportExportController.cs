/*
 * Handles database import and export for authenticated users by passing the requesting user to
 * IImportExportService. After an import it broadcasts a DatabaseImported message through the
 * WebSocket service.
 */
using API.Interfaces;
using API.Services.Payload;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Reflection;
using Database;
using API.Helpers;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class ImportExportController : KVMControllerBase
    {
        private readonly IImportExportService _importExportService;
        private readonly IWebSocketService _webSocketService;
      
        private static readonly ILog _logger =
           LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public ImportExportController(IImportExportService importExportService, IWebSocketService webSocketService)
        {
            _importExportService = importExportService;
            _webSocketService = webSocketService;
        }

        [HttpPost("importdatabase")]
        public IActionResult ImportDatabase([FromForm] FileUploadApi fileUpload)
        {
            IActionResult iar = _importExportService.ImportDatabase(fileUpload, GetUserOfRequest());
            // The broadcast runs after the import call regardless of the IActionResult that call
            // produced.
            _webSocketService.InformClients(new DatabaseImported());
            return iar;
        }
        [HttpGet("exportdatabase")]
        public IActionResult ExportDatabase()
        {
            IActionResult iar = _importExportService.ExportDatabase(GetUserOfRequest());
            return iar;
        }

    }
}
