/*
 * Reads and changes SharePoint sites through the client object model on behalf of COM callers.
 * Initialize builds one shared entry in Globals.g_spDataMap per URL, user and password, holding
 * the ClientContext, an optional claims cookie helper, the credentials and a path prefix called
 * intersection. Every other method finds that entry through SharePointKey, so Initialize, or
 * creation by GetSubSites, must come first. Each public method passes m_web, for a subsite
 * instance, or the context's root Web to a private overload that does the work. That overload
 * catches failures and returns them as false plus the exception message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;
using System.Runtime.InteropServices;
using MSDN.Samples.ClaimsAuth;

namespace SharePointClient
{
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComDefaultInterfaceAttribute(typeof(ILists))]
    public class WSLists : ILists
    {
        private string m_strSPUrl;
        private string m_strSPUserName;
        private string m_strSPPassword;
        /// <summary>
        /// Null for instances set up by Initialize; set only by GetSubSites, so that this instance
        /// works on that subsite while sharing the parent's map entry.
        /// </summary>
        private Web m_web;

        /// <summary>
        /// Key into Globals.g_spDataMap, so instances with the same URL, user name and password
        /// share one entry and one context. Before any Initialize the three fields are null, which
        /// string concatenation treats as empty.
        /// </summary>
        internal string SharePointKey
        {
            get
            {
                return m_strSPUrl + m_strSPUserName + m_strSPPassword;
            }
        }

        public void Initialize(string strProxyIP,
                      int nProxyPort,
                      string strProxyUserName,
                      string strProxyPassword,
                      string strSPUserName,
                      string strSPPassword,
                      string strSPDomain,
                      string strSPUrl)
        {
            // Setup runs only when URL, user or password differ from the last completed call; a
            // repeat call does nothing, even if the proxy or domain arguments changed.
            if (this.SharePointKey != strSPUrl + strSPUserName + strSPPassword)
            {
                string spKey = strSPUrl + strSPUserName + strSPPassword;

                // The proxy is process-wide and created once, so later calls with other proxy
                // settings keep the first one. strProxyIP must not be null, because its Length is
                // read.
                if (Globals.g_proxy == null && strProxyIP.Length > 0 && nProxyPort > 0)
                {
                    Globals.g_proxy = new WebProxy(strProxyIP, nProxyPort);
                    if (strProxyUserName.Length > 0 && strProxyPassword.Length > 0)
                    {
                        Globals.g_proxy.Credentials = new NetworkCredential(strProxyUserName, strProxyPassword);
                    }
                    // Making it the default proxy also sends other WebRequest traffic in the
                    // process through it.
                    WebRequest.DefaultWebProxy = Globals.g_proxy;
                }

                // The map keeps every instance's entry; an instance with the same key shares it.
                if (!Globals.g_spDataMap.ContainsKey(spKey))
                {
                    ClientContext spContext = null;
                    NetworkCredential credential = null;

                    MsOnlineClaimsHelper claimsHelper = null;
                    // Creating the helper and reading its CookieContainer here makes any exception
                    // from either happen now. On failure the helper stays null, and the request
                    // handler below then adds no cookies.
                    try
                    {
                        spContext = new ClientContext(strSPUrl);
                        claimsHelper = new MsOnlineClaimsHelper(strSPUserName, strSPPassword, strSPUrl);
                        var claimCookies = claimsHelper.CookieContainer;
                    }
                    catch (Exception)
                    {
                        claimsHelper = null;
                    }

                    // A non-empty domain gives a domain-qualified credential; otherwise the
                    // credential is a plain user name and password.
                    if (strSPDomain.Length > 0)
                    {
                        credential = new NetworkCredential(strSPUserName, strSPPassword, strSPDomain);
                    }
                    else
                    {
                        credential = new NetworkCredential(strSPUserName, strSPPassword);
                    }

                    if (strSPUrl.ToLower().Contains("sharepoint.com"))
                    {
                        SecureString passWord = new SecureString();
                        foreach (char c in strSPPassword.ToCharArray()) passWord.AppendChar(c);
                        SharePointOnlineCredentials credentialsODB = new SharePointOnlineCredentials(strSPUserName + "@" + strSPDomain, passWord);
                        spContext.Credentials = credentialsODB;
                    }
                    else
                    {
                        spContext.Credentials = credential;
                    }

                    // The entry is stored before the handler is attached. The handler looks the
                    // entry up by spKey on every request, so it sees whatever claims helper the
                    // entry holds at that time.
                    SPData spData = new SPData();
                    spData.ctx = spContext;
                    spData.claimsHelper = claimsHelper;
                    spData.credentials = spContext.Credentials;
                    Globals.g_spDataMap.Add(spKey, spData);

                    // Runs before each request this context sends. It applies the shared proxy,
                    // and a null proxy sends the request directly. When a claims helper exists, it
                    // attaches the helper's cookies unless the request already has a container.
                    spContext.ExecutingWebRequest +=
                        (object sender, WebRequestEventArgs args) =>
                        {
                            args.WebRequestExecutor.WebRequest.Proxy = Globals.g_proxy;
                            if (Globals.g_spDataMap[spKey].claimsHelper != null && args.WebRequestExecutor.WebRequest.CookieContainer == null)
                            {
                                //get CookieContainer from claimsHelper
                                args.WebRequestExecutor.WebRequest.CookieContainer = Globals.g_spDataMap[spKey].claimsHelper.CookieContainer;
                            }
                        };
                }

                // Set again on every key change and applies to the whole process; a server
                // certificate is accepted only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                // Written last, so SharePointKey equals spKey only once setup has run; every later
                // call reaches the map entry through these fields.
                this.m_strSPUrl = strSPUrl;
                this.m_strSPUserName = strSPUserName;
                this.m_strSPPassword = strSPPassword;
            }
        }

        /// <summary>
        /// Loads the web's properties in one round trip. The out values start empty, so callers get
        /// non-null strings even on failure.
        /// </summary>
        private bool GetServerRelativeUrlAndTitle(Web web, out string serverRelativeUrl, out string title, out string errorMessage)
        {
            errorMessage = "";
            serverRelativeUrl = "";
            title = "";
            try
            {
                string spKey = this.SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                serverRelativeUrl = web.ServerRelativeUrl;
                title = web.Title;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The map lookup in the public methods sits outside any try, so a key that Initialize
        /// never stored raises an exception instead of returning false.
        /// </summary>
        public bool GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return GetServerRelativeUrlAndTitle(m_web, out serverRelativeUrl, out title, out errorMessage);
            }

            return GetServerRelativeUrlAndTitle(Globals.g_spDataMap[spKey].ctx.Web, out serverRelativeUrl, out title, out errorMessage);
        }

        private bool CheckoutFile(Web web, string pageUrl, string checkoutToLocal, string lastmodified, out string errorMessage)
        {
            try
            {
                string spKey = this.SharePointKey;
                string urlstr = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                // Count() enumerates the string's characters, so this only tests that the prefix
                // is non-empty.
                if (Globals.g_spDataMap[spKey].intersection.Count() > 0)
                {
                    urlstr = urlstr.Insert(0, Globals.g_spDataMap[spKey].intersection);
                }

                Microsoft.SharePoint.Client.File checkoutFile = web.GetFileByServerRelativeUrl(urlstr);
                Globals.g_spDataMap[spKey].ctx.Load(checkoutFile);
                // The first query loads the file and fails if it does not exist. CheckOut is only
                // queued, and the second query sends it.
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                checkoutFile.CheckOut();
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            errorMessage = "";
            return true;
        }

        public bool CheckoutFile(string pageUrl, string checkoutToLocal, string lastmodified, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return CheckoutFile(m_web, pageUrl, checkoutToLocal, lastmodified, out errorMessage);
            }
            return CheckoutFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, checkoutToLocal, lastmodified, out errorMessage);
        }

        private bool CheckInFile(Web web, string pageUrl, string comment, string CheckinType, out string errorMessage)
        {
            try
            {
                string spKey = this.SharePointKey;
                string urlstr = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                if (Globals.g_spDataMap[spKey].intersection.Count() > 0)
                {
                    urlstr = urlstr.Insert(0, Globals.g_spDataMap[spKey].intersection);
                }

                Microsoft.SharePoint.Client.File checkinFile = web.GetFileByServerRelativeUrl(urlstr);
                Globals.g_spDataMap[spKey].ctx.Load(checkinFile);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                // CheckinType arrives as a numeric string and is cast to the client CheckinType
                // enum; a non-numeric value throws FormatException, which comes back as the error
                // message.
                checkinFile.CheckIn(comment, (Microsoft.SharePoint.Client.CheckinType)Convert.ToInt32(CheckinType));
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            errorMessage = "";
            return true;
        }

        public bool CheckInFile(string pageUrl, string comment, string CheckinType, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return CheckInFile(m_web, pageUrl, comment, CheckinType, out errorMessage);
            }
            return CheckInFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, comment, CheckinType, out errorMessage);
        }

        /// <summary>
        /// Finds the first list with base template 101, the filter GetDocumentLibraries also uses,
        /// whose root folder path appears in the unescaped page URL, and reports that list's
        /// versioning. Minor is filled only in the minor-versions case. When no list matches, it
        /// returns false with both outs at -1 and an empty message.
        /// </summary>
        bool GetVersioningTypeForFile(Web web, string pageUrl, out int versioningType, out int minor, out string errorMessage)
        {
            // Unescaped so that %20 in the page URL matches a space in the folder path; the file
            // lookup below still uses the original pageUrl.
            string strPageUrl = Uri.UnescapeDataString(pageUrl);

            versioningType = -1;
            errorMessage = "";
            minor = -1;

            try
            {
                string spKey = this.SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web.Lists);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                foreach (List list in web.Lists)
                {
                    if (list.BaseTemplate == 101)
                    {
                        // Each library's root folder costs its own round trip.
                        Globals.g_spDataMap[spKey].ctx.Load(list.RootFolder);
                        Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                        if (strPageUrl.Contains(list.RootFolder.ServerRelativeUrl.Remove(0, 1)))
                        {
                            if (list.EnableVersioning)
                            {
                                if (list.EnableMinorVersions)
                                {
                                    versioningType = 0;
                                    string urlstr = pageUrl.Replace(Globals.g_spDataMap[spKey].ctx.Url, "");
                                    if (Globals.g_spDataMap[spKey].intersection.Count() > 0)
                                    {
                                        urlstr = urlstr.Insert(0, Globals.g_spDataMap[spKey].intersection);
                                    }

                                    Microsoft.SharePoint.Client.File getFile = web.GetFileByServerRelativeUrl(urlstr);
                                    Globals.g_spDataMap[spKey].ctx.Load(getFile);
                                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                                    minor = getFile.MinorVersion;
                                }
                                else versioningType = 1;
                            }
                            else versioningType = 2;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            return false;

        }

        public bool GetVersioningTypeForFile(string pageUrl, out int versioningType, out int minor, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return GetVersioningTypeForFile(m_web, pageUrl, out versioningType, out minor, out errorMessage);
            }
            return GetVersioningTypeForFile(Globals.g_spDataMap[spKey].ctx.Web, pageUrl, out versioningType, out minor, out errorMessage);
        }

        private string RemoveIntersectionFromRelativeUrl(string url)
        {
            string serverSubstr = url;

            char[] MyChar = { '/' };
            string[] strUrl = url.Split(MyChar, StringSplitOptions.RemoveEmptyEntries);
            string[] strTemp = m_strSPUrl.Split(MyChar, StringSplitOptions.RemoveEmptyEntries);
            var query = strUrl.Intersect(strTemp);

            string[] result = query.ToArray();
            string spKey = this.SharePointKey;
            Globals.g_spDataMap[spKey].intersection = "";
            // Walks strUrl rather than the distinct result, so the prefix keeps the URL's order; a
            // segment that repeats in the URL is appended each time.
            foreach (string ssub in strUrl)
            {
                if (Array.IndexOf(result, ssub) > -1)
                {
                    Globals.g_spDataMap[spKey].intersection += "/" + ssub;
                }
            }

            // The lookahead limits removal to whole segments, so removing team leaves /teamwork as
            // it is.
            foreach (string s in query)
            {
                // Removes every occurrence of "/" plus the whole segment, not only the first one.
                serverSubstr = Regex.Replace(serverSubstr, "/" + Regex.Escape(s) + "(?=/|$)", "");
            }

            return serverSubstr;
        }

        /// <summary>
        /// Returns one Title;path entry per library, where path is the root folder URL with shared
        /// segments and the leading slash removed, e.g. Documents;Shared Documents. Each call also
        /// refreshes intersection as a side effect, and on failure the entries gathered so far are
        /// still returned.
        /// </summary>
        private bool GetDocumentLibraries(Web web, out string[] nameList, out string errorMessage)
        {
            List<string> nameSet = new List<string> { };
            try
            {
                string spKey = this.SharePointKey;
                Globals.g_spDataMap[spKey].ctx.Load(web.Lists);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                foreach (List list in web.Lists)
                {
                    if (list.BaseTemplate == 101)
                    {
                        Globals.g_spDataMap[spKey].ctx.Load(list.RootFolder);
                        Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                        nameSet.Add(list.Title + ";" + RemoveIntersectionFromRelativeUrl(list.RootFolder.ServerRelativeUrl).Remove(0, 1));
                        
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                nameList = nameSet.ToArray();
                return false;
            }
            errorMessage = "";
            nameList = nameSet.ToArray();
            return true;

        }

        public bool GetDocumentLibraries(out string[] nameList, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return GetDocumentLibraries(m_web, out nameList, out errorMessage);
            }
            return GetDocumentLibraries(Globals.g_spDataMap[spKey].ctx.Web, out nameList, out errorMessage);
        }

        /// <summary>
        /// Fills three parallel arrays, with type 1 for a file and 0 for a folder and files listed
        /// first. When Globals.IsFolder returns true for the context URL and folder, the serverURL
        /// it outputs is opened as a folder. Otherwise folder is used as a list title and every
        /// item of a default CamlQuery is listed. Partial arrays are returned on failure.
        /// </summary>
        private bool GetFolderContent(Web web, string folder, out string[] names, out string[] urls, out int[] types, out string errorMessage)
        {
            List<string> nameSet = new List<string> { };
            List<string> urlSet = new List<string> { };
            List<int> typeSet = new List<int> { };
            try
            {
                string spKey = this.SharePointKey;
                string serverURL;
                if (Globals.IsFolder(Globals.g_spDataMap[spKey].ctx.Url, folder, out serverURL))
                {
                    // An empty serverURL throws here and is returned as the error message.
                    if (serverURL[0] == '/')
                    {
                        serverURL = serverURL.Remove(0, 1);
                    }
                    Microsoft.SharePoint.Client.Folder spFolder = web.GetFolderByServerRelativeUrl(serverURL);
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder);
                    // The folder, its files and its subfolders each take their own query before
                    // any subsite lookups.
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder.Files);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();

                    foreach (Microsoft.SharePoint.Client.File f in spFolder.Files)
                    {
                        nameSet.Add(f.Name);

                        string serverRelativeUrl = Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + folder + "/" + f.Name);
                        // For a subsite, the file URL is rebuilt from the scheme and host of the
                        // site URL and the subsite's server-relative URL, which costs one extra
                        // round trip per file.
                        if (web != Globals.g_spDataMap[spKey].ctx.Web)
                        {
                            string relativeUrl, title, message;
                            if (GetServerRelativeUrlAndTitle(web, out relativeUrl, out title, out message))
                            {
                                serverRelativeUrl = Uri.EscapeUriString(new Uri(Globals.g_spDataMap[spKey].ctx.Url).GetLeftPart(UriPartial.Authority) + relativeUrl + folder + "/" + f.Name);
                            }
                        }

                        urlSet.Add(serverRelativeUrl);
                        typeSet.Add(1);
                    }
                    Globals.g_spDataMap[spKey].ctx.Load(spFolder.Folders);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    foreach (Microsoft.SharePoint.Client.Folder fo in spFolder.Folders)
                    {
                        // Only subfolders whose stripped path contains folder/Name are listed, and
                        // the whole stripped path is used as the display name.
                        string ServerRelativeUrl = RemoveIntersectionFromRelativeUrl(fo.ServerRelativeUrl);
                        string Name = fo.Name;
                        if (ServerRelativeUrl.Contains(folder + "/" + Name))
                        {
                            nameSet.Add(ServerRelativeUrl);    //add the whole path
                            urlSet.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + ServerRelativeUrl));
                            typeSet.Add(0);
                        }
                    }
                    
                }
                else
                {
                    // Folder items use their stripped FileRef path as the name, and file items use
                    // FileLeafRef, the bare file name; both URLs join the context URL with the
                    // stripped path.
                    List list = web.Lists.GetByTitle(folder);
                    ListItemCollection listItems = list.GetItems(new CamlQuery());
                    Globals.g_spDataMap[spKey].ctx.Load(listItems);
                    Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                    foreach (ListItem listItem in listItems)
                    {
                        if (listItem.FileSystemObjectType == FileSystemObjectType.Folder)
                        {
                            string Url = RemoveIntersectionFromRelativeUrl(listItem.FieldValues["FileRef"].ToString());

                            nameSet.Add(Url);
                            urlSet.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + Url));
                            typeSet.Add(0);
                        }
                        else if (listItem.FileSystemObjectType == FileSystemObjectType.File)
                        {
                            string Name = listItem.FieldValues["FileLeafRef"].ToString();
                            string Url = RemoveIntersectionFromRelativeUrl(listItem.FieldValues["FileRef"].ToString());

                            nameSet.Add(Name);
                            urlSet.Add(Uri.EscapeUriString(Globals.g_spDataMap[spKey].ctx.Url + Url));
                            typeSet.Add(1);
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                names = nameSet.ToArray();
                urls = urlSet.ToArray();
                types = typeSet.ToArray();
                return false;
            }
            errorMessage = "";
            names = nameSet.ToArray();
            urls = urlSet.ToArray();
            types = typeSet.ToArray();
            return true;

        }

        public bool GetFolderContent(string folder, out string[] names, out string[] urls, out int[] types, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return GetFolderContent(m_web, folder, out names, out urls, out types, out errorMessage);
            }
            return GetFolderContent(Globals.g_spDataMap[spKey].ctx.Web, folder, out names, out urls, out types, out errorMessage);
        }

        /// <summary>
        /// Each subsite visible to the current user becomes a new WSLists that copies this
        /// instance's URL, user and password. Its SharePointKey therefore reaches the same map
        /// entry and context without Initialize, and m_web points at the subsite. Subsites added
        /// before a failure are still returned.
        /// </summary>
        private bool GetSubSites(Web web, out ISubSiteCollection subsites, out string errorMessage)
        {
            WSSubSiteCollection subSiteCollection = new WSSubSiteCollection();
            try
            {
                string spKey = this.SharePointKey;
                WebCollection subsite = web.GetSubwebsForCurrentUser(null);
                Globals.g_spDataMap[spKey].ctx.Load(subsite);
                Globals.g_spDataMap[spKey].ctx.ExecuteQuery();
                foreach (var sub in subsite)
                {
                    WSLists wsLists = new WSLists();
                    wsLists.m_strSPPassword = this.m_strSPPassword;
                    wsLists.m_strSPUrl = this.m_strSPUrl;
                    wsLists.m_strSPUserName = this.m_strSPUserName;
                    wsLists.m_web = sub;
                    subSiteCollection.AddSubSite(wsLists);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                subsites = subSiteCollection;
                return false;
            }
            errorMessage = "";
            subsites = subSiteCollection;
            return true;
        }

        public bool GetSubSites(out ISubSiteCollection subsites, out string errorMessage)
        {
            string spKey = this.SharePointKey;
            if (m_web != null)
            {
                return GetSubSites(m_web, out subsites, out errorMessage);
            }
            return GetSubSites(Globals.g_spDataMap[spKey].ctx.Web, out subsites, out errorMessage);
        }
    }
}
