/*
 * Lets any authenticated caller list, save, apply and delete scenarios. Every action reads the
 * caller's NameIdentifier claim, converts it to a long, and passes it to the scenario service
 * together with the request data. The service's IActionResult is returned unchanged, so all status
 * codes and bodies come from the service.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Security.Claims;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class ScenarioController : ControllerBase
    {
        private IScenarioService _scenarioService;

        public ScenarioController(IScenarioService scenarioService, AutoMapper.IMapper mapper)
        {
            _scenarioService = scenarioService;
            // The mapper is placed on the service in the constructor, before any action can call
            // it.
            _scenarioService.Mapper = mapper;
        }

        [HttpGet("getScenarios")]
        public IActionResult GetAllScenarios()
        {
            // Convert.ToInt64 turns a missing claim (null) into 0 but throws FormatException on
            // non-numeric text; for example, "15" becomes 15.
            string id = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            long authenticatedUserId = Convert.ToInt64(id);

            IActionResult result = _scenarioService.GetAllScenarios(authenticatedUserId);

            return result;
        }

        /// <summary>
        /// The parameter has no binding attribute. Under ApiController a complex type like
        /// JsonScenario is read from the JSON body.
        /// </summary>
        [HttpPost("saveSubScenario")]
        public IActionResult SaveSubScenario(Models.JsonScenario jsonScenario)
        {
            string id = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            long authenticatedUserId = Convert.ToInt64(id);

            IActionResult result = _scenarioService.SaveSubScenario(jsonScenario, authenticatedUserId);

            return result;
        }

        [HttpPost("saveActualScenario")]
        public IActionResult SaveActualScenario([FromQuery] string name)
        {
            string id = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            long authenticatedUserId = Convert.ToInt64(id);

            IActionResult result = _scenarioService.SaveActualScenario(name, authenticatedUserId);

            return result;
        }

        [HttpPost("applyScenario")]
        public IActionResult ApplyScenario([FromQuery] string id)
        {
            // Here the query parameter id names the scenario, so the caller's claim is kept in
            // userId to avoid a clash.
            string userId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            long authenticatedUserId = Convert.ToInt64(userId);

            IActionResult result = _scenarioService.ApplyScenario(id, authenticatedUserId);

            return result;
        }

        [HttpPost("deleteScenario")]
        public IActionResult DeleteScenario([FromQuery] string id)
        {
            string userId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            long authenticatedUserId = Convert.ToInt64(userId);

            IActionResult result = _scenarioService.DeleteScenario(id, authenticatedUserId);

            return result;
        }
    }
}
