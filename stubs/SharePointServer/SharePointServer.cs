// Stand-in for a SharePoint server and for Microsoft Online's sign-in service, which can't be had
// here: an HttpListener on the site URL's host that answers the requests of the client object
// model stand-in (stubs/Microsoft.SharePoint.Client) and nothing more. A web is a folder with a
// web.json ({"Title": ..., "Lists": [{"Title", "Url", "BaseTemplate", "EnableVersioning",
// "EnableMinorVersions"}]}); a list's files and folders lie under the folder of its URL name; a
// subfolder with its own web.json is a subsite. Check-outs and versions are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace SharePointServer
{
    public class WebInfo
    {
        public string Title { get; set; }
        public List<ListInfo> Lists { get; set; }
    }

    public class ListInfo
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public int BaseTemplate { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
    }

    public class SharePointServer : IDisposable
    {
        private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private readonly string m_siteFolder, m_sitePath, m_user, m_password;
        private readonly HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Issued tokens and FedAuth cookies stay valid as long as this server runs, unlike the
        /// real sign-in, whose tokens and cookies expire.
        /// </summary>
        private readonly HashSet<string> m_tokens = new HashSet<string>(), m_cookies = new HashSet<string>();
        private readonly Dictionary<string, FileState> m_files = new Dictionary<string, FileState>();
        private readonly JavaScriptSerializer m_json = new JavaScriptSerializer();

        private class FileState
        {
            public int Major = 1, Minor;
            public bool CheckedOut;
        }

        private class HttpError : Exception
        {
            public readonly int Status;

            public HttpError(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        public SharePointServer(string siteFolder, string siteUrl, string user, string password)
        {
            Uri site = new Uri(siteUrl);
            m_siteFolder = siteFolder;
            m_sitePath = site.AbsolutePath.TrimEnd('/');
            m_user = user;
            m_password = password;
            m_listener.Prefixes.Add(site.GetLeftPart(UriPartial.Authority) + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new SharePointServer(args[0], args[1], args[2], args[3]))
            {
                Console.WriteLine("Serving " + args[0] + " at " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                HttpListenerResponse response = context.Response;
                byte[] body;
                try
                {
                    body = Handle(context.Request, response);
                }
                catch (HttpError ex)
                {
                    // The error body here is the bare message as UTF-8 text, unlike SharePoint's
                    // REST service, which wraps errors in an OData error object.
                    response.StatusCode = ex.Status;
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
        }

        private byte[] Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (path.EndsWith("/extSTS.srf"))
            {
                response.ContentType = "application/soap+xml; charset=utf-8";
                return Encoding.UTF8.GetBytes(IssueToken(new StreamReader(request.InputStream).ReadToEnd(), response));
            }
            if (path == "/_forms/default.aspx")
            {
                if (!m_tokens.Contains(new StreamReader(request.InputStream).ReadToEnd()))
                {
                    throw new HttpError(403, "The token is not valid.");
                }
                string fedAuth = Guid.NewGuid().ToString("N");
                m_cookies.Add(fedAuth);
                response.AppendHeader("Set-Cookie", "FedAuth=" + fedAuth + "; path=/");
                response.AppendHeader("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
                return new byte[0];
            }
            if (!Authorized(request))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                throw new HttpError(401, "Access denied. You do not have permission to perform this action or access this resource.");
            }
            int api = path.IndexOf("/_api/");
            if (api >= 0)
            {
                return Encoding.UTF8.GetBytes(m_json.Serialize(Api(path.Substring(0, api), path.Substring(api + 6), request)));
            }
            string local = Local(path);
            if (request.HttpMethod == "PUT")
            {
                if (!Directory.Exists(Path.GetDirectoryName(local)))
                {
                    throw new HttpError(404, "No library holds " + path);
                }
                using (FileStream file = System.IO.File.Create(local))
                {
                    request.InputStream.CopyTo(file);
                }
                return new byte[0];
            }
            if (!System.IO.File.Exists(local))
            {
                throw new HttpError(404, "File Not Found.");
            }
            return System.IO.File.ReadAllBytes(local);
        }

        private string IssueToken(string soap, HttpListenerResponse response)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(soap);
            string user = request.GetElementsByTagName("Username", Wsse)[0].InnerText;
            string password = request.GetElementsByTagName("Password", Wsse)[0].InnerText;
            string envelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">"
                + "<s:Header><a:Action s:mustUnderstand=\"1\">{0}</a:Action></s:Header><s:Body>{1}</s:Body></s:Envelope>";
            if (user != m_user || password != m_password)
            {
                response.StatusCode = 500;
                return string.Format(envelope, "http://www.w3.org/2005/08/addressing/soap/fault",
                    "<s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code><s:Reason><s:Text xml:lang=\"en-US\">Authentication Failure</s:Text></s:Reason></s:Fault>");
            }
            string token = Guid.NewGuid().ToString("N");
            m_tokens.Add(token);
            return string.Format(envelope, "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue",
                "<t:RequestSecurityTokenResponse xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\"><t:RequestedSecurityToken>"
                + "<wsse:BinarySecurityToken xmlns:wsse=\"" + Wsse + "\">" + token + "</wsse:BinarySecurityToken>"
                + "</t:RequestedSecurityToken></t:RequestSecurityTokenResponse>");
        }

        private bool Authorized(HttpListenerRequest request)
        {
            Cookie fedAuth = request.Cookies["FedAuth"];
            if (fedAuth != null && m_cookies.Contains(fedAuth.Value))
            {
                return true;
            }
            string authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic "))
            {
                return false;
            }
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            string user = credentials[0].Substring(credentials[0].IndexOf('\\') + 1);
            return user == m_user && credentials[1] == m_password;
        }

        private object Api(string webPath, string call, HttpListenerRequest request)
        {
            string webFolder = Local(webPath);
            if (!System.IO.File.Exists(Path.Combine(webFolder, "web.json")))
            {
                throw new HttpError(404, "No web at " + webPath);
            }
            WebInfo web = ReadWeb(webFolder);
            string url = request.QueryString["url"] == null ? null : ServerRelative(webPath, request.QueryString["url"]);
            switch (call)
            {
                case "web":
                    return new { web.Title, ServerRelativeUrl = webPath };
                case "webs":
                    return Directory.GetDirectories(webFolder).Where(d => System.IO.File.Exists(Path.Combine(d, "web.json")))
                        .Select(d => new { ReadWeb(d).Title, ServerRelativeUrl = webPath + "/" + Path.GetFileName(d) });
                case "lists":
                    return web.Lists.Select(list => List(webPath, list));
                case "items":
                    string listFolder = webPath + "/" + FindList(web, request.QueryString["list"]).Url;
                    return Children(listFolder, true).Select(f => new { FileSystemObjectType = 1, FileRef = f, FileLeafRef = Path.GetFileName(f) })
                        .Concat(Children(listFolder, false).Select(f => new { FileSystemObjectType = 0, FileRef = f, FileLeafRef = Path.GetFileName(f) }));
                case "folder":
                    if (!Directory.Exists(Local(url)))
                    {
                        throw new HttpError(404, "File Not Found.");
                    }
                    return new { Name = Path.GetFileName(url), ServerRelativeUrl = url };
                case "folders":
                    return Children(url, true).Select(f => new { Name = Path.GetFileName(f), ServerRelativeUrl = f });
                case "files":
                    return Children(url, false).Select(File);
                case "file":
                    return File(url);
                case "checkout":
                    FileState state = State(url);
                    if (state.CheckedOut)
                    {
                        throw new HttpError(400, "The file \"" + url + "\" is checked out for editing.");
                    }
                    state.CheckedOut = true;
                    return new { };
                case "checkin":
                    state = State(url);
                    if (!state.CheckedOut)
                    {
                        throw new HttpError(400, "The file \"" + url + "\" is not checked out.");
                    }
                    state.CheckedOut = false;
                    // The check-in comment is read by no code here and is kept nowhere, unlike
                    // SharePoint, which stores it with the new version.
                    string type = request.QueryString["type"];
                    if (type == "0") state.Minor++;
                    else if (type == "1") { state.Major++; state.Minor = 0; }
                    return new { };
            }
            throw new HttpError(404, "No such call: " + call);
        }

        private WebInfo ReadWeb(string folder)
        {
            return m_json.Deserialize<WebInfo>(System.IO.File.ReadAllText(Path.Combine(folder, "web.json")));
        }

        private static ListInfo FindList(WebInfo web, string title)
        {
            ListInfo list = web.Lists.FirstOrDefault(l => l.Title == title);
            if (list == null)
            {
                throw new HttpError(404, "List '" + title + "' does not exist.");
            }
            return list;
        }

        private static object List(string webPath, ListInfo list)
        {
            return new { list.Title, list.BaseTemplate, list.EnableVersioning, list.EnableMinorVersions, RootFolder = webPath + "/" + list.Url };
        }

        private IEnumerable<string> Children(string url, bool folders)
        {
            string local = Local(url);
            IEnumerable<string> entries = folders
                ? Directory.GetDirectories(local).Where(d => !System.IO.File.Exists(Path.Combine(d, "web.json")))
                : Directory.GetFiles(local).Where(f => Path.GetFileName(f) != "web.json");
            return entries.Select(entry => url + "/" + Path.GetFileName(entry));
        }

        private object File(string url)
        {
            return new { Name = Path.GetFileName(url), ServerRelativeUrl = url, MinorVersion = State(url).Minor };
        }

        private FileState State(string url)
        {
            string local = Local(url);
            if (!System.IO.File.Exists(local))
            {
                throw new HttpError(404, "File Not Found.");
            }
            FileState state;
            if (!m_files.TryGetValue(local, out state))
            {
                m_files[local] = state = new FileState();
            }
            return state;
        }

        /// <summary>
        /// A path with a leading "/" is server-relative; one without is relative to the web.
        /// %-escapes are read as what they stand for.
        /// </summary>
        private static string ServerRelative(string webPath, string url)
        {
            url = Uri.UnescapeDataString(url).TrimEnd('/');
            return url.StartsWith("/") ? url : webPath + "/" + url;
        }

        private string Local(string serverRelativeUrl)
        {
            if (!(serverRelativeUrl + "/").StartsWith(m_sitePath + "/") || serverRelativeUrl.Contains(".."))
            {
                throw new HttpError(404, "File Not Found.");
            }
            return Path.Combine(m_siteFolder, serverRelativeUrl.Substring(m_sitePath.Length).TrimStart('/'));
        }
    }
}
