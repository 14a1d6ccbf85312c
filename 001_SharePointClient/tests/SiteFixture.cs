using System;
using System.Configuration;
using System.IO;
using SharePointClient;
using Xunit;

// Globals are shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointClient.Tests
{
    /// <summary>
    /// The stand-in server on a site folder made here: a root web with four lists and one subsite.
    /// The sign-in goes to the same server.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public const string SiteUrl = "http://127.0.0.1:8765/sites/team";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly SharePointServer.SharePointServer m_server;

        public SiteFixture()
        {
            Write("web.json", "{\"Title\": \"Team\", \"Lists\": ["
                + "{\"Title\": \"Documents\", \"Url\": \"Shared Documents\", \"BaseTemplate\": 101, \"EnableVersioning\": true, \"EnableMinorVersions\": true},"
                + "{\"Title\": \"Tasks\", \"Url\": \"Lists/Tasks\", \"BaseTemplate\": 107},"
                + "{\"Title\": \"Policies\", \"Url\": \"Policies\", \"BaseTemplate\": 101, \"EnableVersioning\": true},"
                + "{\"Title\": \"Archive\", \"Url\": \"teamArchive\", \"BaseTemplate\": 101}]}");
            Write("Shared Documents/Read Me.txt", "read me");
            Write("Shared Documents/Sub/Inner.txt", "inner");
            Write("Policies/Policy.txt", "policy");
            Write("teamArchive/Old.txt", "old");
            Write("sub/web.json", "{\"Title\": \"Sub\", \"Lists\": [{\"Title\": \"Docs\", \"Url\": \"Docs\", \"BaseTemplate\": 101}]}");
            Write("sub/Docs/Plan.txt", "plan");
            m_server = new SharePointServer.SharePointServer(Folder, SiteUrl, "alice", "secret");

            // Under Mono the settings provider reads only the entry assembly's config file, and a
            // test run in xunit's AppDomain has none, so the setting is given here.
            Type settings = typeof(WSLists).Assembly.GetType("SharePointClient.Properties.Settings");
            ((ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null))["SignInUrl"] = "http://127.0.0.1:8765/extSTS.srf";
        }

        public void Write(string path, string text)
        {
            string file = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public static WSLists Connect(string password = "secret", string domain = "")
        {
            WSLists lists = new WSLists();
            lists.Initialize("", 0, "", "", "alice", password, domain, SiteUrl);
            return lists;
        }

        public void Dispose()
        {
            m_server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
