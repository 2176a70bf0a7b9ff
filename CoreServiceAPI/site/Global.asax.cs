using System.Web;
using System.Web.Http;

namespace CoreServiceAPI
{
    /// <summary>
    /// The application of /coreservice: registers the Web API route when the host starts it.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(Register);
        }

        /// <summary>
        /// The route the controllers' Url.Link calls name: api/{controller}/{id}, id optional.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional });
        }
    }
}
