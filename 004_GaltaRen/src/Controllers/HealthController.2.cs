/*
 * Answers GET on the Health route with HTTP 200 and a fixed name-and-version string.
 */
using Microsoft.AspNetCore.Mvc;

namespace GaltaRen.Controllers
{
    [Route("[controller]")]
    [ApiVersionNeutral]
    public class HealthController : ControllerBase
    {
        [HttpGet]
        [ProducesResponseType(200)]
        public IActionResult CheckHealth()
        {
            return Ok("{name:galtaren, version: v0.21.5}");
        }
    }
}
