/*
 * Answers GET on the Health route, outside API versioning, with a fixed 200 body carrying the
 * service name and version string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace GaltaRen.Controllers
{
    [ApiController]
    [ApiVersionNeutral]
    [Route("[controller]")]
    public class HealthController : ControllerBase
    {
        [HttpGet]
        [ProducesResponseType(200)]
        public IActionResult CheckHealth()
        {
            return Ok("{name:galtaren, version: v0.29.1}");
        }
    }
}
