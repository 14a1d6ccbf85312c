/*
 * Uploads and downloads single files with the SharePoint client's direct binary calls. They use
 * the ClientContext of the connection that the inner WSLists sets up in Initialize, so Initialize
 * must come first. Every call looks the context up in Globals.g_spDataMap under that WSLists' key.
 * Absolute file URLs are turned into unescaped server-relative paths. Both file methods catch
 * every exception and report it through their out parameters.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.SharePoint.Client;
using System.Runtime.InteropServices;

namespace SharePointClient
{
    /// <summary>
    /// COM clients see only ICopy, which is also the default interface. The connection is set up by
    /// a WSLists, and uploads and downloads go through its context.
    /// </summary>
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComDefaultInterfaceAttribute(typeof(ICopy))]
    public class WSCopy : ICopy
    {
        private readonly WSLists m_lists = new WSLists();

        public void Initialize(string strProxyIP,
                      int nProxyPort,
                      string strProxyUserName,
                      string strProxyPassword,
                      string strSPUserName,
                      string strSPPassword,
                      string strSPDomain,
                      string strSPUrl)
        {
            m_lists.Initialize(strProxyIP, nProxyPort, strProxyUserName, strProxyPassword, strSPUserName, strSPPassword, strSPDomain, strSPUrl);
        }

        private ClientContext Context
        {
            get
            {
                // The dictionary indexer throws KeyNotFoundException when no connection was stored
                // under the key. The file methods read Context inside their try, so this becomes a
                // false result.
                return Globals.g_spDataMap[m_lists.SharePointKey].ctx;
            }
        }

        private static string ServerRelativeUrl(string absoluteUrl)
        {
            return Uri.UnescapeDataString(new Uri(absoluteUrl).AbsolutePath);
        }

        /// <summary>
        /// errorCode is 0 on success, the HTTP status of a refused request, and -1 for any other
        /// failure.
        /// </summary>
        public bool UploadFile(string destinationUrl, string fileLocation, out string errorMessage, out int errorCode)
        {
            try
            {
                using (FileStream stream = System.IO.File.OpenRead(fileLocation))
                {
                    // The last argument, true, lets the upload replace an existing file at that
                    // path.
                    Microsoft.SharePoint.Client.File.SaveBinaryDirect(Context, ServerRelativeUrl(destinationUrl), stream, true);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                WebException webException = ex as WebException;
                HttpWebResponse response = webException == null ? null : webException.Response as HttpWebResponse;
                errorCode = response == null ? -1 : (int)response.StatusCode;
                return false;
            }
            errorMessage = "";
            errorCode = 0;
            return true;
        }

        public bool DownloadFile(string sourceUrl, string localDestination, out string errorMessage)
        {
            try
            {
                FileInformation fileInformation = Microsoft.SharePoint.Client.File.OpenBinaryDirect(Context, ServerRelativeUrl(sourceUrl));
                // The local file is created, or emptied if it exists, only after the server has
                // answered with the file's stream.
                using (Stream source = fileInformation.Stream)
                using (FileStream destination = System.IO.File.Create(localDestination))
                {
                    source.CopyTo(destination);
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            errorMessage = "";
            return true;
        }
    }
}
