// Stand-in for IIS's Windows/Basic sign-in: nginx checks the password (auth_basic) and passes the
// name as REMOTE_USER, which Mono's ASP.NET does not turn into Context.User; this module does.
using System;
using System.Security.Principal;
using System.Web;

namespace CyviVia.ManagementSuite.Security
{
    public class RemoteUserModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                HttpWorkerRequest worker = (HttpWorkerRequest)((IServiceProvider)application.Context).GetService(typeof(HttpWorkerRequest));
                string name = worker.GetServerVariable("REMOTE_USER");
                if (!string.IsNullOrEmpty(name))
                    application.Context.User = new GenericPrincipal(new GenericIdentity(name, "Basic"), new string[0]);
            };
        }

        public void Dispose() { }
    }
}
