/*
 * Exposes scenario operations (apply, list, delete, save current state, save a sub-scenario) as
 * MVC action results by delegating to KvmExtenderManager.ScenarioManager. Each operation passes
 * the user ID through unchanged. The manager's ServiceResult is turned into an HTTP result by one
 * shared converter. Listing and sub-scenario saving also go through the Mapper property, which
 * must be assigned before those two calls. Those two catch their own exceptions and answer with
 * 500, while the other methods let exceptions from the manager propagate to the caller.
 */
using API.Interfaces;
using API.Models;
using AutoMapper;
using Database;
using Database.Model;
using KVM.Protocol;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.Classes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;
using System;
using log4net;
using System.Reflection;


namespace API.Services
{
    public class ScenarioService : IScenarioService
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// AutoMapper instance used to convert between Scenario entities and JsonScenario models;
        /// GetAllScenarios and SaveSubScenario dereference it.
        /// </summary>
        public IMapper Mapper { get; set; }

        /// <summary>
        /// Apply the given scenario
        /// </summary>
        public IActionResult ApplyScenario(string id, long userID)
        {
            ServiceResult result = KvmExtenderManager.ScenarioManager.ApplyScenario(id, userID);

            return ConvertServiceResultToActionResult(result);
        }

        /// <summary>
        /// Load all scenarios
        /// </summary>
        public IActionResult GetAllScenarios(long userID)
        {
            try
            {
                // Stays null when the manager returns null, so the caller then receives a 200
                // response whose body is null rather than an empty list.
                List<JsonScenario> jsonScenarios = null;

                List<Scenario> dbScenarios = KVM.Protocol.KvmExtenderManager.ScenarioManager.GetAllScenarios(userID);

                if (dbScenarios != null)
                {
                    jsonScenarios = Mapper.Map<List<Scenario>, List<JsonScenario>>(dbScenarios);
                }

                return new OkObjectResult(jsonScenarios);
            }
            catch (Exception e)
            {
                Logger.Error("Error while getting scenario!");
                Logger.Error("The following exception was thrown " + e.Message);
                Logger.Error("with the following stacktrace " + e.StackTrace);

                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        

        /// <summary>
        /// Delete a scenario
        /// </summary>
        public IActionResult DeleteScenario(string id, long userID)
        {
            ServiceResult result = KVM.Protocol.KvmExtenderManager.ScenarioManager.DeleteScenario(id, userID);

            return ConvertServiceResultToActionResult(result);
        }

        /// <summary>
        /// Save the actual Scenario
        /// </summary>
        public IActionResult SaveActualScenario(string name, long userID)
        {
            ServiceResult result = KVM.Protocol.KvmExtenderManager.ScenarioManager.SaveActualScenario(name, userID);

            return ConvertServiceResultToActionResult(result);
        }

        /// <summary>
        /// Save the given Scenario as subscenario
        /// </summary>
        public IActionResult SaveSubScenario(JsonScenario jsonScenario, long userID)
        {
            try
            {
                // Maps the incoming model to a database entity first, so a mapping failure lands
                // in the catch below and becomes a 500.
                Scenario dbScenario = Mapper.Map<JsonScenario, Scenario>(jsonScenario);

                // The context is opened only to look up an existing row and is disposed before the
                // manager saves, so the manager does not share this context.
                using (var ctx = new SwitchingManagerContext())
                {
                    Scenario s = ctx.Scenarios.FirstOrDefault(dbscen => dbscen.Id == jsonScenario.Id);

                    // When a stored scenario has the same Id, that stored Id is written onto the
                    // mapped entity; otherwise the entity keeps whatever Id the mapper gave it.
                    if (s != null)
                    {
                        dbScenario.Id = s.Id;
                    }
                }

                ServiceResult result = KVM.Protocol.KvmExtenderManager.ScenarioManager.SaveSubScenario(dbScenario, userID);

                return ConvertServiceResultToActionResult(result);
            }
            catch (Exception exception)
            {
                Logger.Error("Scenario save in database error");
                Logger.Error(exception);

                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Ok becomes an empty 200 and drops any message, while Conflict, NotFound and BadRequest
        /// carry result.Message as the body; InternalServerError and any unlisted type both give a
        /// bare 500.
        /// </summary>
        private IActionResult ConvertServiceResultToActionResult(ServiceResult result)
        {
            switch (result.Type)
            {
                case ServiceResultType.Ok:

                    return new OkResult();

                case ServiceResultType.InternalServerError:

                    return new StatusCodeResult(StatusCodes.Status500InternalServerError);

                case ServiceResultType.Conflict:

                    return new ConflictObjectResult(result.Message);

                case ServiceResultType.NotFound:

                    return new NotFoundObjectResult(result.Message);

                case ServiceResultType.BadRequest:

                    return new BadRequestObjectResult(result.Message);

                default:

                    return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }
    }
}
