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

        [Fact]
        public void InitializeConnectsWithADomainCredential()
        {
            string url, title, error;
            Assert.True(SiteFixture.Connect(domain: "CONTOSO").GetServerRelativeUrlAndTitle(out url, out title, out error), error);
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
            Assert.Equal(new[] { "Documents;Shared Documents", "Policies;Policies", "Archive;Archive" }, libraries);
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
            Assert.Equal(new[] { "1 Plan.txt " + SiteFixture.SiteUrl + "/sub/Docs/Plan.txt" }, Content(sub, "/Docs"));
        }
    }
}
