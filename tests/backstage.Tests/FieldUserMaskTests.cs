/*
 * Exercises the masks and field users of a token vault field. Each test first calls Field for a
 * fresh department, vault and field, then drives the JSON endpoints and reads the list pages back
 * with regular expressions. Field returns the ids as a flat name/value array, so ids[1], ids[3]
 * and ids[5] are the merchant, vault and field ids, together with the same ids as a query string.
 * Mask and Concat append more name/value pairs after the ids. The mask ids the tests use are
 * parsed out of the rendered rows.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    [Collection("site")]
    public class FieldUserMaskTests
    {
        private readonly SiteFixture _site;

        public FieldUserMaskTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// A new department, vault and field, with the query string that names them.
        /// </summary>
        private async Task<(HttpClient admin, string[] ids, string query)> Field()
        {
            HttpClient admin = await _site.Admin();
            int merchant = await NewDepartment(admin, Unique("d"));
            int vault = await NewVault(admin, merchant, Unique("v"));
            await admin.PostAsync("/TokenVault/CreateField", Form("merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "name", "card", "format_exp", ""));
            // CreateField's response is ignored. The field id comes from the first field-{id} row
            // of the new vault's list, which holds only this field; with no matching row,
            // Groups[1].Value is an empty string.
            string field = Regex.Match(await Page(admin, "/TokenVault/ListFields?Merchant_id=" + merchant + "&vault_id=" + vault), "<tr id=\"field-(\\d+)\">").Groups[1].Value;
            // The array alternates name and value: merchant_id, id, vault_id, id, field_id, id.
            // The query string spells Merchant_id with a capital M, as the ListFields URL above
            // does.
            return (admin, new[] { "merchant_id", merchant.ToString(), "vault_id", vault.ToString(), "field_id", field }, "Merchant_id=" + merchant + "&vault_id=" + vault + "&field_id=" + field);
        }

        private static Task<JsonElement> Mask(HttpClient admin, string[] ids, params string[] fields)
        {
            // The ids always come first in the posted form. The same endpoint edits when a mask_id
            // pair is among the fields, as the edit step below shows.
            return Ajax(admin, "/TokenVault/CreateMask", Concat(ids, fields));
        }

        private static string[] Concat(string[] first, string[] second)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(first, second));
        }

        private static string MaskId(string page, string name)
        {
            // Finds the row whose second cell equals name, skips the numeric first cell, and
            // returns the id from mask-{id}. The name goes into the pattern unescaped, so it must
            // contain no regex metacharacters. An empty string means there is no such row.
            return Regex.Match(page, "<tr id=\"mask-(\\d+)\">\\s*<td>\\d+</td>\\s*<td>" + name + "</td>").Groups[1].Value;
        }

        [Fact]
        public async Task CreatedMaskIsListedWithItsSettingThenEditedThenDeleted()
        {
            var (admin, ids, query) = await Field();
            JsonElement created = await Mask(admin, ids, "name", "last4", "type", "2", "mask", "42", "size_init", "0", "size_end", "12", "isunique", "1");
            Assert.True(created.GetProperty("isSuccess").GetBoolean());
            string page = await Page(admin, "/TokenVault/ListMasks?" + query);
            string id = MaskId(page, "last4");
            // The list shows only mask, size_init and size_end as JSON; type and isunique do not
            // appear there.
            Assert.Contains("<td>{\"mask\":42,\"size_init\":0,\"size_end\":12}</td>", page);

            JsonElement edited = await Mask(admin, ids, "mask_id", id, "name", "first6", "type", "3", "mask", "42", "size_init", "6", "size_end", "16", "isunique", "0");
            Assert.Equal("編輯遮罩成功", edited.GetProperty("message").GetString());
            page = await Page(admin, "/TokenVault/ListMasks?" + query);
            // The id read back under the new name equals the old id, so the edit changed the
            // existing mask instead of adding a new one.
            Assert.Equal(id, MaskId(page, "first6"));
            Assert.Contains("<td>{\"mask\":42,\"size_init\":6,\"size_end\":16}</td>", page);

            JsonElement deleted = await Ajax(admin, "/TokenVault/DeleteMask", "merchant_id", ids[1], "vault_id", ids[3], "mask_id", id);
            Assert.True(deleted.GetProperty("isSuccess").GetBoolean());
            Assert.DoesNotContain("id=\"mask-" + id + "\"", await Page(admin, "/TokenVault/ListMasks?" + query));
        }

        [Fact]
        public async Task AddedFieldUserIsListedAndLeavesTheChoiceThenIsRemoved()
        {
            var (admin, ids, query) = await Field();
            await Mask(admin, ids, "name", "m1", "type", "1", "mask", "42", "size_init", "0", "size_end", "4", "isunique", "0");
            await Mask(admin, ids, "name", "m2", "type", "1", "mask", "42", "size_init", "4", "size_end", "8", "isunique", "0");
            string masks = await Page(admin, "/TokenVault/ListMasks?" + query);
            string m1 = MaskId(masks, "m1"), m2 = MaskId(masks, "m2");
            int uid = await NewUser(admin, Unique("u"));
            // The page's choice of users to add offers the new user as this option. After the add,
            // the option must be gone from the page.
            string option = "<option value=\"" + uid + "\">" + uid + "_n";
            Assert.Contains(option, await Page(admin, "/TokenVault/ListUsers?" + query));

            // allow_masks is a comma-separated list of mask ids, and default_mask_id is one of
            // them. The same pairs are posted twice to check that a duplicate is refused.
            string[] user = Concat(ids, new[] { "id", uid.ToString(), "allow_decrypt", "1", "allow_new", "0", "allow_update", "1", "allow_del", "0", "allow_masks", m1 + "," + m2, "default_mask_id", m2 });
            JsonElement added = await Ajax(admin, "/TokenVault/AddUsers", user);
            Assert.True(added.GetProperty("isSuccess").GetBoolean());
            JsonElement again = await Ajax(admin, "/TokenVault/AddUsers", user);
            Assert.False(again.GetProperty("isSuccess").GetBoolean());
            Assert.Contains("user " + uid + " is already in field " + ids[5], again.GetProperty("message").GetString());
            string page = await Page(admin, "/TokenVault/ListUsers?" + query);
            // The row shows the flags in the order decrypt, new, update, del (here 1, 0, 1, 0),
            // then the allowed mask ids in brackets joined by a comma and a space.
            Assert.Matches("<tr id=\"field-user-" + uid + "\">\\s*<td>" + uid + "</td>\\s*<td>1</td>\\s*<td>0</td>\\s*<td>1</td>\\s*<td>0</td>\\s*<td>\\[" + m1 + ", " + m2 + "\\]</td>", page);
            Assert.Contains("[" + m1 + "] - m1 - {\"mask\":42,\"size_init\":0,\"size_end\":4}<br/>, [" + m2 + "] - m2 -", page);
            Assert.DoesNotContain(option, page);

            // DelUsers takes a JSON body with a capitalized Merchant_id instead of a form. Its raw
            // response text is searched for the flag and the message.
            string body = "{\"Merchant_id\":" + ids[1] + ",\"vault_id\":" + ids[3] + ",\"field_id\":" + ids[5] + ",\"user_id\":" + uid + "}";
            HttpResponseMessage removed = await admin.PostAsync("/TokenVault/DelUsers", new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Contains("\"isSuccess\":true", await removed.Content.ReadAsStringAsync());
            Assert.DoesNotContain("id=\"field-user-" + uid + "\"", await Page(admin, "/TokenVault/ListUsers?" + query));
            string refused = await (await admin.PostAsync("/TokenVault/DelUsers", new StringContent(body, Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
            Assert.Contains("\"isSuccess\":false", refused);
            Assert.Contains("user " + uid + " is not in field " + ids[5], refused);
        }

        [Fact]
        public async Task EmptyMaskNameAndDeletingAnUnknownMaskAreRefused()
        {
            var (admin, ids, query) = await Field();
            // Only name and type are sent, and the reply is still the empty-name message.
            JsonElement empty = await Mask(admin, ids, "name", "", "type", "1");
            Assert.Equal("名稱不能為空", empty.GetProperty("message").GetString());
            JsonElement unknown = await Ajax(admin, "/TokenVault/DeleteMask", "merchant_id", ids[1], "vault_id", ids[3], "mask_id", "99999");
            Assert.False(unknown.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("mask 99999 is not exist", unknown.GetProperty("message").GetString());
        }

        [Fact]
        public async Task AddUsersRefusesAMissingFieldAndAnUnknownUser()
        {
            var (admin, ids, query) = await Field();
            // With only two of the flags the message says every field is required. With all flags
            // present, the unknown id 99999 gets the user-not-found message.
            JsonElement missing = await Ajax(admin, "/TokenVault/AddUsers", Concat(ids, new[] { "id", "1", "allow_decrypt", "1" }));
            Assert.Equal("所有欄位必填", missing.GetProperty("message").GetString());
            JsonElement unknown = await Ajax(admin, "/TokenVault/AddUsers", Concat(ids, new[] { "id", "99999", "allow_decrypt", "1", "allow_new", "1", "allow_update", "1", "allow_del", "1", "allow_masks", "1", "default_mask_id", "1" }));
            Assert.Equal("使用者不存在", unknown.GetProperty("message").GetString());

            string uid = (await NewUser(admin, Unique("u"))).ToString();
            string[] flags = { "id", uid, "allow_decrypt", "1", "allow_new", "1", "allow_update", "1", "allow_del", "1", "default_mask_id", "1" };
            // Keeps the merchant and vault pairs from ids but swaps in field_id 99999. The
            // permission page must then show no access row, so the refused add granted nothing.
            JsonElement noField = await Ajax(admin, "/TokenVault/AddUsers", Concat(new[] { ids[0], ids[1], ids[2], ids[3], "field_id", "99999", "allow_masks", "1" }, flags));
            Assert.Equal("field_id不存在", noField.GetProperty("message").GetString());
            Assert.DoesNotContain("<tr id=\"access-", await Page(admin, "/TokenVault/Permission?merchant_id=" + ids[1] + "&vault_id=" + ids[3]));
            // An empty allow_masks on a real field and user is refused with a message that
            // mentions format.
            JsonElement noMask = await Ajax(admin, "/TokenVault/AddUsers", Concat(ids, Concat(flags, new[] { "allow_masks", "" })));
            Assert.False(noMask.GetProperty("isSuccess").GetBoolean());
            Assert.Contains("format", noMask.GetProperty("message").GetString());
        }
    }
}
