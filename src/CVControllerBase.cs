/*
 * Base class for API controllers that keeps the injected service provider for subclasses.
 */
using Microsoft.AspNetCore.Mvc;

namespace GALLANIX.WebServer.Controllers
{
    public abstract class CVControllerBase : ControllerBase
    {
        protected readonly IServiceProvider provider;

        public CVControllerBase(IServiceProvider provider)
        {
            this.provider = provider;
        }
    }
}
