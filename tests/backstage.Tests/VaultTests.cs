/*
 * Exercises the token vault pages and AJAX actions through the shared SiteFixture: create, edit,
 * delete, restore from JSON and backup. Each test makes a fresh department under a Unique name and
 * puts its vaults there, so the rows from ListTokenVaultAjax hold only that test's vaults. Results
 * are read back from those rows, from the dashboard counts and from the JSON the actions return.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    [Collection("site")]
    public class VaultTests
    {
        private readonly SiteFixture _site;

        public VaultTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task CreatedVaultIsInTheRowsAndTheDashboardCount()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            // The count is read before and after, and the test expects exactly +1. That holds
            // because xUnit does not run tests of one collection in parallel, so no other test
            // creates a vault in between.
            int before = await Dashboard(admin, "vaultCount");
            string name = Unique("v");
            int id = await NewVault(admin, merchant, name);
            Assert.Contains("data-vault_name=\"" + name + "\"", await Rows(admin, merchant));
            Assert.Equal(before + 1, await Dashboard(admin, "vaultCount"));
            // The vault list page, opened with a merchantId, is expected to preselect that
            // department in its dropdown.
            Assert.Contains("<option value=\"" + merchant + "\" selected=\"selected\">", await Page(admin, "/TokenVault/List?merchantId=" + merchant));
        }

        [Fact]
        public async Task EditRenamesTheVaultAndRefusesAnotherVaultsName()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            string other = Unique("v");
            await NewVault(admin, merchant, other);
            int id = await NewVault(admin, merchant, Unique("v"));
            // The edit page is expected to carry the department id as a field value.
            Assert.Contains("value=\"" + merchant + "\"", await Page(admin, "/TokenVault/Edit/" + id + "?merchantid=" + merchant));

            // The other vault in the same department already uses this name, so the edit must be
            // refused on the name field.
            string taken = await Text(await admin.PostAsync("/TokenVault/Edit/" + id, Form("merchant_id", merchant.ToString(), "name", other, "desc", "x")));
            Assert.Matches("data-valmsg-for=\"name\"[^>]*>不得重複<", taken);

            string renamed = Unique("r");
            await admin.PostAsync("/TokenVault/Edit/" + id, Form("merchant_id", merchant.ToString(), "name", renamed, "desc", "new desc"));
            string rows = await Rows(admin, merchant);
            Assert.Contains("data-vaultid=\"" + id + "\" >" + renamed + "<", rows);
            Assert.Contains("<td>new desc</td>", rows);
        }

        [Fact]
        public async Task DelVaultTakesItOutOfTheRows()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            int id = await NewVault(admin, merchant, Unique("v"));
            // DelVault takes the vault id and its department id. After success, the vault's row
            // must be gone.
            JsonElement result = await Ajax(admin, "/TokenVault/DelVault", "vault_id", id.ToString(), "merchant_id", merchant.ToString());
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            Assert.DoesNotContain("data-vaultid=\"" + id + "\"", await Rows(admin, merchant));
        }

        [Fact]
        public async Task RestoreAddsEntriesAndBackupGivesThemBack()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            string name = Unique("v");
            int id = await NewVault(admin, merchant, name);
            int before = await Dashboard(admin, "totalEntry");
            string entries = "[{\"token\":\"t1\",\"value\":\"a\"},{\"token\":\"t2\",\"value\":\"b\"}]";
            // Two entries go in, and an empty "data" array in the answer means none were refused.
            // The rows are then expected to show adjacent cells 2 and 0, and the dashboard total
            // is expected to rise by 2.
            JsonElement restore = await Ajax(admin, "/TokenVault/Restitute", "vault_id", id.ToString(), "merchant_id", merchant.ToString(), "json", entries);
            Assert.True(restore.GetProperty("isSuccess").GetBoolean());
            Assert.Equal(0, restore.GetProperty("data").GetArrayLength());
            Assert.Matches("<td>2</td>\\s*<td>0</td>", await Rows(admin, merchant));
            Assert.Equal(before + 2, await Dashboard(admin, "totalEntry"));

            JsonElement backup = JsonDocument.Parse(await admin.GetStringAsync("/TokenVault/Backup?vault_id=" + id + "&merchant_id=" + merchant)).RootElement;
            Assert.Equal(name, backup.GetProperty("data").GetProperty("fileName").GetString());
            // The backup names the file after the vault and must return msgStr identical to the
            // restored JSON text, so field order and formatting must survive the round trip.
            Assert.Equal(entries, backup.GetProperty("data").GetProperty("msgStr").GetString());
        }

        [Fact]
        public async Task RestoreListsRepeatedTokensAndRefusesTextThatIsNotAnArray()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            int id = await NewVault(admin, merchant, Unique("v"));
            // Three entries go in, with token "t1" twice and one empty token. Two of them are
            // listed back in "data", the first being a "t1" entry.
            JsonElement repeated = await Ajax(admin, "/TokenVault/Restitute", "vault_id", id.ToString(), "merchant_id", merchant.ToString(), "json", "[{\"token\":\"t1\"},{\"token\":\"t1\"},{\"token\":\"\"}]");
            Assert.Equal(2, repeated.GetProperty("data").GetArrayLength());
            Assert.Contains("{\"token\":\"t1\"}", repeated.GetProperty("data")[0].GetString());

            // A single JSON object instead of an array is refused outright with the message
            // "error.".
            JsonElement notArray = await Ajax(admin, "/TokenVault/Restitute", "vault_id", id.ToString(), "merchant_id", merchant.ToString(), "json", "{\"token\":\"t9\"}");
            Assert.False(notArray.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("error.", notArray.GetProperty("message").GetString());
        }

        [Fact]
        public async Task CreateRefusesAnEmptyNameAndNoDepartment()
        {
            HttpClient admin = await _site.Admin();
            // merchant_id "0" counts as no department. Both field messages are expected on the
            // same re-rendered page together with the empty-name one.
            string page = await Text(await admin.PostAsync("/TokenVault/CreateTokenVault", Form("name", "", "desc", "d", "merchant_id", "0")));
            Assert.Matches("data-valmsg-for=\"name\"[^>]*>不能為空<", page);
            Assert.Matches("data-valmsg-for=\"merchant_id\"[^>]*>部門不能為空<", page);
        }
    }
}
