/*
 * Serves the build version to unauthenticated callers, wrapping the value from
 * HealthController.GetVersion in a JSON object with a version property.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GARVIRIO.NET.Api.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VersionController : ControllerBase
    {
        /// <summary>
        /// Get the current build version (anonymous).
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult<object> Get()
        {
            return Ok(new { version = HealthController.GetVersion() });
        }
    }
}
