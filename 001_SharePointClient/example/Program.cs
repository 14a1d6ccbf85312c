/*
 * Reads the site URL, user name and password from the first three command-line arguments, which
 * must all be present, and prints the site tree by recursing through subsites. It then writes a
 * short temporary text file, uploads it into Shared Documents through a WSCopy and downloads it
 * back. Each step prints either its result or the error message it returned. The WSLists and the
 * WSCopy are initialized with the same arguments, and the proxy and domain are passed empty.
 */
using System;
using System.IO;
using SharePointClient;

namespace Example
{
    /// <summary>
    /// Browses a site as a COM caller of SharePointClient would: Example.exe siteUrl user password.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ILists site = new WSLists();
            site.Initialize("", 0, "", "", args[1], args[2], "", args[0]);
            Browse(site, "");

            ICopy copy = new WSCopy();
            copy.Initialize("", 0, "", "", args[1], args[2], "", args[0]);
            // The %20 is needed because WSCopy unescapes the URL's path, so this address becomes
            // the server path "/sites/…/Shared Documents/Example.txt". GetTempFileName also
            // creates the empty local file that the next line fills.
            string local = Path.GetTempFileName(), url = args[0] + "/Shared%20Documents/Example.txt", error;
            int errorCode;
            File.WriteAllText(local, "Uploaded by the example.");
            Console.WriteLine("Upload to " + url + ": " + (copy.UploadFile(url, local, out error, out errorCode) ? "done" : error));
            // Writes the download beside the uploaded file, under the name local + ".copy", and
            // prints its text only when DownloadFile returned true.
            Console.WriteLine("Download: " + (copy.DownloadFile(url, local + ".copy", out error) ? File.ReadAllText(local + ".copy") : error));
        }

        /// <summary>
        /// Each subsite level adds two spaces to indent, so the printed tree shows the nesting. An
        /// error while reading the site's URL and title stops that branch only.
        /// </summary>
        private static void Browse(ILists site, string indent)
        {
            string url, title, error;
            if (!site.GetServerRelativeUrlAndTitle(out url, out title, out error))
            {
                Console.WriteLine(indent + "Error: " + error);
                return;
            }
            Console.WriteLine(indent + "Site: " + title + " (" + url + ")");

            string[] libraries;
            site.GetDocumentLibraries(out libraries, out error);
            foreach (string library in libraries)
            {
                Console.WriteLine(indent + "  Library: " + library);
                string[] names, urls;
                int[] types;
                // Library entries have the form "Title;Path", for example "Documents;Shared
                // Documents". This passes the title, which GetFolderContent accepts as well as a
                // folder path.
                site.GetFolderContent(library.Split(';')[0], out names, out urls, out types, out error);
                for (int i = 0; i < names.Length; ++i)
                {
                    // A type of 1 marks a file and any other value a folder, as in the folder
                    // listings the tests expect.
                    Console.WriteLine(indent + "    " + (types[i] == 1 ? "File   " : "Folder ") + names[i] + "  " + urls[i]);
                }
            }

            ISubSiteCollection subsites;
            site.GetSubSites(out subsites, out error);
            for (int i = 0; i < subsites.GetCount(); ++i)
            {
                Browse(subsites.GetSubSite(i), indent + "  ");
            }
        }
    }
}
