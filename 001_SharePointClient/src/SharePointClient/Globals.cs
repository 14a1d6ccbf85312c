using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.SharePoint.Client;
using MSDN.Samples.ClaimsAuth;

namespace SharePointClient
{
    /// <summary>
    /// Process-wide state shared by every WSLists and WSCopy instance.
    /// </summary>
    internal static class Globals
    {
        public static Dictionary<string, SPData> g_spDataMap = new Dictionary<string, SPData>();
        public static WebProxy g_proxy;

        /// <summary>
        /// A folder path as GetFolderContent gives it ("/Shared Documents/Sub"), or one that starts
        /// with siteUrl, is a folder; serverURL is that path with siteUrl taken off. A bare list
        /// title ("Documents") is not.
        /// </summary>
        public static bool IsFolder(string siteUrl, string folder, out string serverURL)
        {
            serverURL = folder.StartsWith(siteUrl) ? folder.Substring(siteUrl.Length) : folder;
            return serverURL.StartsWith("/");
        }
    }

    /// <summary>
    /// One connection: the context, its sign-in and the site prefix that
    /// RemoveIntersectionFromRelativeUrl found last.
    /// </summary>
    internal class SPData
    {
        public ClientContext ctx;
        public MsOnlineClaimsHelper claimsHelper;
        public ICredentials credentials;
        public string intersection = "";
    }
}
