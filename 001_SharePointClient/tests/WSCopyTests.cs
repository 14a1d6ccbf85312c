/*
 * Tests WSCopy against SiteFixture's server, with every call made through a newly initialized
 * copy. The tests cover a byte-for-byte round trip, a false result for a missing download, and the
 * error codes for a local failure and a server failure.
 */
using System.IO;
using Xunit;

namespace SharePointClient.Tests
{
    public class WSCopyTests : IClassFixture<SiteFixture>
    {
        private static ICopy Connect()
        {
            ICopy copy = new WSCopy();
            copy.Initialize("", 0, "", "", "alice", "secret", "", SiteFixture.SiteUrl);
            return copy;
        }

        [Fact]
        public void UploadThenDownloadGivesTheSameBytes()
        {
            // WSCopy unescapes %20, so the file is stored as "New File.bin". Bytes 254 and 255
            // show that the content is not treated as text.
            string local = Path.GetTempFileName(), url = SiteFixture.SiteUrl + "/teamArchive/New%20File.bin", error;
            int errorCode;
            System.IO.File.WriteAllBytes(local, new byte[] { 0, 1, 2, 254, 255 });
            Assert.True(Connect().UploadFile(url, local, out error, out errorCode), error);
            Assert.Equal(0, errorCode);
            Assert.True(Connect().DownloadFile(url, local + ".copy", out error), error);
            Assert.Equal(new byte[] { 0, 1, 2, 254, 255 }, System.IO.File.ReadAllBytes(local + ".copy"));
        }

        [Fact]
        public void DownloadOfAMissingFileGivesFalse()
        {
            string error;
            Assert.False(Connect().DownloadFile(SiteFixture.SiteUrl + "/teamArchive/Missing.txt", Path.GetTempFileName(), out error));
        }

        [Fact]
        public void UploadFailuresGiveFalseWithTheirCode()
        {
            string error;
            int errorCode;
            // A missing local file raises FileNotFoundException, not a WebException, so the code
            // is -1.
            Assert.False(Connect().UploadFile(SiteFixture.SiteUrl + "/teamArchive/A.txt", "/no/such/file.txt", out error, out errorCode));
            Assert.Equal(-1, errorCode);
            // The path names no library, so the server refuses with 404, and that HTTP status
            // becomes the code.
            Assert.False(Connect().UploadFile(SiteFixture.SiteUrl + "/NoLibrary/A.txt", Path.GetTempFileName(), out error, out errorCode));
            Assert.Equal(404, errorCode);
        }
    }
}
