using System;

namespace httpserv.Services
{
    /// <summary>
    /// This is the abstract class of the service plugin.
    /// To create a plugin, you should subclass this one.
    /// </summary>
    public abstract class Service  
    {
        private HttpRequest request;
        /// <summary>
        /// Write-once: a second assignment throws. getService sets the private field directly, so
        /// the setter only matters for outside code.
        /// </summary>
        public HttpRequest Request
        {
            get
            {
                return request;
            }
            set
            {
                if (request == null)
                    request = value;
                else
                    throw new System.Exception();
            }
        }

        public Responses.Response response;

        /// <summary>
        /// This function search the plugin corresponding to the url of the request, or to a default base.
        /// </summary>
        /// <param name="request">The instance of the request.</param>
        /// <returns></returns>
        public static Service getService(HttpRequest request)
        {
            // The path has to start with '/', so args[0] is empty and args[1] is the first
            // segment. For "/authent/x", args[1] is "authent". For "/", args[1] is "".
            String path = request.sRequestedPath;
            String[] args = path.Split('/');
            if(args[0] != "")
                throw new System.Exception();
            // "authent" is built in and is matched before the plugin list, so a plugin registered
            // under that name is never reached.
            switch(args[1])
            {
                case "authent":
                    AuthentService authentService = new AuthentService();
                    authentService.request = request;
                    return authentService; 
            }
            System.Reflection.Assembly assembly = null;
            if (request.ServerInstance.slServices.TryGetValue(args[1], out assembly))
            {
                // The first type in the assembly that derives from Service is used. That type
                // needs a public parameterless constructor for CreateInstance to work.
                System.Type[] types = assembly.GetTypes();
                int serviceType = -1;
                for (int i = 0; i < types.Length; i++)
                {
                    if (types[i].IsSubclassOf(typeof(Service)))
                    {
                        serviceType = i;
                        break;
                    }
                }
                if (serviceType == -1)
                    throw new System.Exception("The loaded assembly does not implement the Service class");

                Service srv = (Service)System.Activator.CreateInstance(types[serviceType]);
                srv.request = request;

                return srv;
            }
            else
            {
                ResourceWebService rws = new ResourceWebService();
                rws.request = request;
                return rws;
            }
        }

        /// <summary>
        /// This function executes the request. It should send the response to the client.
        /// </summary>
        /// <returns></returns>
        public abstract bool Exec();


        public bool sendResponse(Responses.Response r)
        {
            this.response = r;
            return r.Send();
        }

    }

    class ResourceWebService : Service
    {
        static String resourcespath = Util.AppPath.getAppPath() + "/res/public/";
        public ResourceWebService() : base()
        {
        }

        public override bool Exec()
        {
            String path = resourcespath;
            if (this.Request.sRequestedPath == "/")
            {
                path += "default.html";
            }
            else
            {
                // sRequestedPath has already been percent-decoded, so percent-encoded
                // dots show up here as literal "..".
                path += this.Request.sRequestedPath.TrimStart('/');
            }
            Uri u = new Uri(path);
            /* Prevent path traversal : /../../../somewhere */
            if (path.IndexOf("..") != -1)
            {
                Responses.ErrorResponse er = new httpserv.Responses.ErrorResponse(this.Request, Responses.Response.ResponseType.INTERNAL_SERVER_ERROR);
                this.response = er;
                er.Send();
                return true;
            }
            Responses.FileResponse fr = new Responses.FileResponse(this.Request, path);
            fr.sDateModified = this.Request.sIfModified;
            this.response = fr;
            fr.Send();

            return true;
        }

    }
}
