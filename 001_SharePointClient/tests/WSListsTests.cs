/*
 * Tests WSLists against SiteFixture's server. Its root web holds three document libraries and a
 * task list. Documents has minor versions, Policies major versions only, Archive no versioning,
 * and there is one subsite. Each test opens its own connection, and tests that work on files first
 * list the libraries through Browsed. The fixture is shared by the whole class, so a checkout or
 * check-in lasts across tests. That is why each test that checks a file out uses a file no other
 * test checks out.
 */
using System;
using System.Linq;
using System.Net;
using MSDN.Samples.ClaimsAuth;
using Xunit;

namespace SharePointClient.Tests
{
    public class WSListsTests : IClassFixture<SiteFixture>
    {
        private static string[] Content(ILists lists, string folder)
        {
            string[] names, urls;
            int[] types;
            string error;
            Assert.True(lists.GetFolderContent(folder, out names, out urls, out types, out error), error);
            return names.Select((name, i) => types[i] + " " + name + " " + urls[i]).OrderBy(entry => entry).ToArray();
        }

        /// <summary>
        /// Connects and lists the libraries first, as a caller does before the file calls.
        /// </summary>
        private static WSLists Browsed()
        {
            WSLists lists = SiteFixture.Connect();
            string[] libraries;
            string error;
            Assert.True(lists.GetDocumentLibraries(out libraries, out error), error);
            return lists;
        }

        /// <summary>
        /// Returns the minor version number that GetVersioningTypeForFile reports for the file.
        /// </summary>
        private static int MinorVersion(ILists lists, string url)
        {
            int versioningType, minor;
            string error;
            Assert.True(lists.GetVersioningTypeForFile(url, out versioningType, out minor, out error), error);
            return minor;
        }

        [Fact]
        public void InitializeConnectsWithADomainCredentialAndKeepsEarlierConnections()
        {
            string url, title, error;
            // A second WSLists connecting to the subsite must leave the first one's connection in
            // the shared Globals.g_spDataMap intact, so the first still answers afterwards.
            WSLists lists = SiteFixture.Connect(domain: "CONTOSO");
            new WSLists().Initialize("", 0, "", "", "alice", "secret", "", SiteFixture.SiteUrl + "/sub");
            Assert.True(lists.GetServerRelativeUrlAndTitle(out url, out title, out error), error);
        }

        [Fact]
        public void WrongPasswordReturnsTheServersMessage()
        {
            string url, title, error;
            Assert.False(SiteFixture.Connect("wrong").GetServerRelativeUrlAndTitle(out url, out title, out error));
            Assert.StartsWith("Access denied.", error);
        }

        [Fact]
        public void ClaimsHelperGivesCookiesForTheRightPasswordAndThrowsForAWrongOne()
        {
            CookieCollection cookies = new MsOnlineClaimsHelper("alice", "secret", SiteFixture.SiteUrl).CookieContainer.GetCookies(new Uri(SiteFixture.SiteUrl));
            Assert.NotNull(cookies["FedAuth"]);
            Assert.NotNull(cookies["rtFa"]);
            // ThrowsAny accepts any derived exception type, so the test does not fix which
            // exception the refusal raises.
            Assert.ThrowsAny<Exception>(() => new MsOnlineClaimsHelper("alice", "wrong", SiteFixture.SiteUrl).CookieContainer);
        }

        [Fact]
        public void GetServerRelativeUrlAndTitle()
        {
            string url, title, error;
            Assert.True(SiteFixture.Connect().GetServerRelativeUrlAndTitle(out url, out title, out error), error);
            Assert.Equal("/sites/team", url);
            Assert.Equal("Team", title);
        }

        [Fact]
        public void GetDocumentLibrariesGivesTitleAndPathOfTheLibrariesOnly()
        {
            string[] libraries;
            string error;
            Assert.True(SiteFixture.Connect().GetDocumentLibraries(out libraries, out error), error);
            // The task list, whose template is 107 rather than 101, is left out. The entries are
            // "Title;Url" in the order of web.json.
            Assert.Equal(new[] { "Documents;Shared Documents", "Policies;Policies", "Archive;teamArchive" }, libraries);
        }

