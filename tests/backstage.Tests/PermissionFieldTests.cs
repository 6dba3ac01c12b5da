/*
 * Tests a vault's access permissions and its fields. Vault makes a fresh department with one
 * vault, and Grant posts an access code for a user on it. Each check then reads the Permission or
 * ListFields page back. A grant removes the user from the page's choice of users, and an access
 * row's id has to be read from the page before that row can be modified. The field tests cover
 * create and delete, and the messages for empty and duplicate names.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    [Collection("site")]
    public class PermissionFieldTests
    {
        private readonly SiteFixture _site;

        public PermissionFieldTests(SiteFixture site)
        {
            _site = site;
        }

        private async Task<(HttpClient admin, int merchant, int vault)> Vault()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            return (admin, merchant, await NewVault(admin, merchant, Unique("v")));
        }

        private static Task<JsonElement> Grant(HttpClient admin, int merchant, int vault, int uid, string code)
        {
            return Ajax(admin, "/TokenVault/AddUserPermission", "merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "user_id", uid.ToString(), "access_code", code);
        }

        [Fact]
        public async Task GrantedUserIsListedAndLeavesTheChoiceOfNewUsers()
        {
            var (admin, merchant, vault) = await Vault();
            int uid = await NewUser(admin, Unique("u"));
            string before = await Page(admin, "/TokenVault/Permission?merchant_id=" + merchant + "&vault_id=" + vault);
            Assert.Contains("<option value=\"" + uid + "\">", before);
            Assert.True((await Grant(admin, merchant, vault, uid, "7")).GetProperty("isSuccess").GetBoolean());
            string after = await Page(admin, "/TokenVault/Permission?merchant_id=" + merchant + "&vault_id=" + vault);
            // The granted user's row shows the user id followed by a number input holding the
            // access code.
            Assert.Matches("<td>" + uid + "</td>\\s*<td><input type=\"number\" name=\"access_code\" value=\"7\"", after);
            Assert.DoesNotContain("<option value=\"" + uid + "\">", after);
        }

        [Fact]
        public async Task ModifiedRecordShowsTheNewCodeAndFlag()
        {
            var (admin, merchant, vault) = await Vault();
            int uid = await NewUser(admin, Unique("u"));
            await Grant(admin, merchant, vault, uid, "7");
            string page = await Page(admin, "/TokenVault/Permission?merchant_id=" + merchant + "&vault_id=" + vault);
            // Only one user has been granted on this new vault, so the first access row is that
            // grant.
            string id = Regex.Match(page, "<tr id=\"access-(\\d+)\">").Groups[1].Value;
            JsonElement result = await Ajax(admin, "/TokenVault/ModUserPermission", "merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "access_id", id, "access_code", "3", "enabled", "0");
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            // Takes only this row, non-greedily, so the search for checked cannot hit another row.
            // With enabled 0, no box in it is checked.
            string row = Regex.Match(await Page(admin, "/TokenVault/Permission?merchant_id=" + merchant + "&vault_id=" + vault), "<tr id=\"access-" + id + "\">.*?</tr>", RegexOptions.Singleline).Value;
            Assert.Contains("value=\"3\"", row);
            Assert.DoesNotContain("checked", row);
        }

        [Fact]
        public async Task GrantingAUserTwiceShowsTheBackendsFailInfo()
        {
            var (admin, merchant, vault) = await Vault();
            int uid = await NewUser(admin, Unique("u"));
            await Grant(admin, merchant, vault, uid, "7");
            JsonElement again = await Grant(admin, merchant, vault, uid, "7");
            // The second grant of the same user is refused with the backend's message naming the
            // user.
            Assert.Equal("user " + uid + " already has access to this vault", again.GetProperty("message").GetString());
        }

        [Fact]
        public async Task PermissionForAVaultOfAnotherDepartmentComesBackToListWithTheMessage()
        {
            var (admin, merchant, vault) = await Vault();
            int other = await NewDepartment(admin, Unique("d"));
            // The vault belongs to merchant, not other, so the request redirects to the vault
            // list, which then shows the message.
            HttpResponseMessage answer = await admin.GetAsync("/TokenVault/Permission?merchant_id=" + other + "&vault_id=" + vault);
            Assert.Equal("/TokenVault/List", answer.Headers.Location.OriginalString);
            Assert.Contains("vault is not of this merchant", await Page(admin, "/TokenVault/List"));
        }

        [Fact]
        public async Task CreatedFieldIsListedAndADeletedOneIsGone()
        {
            var (admin, merchant, vault) = await Vault();
            string list = "/TokenVault/ListFields?Merchant_id=" + merchant + "&vault_id=" + vault;
            await admin.PostAsync("/TokenVault/CreateField", Form("merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "name", "card", "format_exp", "^\\d{16}$"));
            string page = await Page(admin, list);
            // The pattern escapes the expression the field was created with, so it matches the
            // literal ^\d{16}$ in the third cell. An empty id means the row was not found.
            string id = Regex.Match(page, "<tr id=\"field-(\\d+)\">\\s*<td>\\d+</td>\\s*<td>card</td>\\s*<td>\\^\\\\d\\{16\\}\\$</td>").Groups[1].Value;
            Assert.NotEqual("", id);
            // Deletes by the id read from the list; both the JSON flag and the list confirm it is
            // gone.
            JsonElement result = await Ajax(admin, "/TokenVault/DelField", "vault_id", vault.ToString(), "merchant_id", merchant.ToString(), "field_id", id);
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            Assert.DoesNotContain("id=\"field-" + id + "\"", await Page(admin, list));
        }

        [Fact]
        public async Task EmptyAndTakenFieldNamesComeBackAsMessages()
        {
            var (admin, merchant, vault) = await Vault();
            string[] field = { "merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "format_exp", "" };
            // The name pair goes first, then the shared merchant, vault and empty format_exp
            // pairs.
            await admin.PostAsync("/TokenVault/CreateField", Form(new[] { "name", "" }.Concat(field).ToArray()));
            // The refusal message is read from the home page instead of the response, so it is
            // carried over to the next page the client loads.
            Assert.Contains("名稱不能為空", await Page(admin, "/"));
            await admin.PostAsync("/TokenVault/CreateField", Form(new[] { "name", "card" }.Concat(field).ToArray()));
            // A second field with the same name in one vault gives the taken-name message on the
            // next page.
            await admin.PostAsync("/TokenVault/CreateField", Form(new[] { "name", "card" }.Concat(field).ToArray()));
            Assert.Contains("field name card is empty or taken", await Page(admin, "/"));
        }
    }
}
