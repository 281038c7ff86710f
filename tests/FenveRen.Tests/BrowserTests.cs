/*
 * Checks Browser's address helpers: telling an address from plain words or an unknown top-level
 * name, pulling addresses out of prose, and reducing a URL to its host.
 */
using FenveRen;
using Xunit;

namespace FenveRen.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void IsValidURLTellsAddressesFromSearchTerms()
        {
            Assert.True(Browser.IsValidURL("example.com"));
            Assert.False(Browser.IsValidURL("cats and dogs"));
            Assert.False(Browser.IsValidURL("example.notadomain"));
        }

        [Fact]
        public void GetURLsFromStringFindsAddressesWithoutTrailingPunctuation()
        {
            string[] urls = Browser.GetURLsFromString("Look at www.example.com. And http://news.example.org/page, too.Bye");

            Assert.Equal(new[] { "http://www.example.com", "http://news.example.org/page" }, urls);
        }

        [Fact]
        public void GetDomainNameOnlyDropsWwwAndRejectsNonAddresses()
        {
            Assert.Equal("example.com", Browser.GetDomainNameOnly("http://www.example.com/page?q=1"));
            Assert.Equal("news.example.org", Browser.GetDomainNameOnly("news.example.org"));
            // A non-address gives null, not an empty string.
            Assert.Null(Browser.GetDomainNameOnly("not an address"));
        }
    }
}