        [Theory]
        [InlineData("/Shared Documents")]
        [InlineData("Documents")]
        public void GetFolderContentByFolderPathOrListTitle(string folder)
        {
            Assert.Equal(new[]
            {
                "0 /Shared Documents/Sub " + SiteFixture.SiteUrl + "/Shared%20Documents/Sub",
                "1 Read Me.txt " + SiteFixture.SiteUrl + "/Shared%20Documents/Read%20Me.txt"
            }, Content(SiteFixture.Connect(), folder));
            // Listing a subfolder gives only its own items, not those of its parent.
            Assert.Equal(new[] { "1 Inner.txt " + SiteFixture.SiteUrl + "/Shared%20Documents/Sub/Inner.txt" },
                Content(SiteFixture.Connect(), "/Shared Documents/Sub"));
        }

        [Fact]
        public void GetSubSitesGivesAnIListsForEachSubsite()
        {
            ISubSiteCollection subsites;
            string url, title, error;
            Assert.True(SiteFixture.Connect().GetSubSites(out subsites, out error), error);
            Assert.Equal(1, subsites.GetCount());
            ILists sub = subsites.GetSubSite(0);
            Assert.True(sub.GetServerRelativeUrlAndTitle(out url, out title, out error), error);
            Assert.Equal("/sites/team/sub", url);
            Assert.Equal("Sub", title);
            // The path "/Docs" is taken relative to the subsite's web, and the returned URL
            // includes "/sub".
            Assert.Equal(new[] { "1 Plan.txt " + SiteFixture.SiteUrl + "/sub/Docs/Plan.txt" }, Content(sub, "/Docs"));
        }

        [Fact]
        public void CheckoutFileChecksTheFileOutOnce()
        {
            string url = SiteFixture.SiteUrl + "/Policies/Policy.txt", error;
            WSLists lists = Browsed();
            Assert.True(lists.CheckoutFile(url, "", "", out error), error);
            // A second checkout of a file that is already checked out fails, with the server's
            // message.
            Assert.False(lists.CheckoutFile(url, "", "", out error));
            Assert.Contains("checked out", error);
        }

        [Fact]
        public void CheckInFileRaisesTheVersionByItsType()
        {
            string url = SiteFixture.SiteUrl + "/Shared%20Documents/Sub/Inner.txt", error;
            WSLists lists = Browsed();
            Assert.True(lists.CheckoutFile(url, "", "", out error), error);
            // The third argument is the check-in type as a number: 0 for a minor and 1 for a major
            // check-in, as in CheckinType. A minor check-in makes the minor version 1, and a major
            // one resets it to 0.
            Assert.True(lists.CheckInFile(url, "minor", "0", out error), error);
            Assert.Equal(1, MinorVersion(lists, url));
            Assert.True(lists.CheckoutFile(url, "", "", out error), error);
            Assert.True(lists.CheckInFile(url, "major", "1", out error), error);
            Assert.Equal(0, MinorVersion(lists, url));
        }

        [Fact]
        public void CheckInOfAFileNotCheckedOutReturnsTheServersMessage()
        {
            string error;
            Assert.False(Browsed().CheckInFile(SiteFixture.SiteUrl + "/Shared%20Documents/Read%20Me.txt", "", "1", out error));
            Assert.Contains("is not checked out", error);
        }

        [Fact]
        public void NonNumericCheckinTypeReturnsFalse()
        {
            string url = SiteFixture.SiteUrl + "/teamArchive/Old.txt", error;
            WSLists lists = Browsed();
            Assert.True(lists.CheckoutFile(url, "", "", out error), error);
            // "major" is not a number, so the check-in fails and the file stays checked out. The
            // next call with "1" can then succeed.
            Assert.False(lists.CheckInFile(url, "", "major", out error));
            Assert.True(lists.CheckInFile(url, "", "1", out error), error);
        }

        /// <summary>
        /// The three libraries give type 0 with minor versions, 1 with major versions only, and 2
        /// with no versioning. A file outside every library gives false with both values -1. The
        /// minor version is -1 wherever minor versions are off, and the error stays empty even when
        /// nothing is found.
        /// </summary>
        [Theory]
        [InlineData("/Shared%20Documents/Read%20Me.txt", true, 0, 0)]
        [InlineData("/Policies/Policy.txt", true, 1, -1)]
        [InlineData("/teamArchive/Old.txt", true, 2, -1)]
        [InlineData("/Elsewhere/Note.txt", false, -1, -1)]
        public void GetVersioningTypeForFile(string path, bool found, int expectedType, int expectedMinor)
        {
            int versioningType, minor;
            string error;
            Assert.Equal(found, Browsed().GetVersioningTypeForFile(SiteFixture.SiteUrl + path, out versioningType, out minor, out error));
            Assert.Equal("", error);
            Assert.Equal(expectedType, versioningType);
            Assert.Equal(expectedMinor, minor);
        }
    }
}
