using System.Web.Http;
using Owin;

namespace Bridedex.obroMex.JalbeTix
{
    /// <summary>
    /// The Web API on port 8801 (started by ProtocolAnalysis): one route to the controllers.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            app.UseWebApi(config);
        }
    }
}
