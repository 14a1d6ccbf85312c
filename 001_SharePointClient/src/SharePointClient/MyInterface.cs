/*
 * Declares COM interfaces, bound as IUnknown, through which native callers work with SharePoint.
 * ICopy moves files up and down, and ILists reads libraries, folders, versioning and check-in
 * state. ISubSiteCollection hands out one ILists per subsite, so a caller can walk the site tree.
 * Every result comes back as a bool plus out parameters that carry an error message.
 */
using Microsoft.SharePoint.Client;

using System.Runtime.InteropServices;

namespace SharePointClient
{
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICopy
    {
        void Initialize(string strProxyIP,
            int nProxyPort,
            string strProxyUserName,
            string strProxyPassword,
            string strSPUserName,
            string strSPPassword,
            string strSPDomain,
            string strSPUrl);

        bool UploadFile(string destinationUrl, string fileLocation, out string errorMessage, out int errorCode);

        bool DownloadFile(string sourceUrl, string localDestination, out string errorMessage);
    }

    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILists
    {
        /// <summary>
        /// Takes the proxy, credentials and site URL; in WSLists every other ILists call looks up
        /// state that this call creates.
        /// </summary>
        void Initialize(string strProxyIP,
            int nProxyPort,
            string strProxyUserName,
            string strProxyPassword,
            string strSPUserName,
            string strSPPassword,
            string strSPDomain,
            string strSPUrl);

        bool GetServerRelativeUrlAndTitle(out string serverRelativeUrl,
                    out string title,
                    out string errorMessage);

        /// <summary>
        /// In WSLists, versioningType is 0 with minor versions, 1 with major versions only, 2
        /// without versioning, and -1 when no library matches.
        /// </summary>
        bool GetVersioningTypeForFile(string pageUrl,
                                        out int versioningType,
                                        out int minor,
                                        out string errorMessage);

        bool CheckoutFile(string pageUrl,
                                string checkoutToLocal,
                                string lastmodified,
                                out string errorMessage);

        bool CheckInFile(string pageUrl,
                        string comment,
                        string CheckinType,
                        out string errorMessage);

        bool GetDocumentLibraries(out string[] nameList,
                    out string errorMessage);

        /// <summary>
        /// The three arrays are parallel, one index per entry; in WSLists, types holds 1 for a file
        /// and 0 for a folder.
        /// </summary>
        bool GetFolderContent(string folder,
                    out string[] names,
                    out string[] urls,
                    out int[] types,
                    out string errorMessage);

        // get sub sites
        bool GetSubSites(out ISubSiteCollection subsites,
                    out string errorMessage);
    }



    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISubSiteCollection
    {
        int GetCount();
        ILists GetSubSite(int index);
    }
}
