/*
 * Checks the page that hashes a site file: the posted body is a site-relative path, and the answer
 * must equal the lowercase hex MD5 of that file's UTF-8 text, computed here from disk.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EvreTix.Tests
{
    public class IndexOfApiTests
    {
        readonly Site site = new Site();

        [Fact]
        public void PostedPathAnswersTheFilesMd5()
        {
            string text = File.ReadAllText(Path.Combine(Site.Root, "Config", "pdo.config"));
            string md5 = System.Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
            Assert.Equal(md5, site.Post("/API/IndexOfApi.aspx", "/Config/pdo.config"));
        }

        [Fact]
        public void GetAndMissingFileAreRefused()
        {
            // A GET is refused with fixed text, and a path to a missing file gets an answer
            // starting "FileName Error!".
            Assert.Equal("Method Error! Please use the formal submission!", site.Get("/API/IndexOfApi.aspx"));
            Assert.StartsWith("FileName Error!", site.Post("/API/IndexOfApi.aspx", "/Config/none.config"));
        }
    }
}
