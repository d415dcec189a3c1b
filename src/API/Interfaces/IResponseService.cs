/*
 * Contract for one call that returns the collected extender answers.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IResponseService
    {
        IActionResult Get();
    }
}
