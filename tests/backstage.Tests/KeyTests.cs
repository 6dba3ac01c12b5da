/*
 * Tests creating, editing and enabling keys through the Key JSON endpoints and checks the results
 * against the ListKeys page. Row finds a key's table row by the name in its input value and
 * returns the key id and the row's inner markup. The tests search that markup for a checked active
 * box. Create posts a name with two optional key parts and returns the parsed JSON.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    [Collection("site")]
    public class KeyTests
    {
        private readonly SiteFixture _site;

        public KeyTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// The id and the row of the key with this name in ListKeys.
        /// </summary>
        private static async Task<(string id, string row)> Row(HttpClient admin, string name)
        {
            // Singleline lets the dot cross newlines. The (?:(?!</tr>).)* part stops at a row end,
            // so the name must sit in the same row as the key-{id} id. The name goes in unescaped;
            // an unknown name gives an empty id and row.
            Match row = Regex.Match(await Page(admin, "/Key/ListKeys"), "<tr id=\"key-(\\d+)\">((?:(?!</tr>).)*value=\"" + name + "\".*?)</tr>", RegexOptions.Singleline);
            return (row.Groups[1].Value, row.Groups[2].Value);
        }

        private static async Task<JsonElement> Create(HttpClient admin, string name, string key1 = "", string key2 = "")
        {
            // Both parts default to empty strings, and the first test shows that the site then
            // returns two parts of its own.
            return await Ajax(admin, "/Key/CreateKey", "key_name", name, "key1", key1, "key2", key2);
        }

        [Fact]
        public async Task CreatedKeyIsListedInactiveAndItsTwoPartsComeBack()
        {
            HttpClient admin = await _site.Admin();
            string name = Unique("k");
            JsonElement result = await Create(admin, name);
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal(2, result.GetProperty("data").GetArrayLength());
            // With no parts given, two come back and the first is 64 uppercase hex characters.
            Assert.Matches("^[0-9A-F]{64}$", result.GetProperty("data")[0].GetString());
            var (id, row) = await Row(admin, name);
            Assert.NotEqual("", id);
            Assert.DoesNotMatch("name=\"active\"[^>]*checked", row);
        }

        [Fact]
        public async Task GivenPartsComeBackAsGiven()
        {
            HttpClient admin = await _site.Admin();
            JsonElement result = await Create(admin, Unique("k"), "00ff", "a1b2");
            Assert.Equal("00ff", result.GetProperty("data")[0].GetString());
            Assert.Equal("a1b2", result.GetProperty("data")[1].GetString());
        }

        [Fact]
        public async Task EditRenamesAndSetsFlagsAndEnableActivates()
        {
            HttpClient admin = await _site.Admin();
            string name = Unique("k");
            await Create(admin, name);
            var (id, _) = await Row(admin, name);
            string renamed = Unique("r");
            JsonElement edit = await Ajax(admin, "/Key/EditKey", "keyId", id, "name", renamed, "active", "0", "deletable", "0");
            Assert.True(edit.GetProperty("isSuccess").GetBoolean());
            var (_, row) = await Row(admin, renamed);
            // With active and deletable both sent as 0, no box in the row is checked.
            Assert.DoesNotMatch("checked", row);

            // EnableKey takes only the key id and sets the active box on.
            JsonElement enable = await Ajax(admin, "/Key/EnableKey", "keyId", id);
            Assert.True(enable.GetProperty("isSuccess").GetBoolean());
            Assert.Matches("name=\"active\"[^>]*checked", (await Row(admin, renamed)).row);
        }

        [Fact]
        public async Task EmptyAndTakenNamesAreRefusedButAKeysOwnNameIsKept()
        {
            HttpClient admin = await _site.Admin();
            Assert.Equal("鑰匙名稱不得為空", (await Create(admin, "")).GetProperty("message").GetString());
            string taken = Unique("k");
            await Create(admin, taken);
            Assert.Equal("鑰匙名稱已存在", (await Create(admin, taken)).GetProperty("message").GetString());

            string other = Unique("k");
            await Create(admin, other);
            var (id, _) = await Row(admin, other);
            JsonElement toTaken = await Ajax(admin, "/Key/EditKey", "keyId", id, "name", taken, "active", "0", "deletable", "1");
            Assert.Equal("鑰匙名稱已存在", toTaken.GetProperty("message").GetString());
            // Saving a key under its own name passes the taken-name check, so that check does not
            // count the key being edited.
            JsonElement own = await Ajax(admin, "/Key/EditKey", "keyId", id, "name", other, "active", "0", "deletable", "1");
            Assert.True(own.GetProperty("isSuccess").GetBoolean());
        }

        [Fact]
        public async Task PartsThatAreNotHexOfEqualLengthGiveTheBackendMessage()
        {
            HttpClient admin = await _site.Admin();
            string message = "QRData must be two hex parts of equal length";
            Assert.Equal(message, (await Create(admin, Unique("k"), "zz", "00")).GetProperty("message").GetString());
            // A non-hex part and parts of unequal length (four hex digits against two) give the
            // same message.
            Assert.Equal(message, (await Create(admin, Unique("k"), "00ff", "00")).GetProperty("message").GetString());
        }
    }
}
