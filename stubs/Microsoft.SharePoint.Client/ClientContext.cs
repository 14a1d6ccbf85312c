// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client), which no registry
// serves here, with only the members that SharePointClient calls. Load and the file actions queue
// requests; ExecuteQuery sends them as HTTP requests to the web's /_api/ with the context's
// credentials, fills the objects from the JSON answers, and throws ServerException with the
// server's message when one is refused. stubs/SharePointServer answers them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Web.Script.Serialization;

namespace Microsoft.SharePoint.Client
{
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public enum FileSystemObjectType { File = 0, Folder = 1 }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class WebRequestExecutor
    {
        public HttpWebRequest WebRequest { get; internal set; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; internal set; }
    }

    /// <summary>
    /// Stand-in for the sign-in to Microsoft Online, which can't be had here: it hands the name and
    /// password on as they are.
    /// </summary>
    public class SharePointOnlineCredentials : ICredentials
    {
        private readonly NetworkCredential m_credential;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            m_credential = new NetworkCredential(username, password);
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return m_credential;
        }
    }

    public class ClientContext
    {
        private List<ClientObject> m_pending = new List<ClientObject>();

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            Web = new Web(this, webFullUrl);
        }

        public string Url { get; private set; }
        public ICredentials Credentials { get; set; }
        public Web Web { get; private set; }
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject) where T : ClientObject
        {
            m_pending.Add(clientObject);
        }

        internal void Post(Web web, string path)
        {
            m_pending.Add(new Action(web, path));
        }

        public void ExecuteQuery()
        {
            List<ClientObject> pending = m_pending;
            m_pending = new List<ClientObject>();
            foreach (ClientObject clientObject in pending)
            {
                HttpWebRequest request = CreateRequest(clientObject.Web.Url + "/_api/" + clientObject.Path);
                if (clientObject is Action)
                {
                    request.Method = "POST";
                    request.ContentLength = 0;
                }
                try
                {
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        clientObject.Fill(new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()));
                    }
                }
                catch (WebException ex)
                {
                    if (ex.Response == null) throw;
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        throw new ServerException(reader.ReadToEnd());
                    }
                }
            }
        }

        internal HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = Credentials;
            if (ExecutingWebRequest != null)
            {
                WebRequestExecutor executor = new WebRequestExecutor { WebRequest = request };
                ExecutingWebRequest(this, new WebRequestEventArgs { WebRequestExecutor = executor });
            }
            return request;
        }

        private class Action : ClientObject
        {
            public Action(Web web, string path) : base(web, path) { }

            internal override void Fill(object data) { }
        }
    }
}
