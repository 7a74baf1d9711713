/*
 * Checks how ElbeVioEndpoints moves addresses on the old portal host to https on the new host.
 * MigrateUrl rewrites a single string, and MigrateData rewrites strings in place inside nested
 * data.
 */
using System.Collections.Generic;
using Xunit;

namespace ElbeVio.Tests
{
    public class EndpointsTests
    {
        /// <summary>
        /// Both http and a www subdomain with a port map to https on the new host with no port;
        /// path, query and fragment are kept.
        /// </summary>
        [Theory]
        [InlineData("http://legacy-portal.example/account?x=1#top", "https://care-portal.example/account?x=1#top")]
        [InlineData("https://www.legacy-portal.example:8443/a/b", "https://care-portal.example/a/b")]
        public void OldHostsMoveToHttpsOnNewHost(string from, string to) => Assert.Equal(to, ElbeVioEndpoints.MigrateUrl(from));

        /// <summary>
        /// Left unchanged: the old host appearing only in a path, a scheme other than http or
        /// https, and text that is not a URL.
        /// </summary>
        [Theory]
        [InlineData("https://other.example/legacy-portal.example")]
        [InlineData("ftp://legacy-portal.example/file")]
        [InlineData("not a url")]
        public void OtherAddressesStay(string value) => Assert.Equal(value, ElbeVioEndpoints.MigrateUrl(value));

        [Fact]
        public void DataIsRewrittenInNestedDictionariesAndWritableListsButNotReadOnlyOnes()
        {
            var list = new List<object> { "http://legacy-portal.example/l" };
            var array = new object[] { "http://legacy-portal.example/a" };
            var fixedList = new System.Collections.ObjectModel.ReadOnlyCollection<object>(new object[] { "http://legacy-portal.example/r" });
            var data = new Dictionary<string, object> { { "nested", new Dictionary<string, object> { { "u", "http://legacy-portal.example/n" } } }, { "list", list }, { "array", array }, { "ro", fixedList }, { "n", 5 } };
            // MigrateData changes the data in place and returns the same dictionary.
            Assert.Same(data, ElbeVioEndpoints.MigrateData(data));
            Assert.Equal("https://care-portal.example/n", ((Dictionary<string, object>)data["nested"])["u"]);
            Assert.Equal("https://care-portal.example/l", list[0]);
            Assert.Equal("https://care-portal.example/a", array[0]);
            // A read-only collection is left as it was, while the writable list and array are
            // changed.
            Assert.Equal("http://legacy-portal.example/r", fixedList[0]);
            Assert.Equal(5, data["n"]);
            // Null comes back as null.
            Assert.Null(ElbeVioEndpoints.MigrateData(null));
        }
    }
}
