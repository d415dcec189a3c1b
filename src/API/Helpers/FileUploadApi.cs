using Microsoft.AspNetCore.Http;

namespace API.Helpers
{
    /// <summary>
    /// Files uploaded with a form
    /// </summary>
    public class FileUploadApi
    {
        public IFormFileCollection Files { get; set; }
    }
}
