/*
 * Contract for reading and changing the global settings, listing network interfaces and running a
 * switch test.
 */
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IGlobalSettingsService
    {
        IActionResult GetSettings();
        IActionResult SetSettings(GlobalSettingsAPI newSettings, string username);
        IActionResult GetInterfaces();
        IActionResult SwitchTest();
    }
}
