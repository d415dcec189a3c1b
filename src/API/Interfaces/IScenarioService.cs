/*
 * Scenario operations, each taking the id of the requesting user; Mapper is settable, and Program
 * registers ScenarioService per request.
 */
using API.Models;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IScenarioService
    {
        IMapper Mapper { get; set; }
        IActionResult GetAllScenarios(long userID);
        IActionResult SaveSubScenario(JsonScenario jsonScenario, long userID);
        IActionResult SaveActualScenario(string name, long userID);
        IActionResult ApplyScenario(string id, long userID);
        IActionResult DeleteScenario(string id, long userID);
    }
}
