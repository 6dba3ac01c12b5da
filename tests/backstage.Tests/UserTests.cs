/*
 * Drives the site's user management end to end through HTTP against the one shared SiteFixture,
 * and checks what the pages, redirects and AJAX JSON show afterwards. Each test signs in as the
 * admin, creates its own users under Unique names, acts on them through forms or AJAX actions, and
 * then reads the result back from list pages, edit forms or a fresh sign-in. Because all test
 * classes share one site and one backend, state left by one test stays visible to the others.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Joining the "site" collection makes xUnit hand every test the same SiteFixture instance, so
    /// the backend and site start once.
    /// </summary>
    [Collection("site")]
    public class UserTests
    {
        private readonly SiteFixture _site;

        public UserTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// A sign-in counts as successful only when the login POST answers with a redirect to "/".
        /// The fixture's clients do not follow redirects, so the 302 and its Location are visible
        /// here. A re-rendered form has no Location, so the null-conditional gives null and the
        /// result is false.
        /// </summary>
        private async Task<bool> CanSignIn(string username, string pwd)
        {
            var (_, answer) = await _site.SignIn(username, pwd);
            return answer.Headers.Location?.OriginalString == "/";
        }

        [Fact]
        public async Task CreatedUserAppearsInListUsers()
        {
            HttpClient admin = await _site.Admin();
            string username = Unique("u");
            // NewUser fills in name as "n" + username and email as username + "@example.com",
            // which is why those exact strings are looked for below.
            int uid = await NewUser(admin, username);
            string list = await Page(admin, "/User/ListUsers");
            Assert.Contains("id=\"user-" + uid + "\"", list);
            Assert.Contains("n" + username, list);
            Assert.Contains(username + "@example.com", list);
        }

        [Fact]
        public async Task EditChangesNameAndUsername()
        {
            HttpClient admin = await _site.Admin();
            int uid = await NewUser(admin, Unique("u"));
            string renamed = Unique("r");
            // POSTing to GetUser saves the edit. A success is expected to redirect back to the
            // user list.
            HttpResponseMessage answer = await admin.PostAsync("/User/GetUser", Form("uid", uid.ToString(), "name", "New Name", "username", renamed));
            Assert.Equal("/User/ListUsers", answer.Headers.Location.OriginalString);
            string page = await Page(admin, "/User/GetUser/" + uid);
            Assert.Contains("value=\"" + renamed + "\"", page);
            Assert.Contains("value=\"New Name\"", page);
        }

        [Fact]
        public async Task PasswordChangeOnEditLetsTheUserSignInWithTheNewPasswordOnly()
        {
            HttpClient admin = await _site.Admin();
            string username = Unique("u");
            int uid = await NewUser(admin, username, "old1");
            // The current password "old1" is sent along with newPassword. The two sign-ins below
            // check that only the new one works afterwards.
            await admin.PostAsync("/User/GetUser", Form("uid", uid.ToString(), "name", "n" + username, "username", username, "password", "old1", "newPassword", "new1"));
            Assert.True(await CanSignIn(username, "new1"));
            Assert.False(await CanSignIn(username, "old1"));
        }

        [Fact]
        public async Task ChangePasswordChangesTheSignedInUsersOwnPassword()
        {
            HttpClient admin = await _site.Admin();
            string username = Unique("u");
            int uid = await NewUser(admin, username, "old2");
            var (client, _) = await _site.SignIn(username, "old2");
            // The form is expected to carry the signed-in user's uid as a field value, and the
            // POSTs below send that uid back.
            string form = await Page(client, "/User/ChangePassword?username=" + username + "&returnUrl=/");
            Assert.Contains("value=\"" + uid + "\"", form);
            // An empty newPassword must be refused with a message attached to the newPassword
            // field. The password is then left unchanged, so "old2" still works for the real
            // change that follows.
            string empty = await Text(await client.PostAsync("/User/ChangePassword", Form("uid", uid.ToString(), "password", "old2", "newPassword", "", "returnUrl", "/")));
            Assert.Matches("data-valmsg-for=\"newPassword\"[^>]*>不能為空<", empty);
            await client.PostAsync("/User/ChangePassword", Form("uid", uid.ToString(), "password", "old2", "newPassword", "new2", "returnUrl", "/"));
            Assert.True(await CanSignIn(username, "new2"));
            Assert.False(await CanSignIn(username, "old2"));
        }

        [Fact]
        public async Task GrantedAdminIsAdminAndRevokedOneIsMerchant()
        {
            HttpClient admin = await _site.Admin();
            string username = Unique("u");
            int uid = await NewUser(admin, username);
            // isAdmin "1" grants admin. The proof is that the granted user can open ListUsers and
            // see its own row.
            JsonElement grant = await Ajax(admin, "/User/AdminAddAjax", "uid", uid.ToString(), "isAdmin", "1");
            Assert.True(grant.GetProperty("isSuccess").GetBoolean());
            var (granted, _) = await _site.SignIn(username, "pw1");
            Assert.Contains("id=\"user-" + uid + "\"", await Page(granted, "/User/ListUsers"));

            await Ajax(admin, "/User/AdminAddAjax", "uid", uid.ToString(), "isAdmin", "0");
            // After revocation, sign-in still succeeds, but admin-only pages redirect to
            // AccessDenied. The Location is absolute, with the test server's localhost host.
            // ListMasks is checked the same way, and "?." turns a missing Location into a failed
            // assertion rather than an exception.
            var (merchant, answer) = await _site.SignIn(username, "pw1");
            Assert.Equal("/", answer.Headers.Location.OriginalString);
            HttpResponseMessage denied = await merchant.GetAsync("/User/ListUsers");
            Assert.StartsWith("http://localhost/Home/AccessDenied", denied.Headers.Location.ToString());
            Assert.Contains("您沒有訪問此頁面的權限。", await Page(merchant, denied.Headers.Location.ToString()));
            HttpResponseMessage masks = await merchant.GetAsync("/TokenVault/ListMasks?Merchant_id=1&vault_id=1&field_id=1");
            Assert.StartsWith("http://localhost/Home/AccessDenied", masks.Headers.Location?.ToString());
        }

        [Fact]
        public async Task DisabledUserCannotSignIn()
        {
            HttpClient admin = await _site.Admin();
            string username = Unique("u");
            int uid = await NewUser(admin, username);
            JsonElement result = await Ajax(admin, "/User/UserEnableAjax", "uid", uid.ToString(), "enabled", "0");
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            var (_, answer) = await _site.SignIn(username, "pw1");
            // A disabled user gets no redirect. The login answer's body carries the refusal text
            // instead.
            Assert.Contains("user is disabled", await Text(answer));
        }

        [Fact]
        public async Task TakenUsernameIsRefusedOnCreateAndOnEdit()
        {
            HttpClient admin = await _site.Admin();
            string taken = Unique("u");
            await NewUser(admin, taken);
            HttpResponseMessage create = await admin.PostAsync("/User/CreateUser", Form("username", taken, "name", "x", "password", "x"));
            Assert.Contains("username " + taken + " is taken", await Text(create));
            // An empty name must produce only the field-level message and not the general
            // required-fields message.
            string empty = await Text(await admin.PostAsync("/User/CreateUser", Form("username", Unique("u"), "name", "", "password", "x")));
            Assert.Contains("name不得空白", empty);
            Assert.DoesNotContain("username, password and name are required", empty);

            int uid = await NewUser(admin, Unique("u"));
            // Renaming a different user to the taken username is refused on the edit form's
            // username field.
            HttpResponseMessage edit = await admin.PostAsync("/User/GetUser", Form("uid", uid.ToString(), "name", Unique("n"), "username", taken));
            Assert.Matches("data-valmsg-for=\"username\"[^>]*>重複<", await Text(edit));
        }

        [Fact]
        public async Task TheoneIsRefusedByBothAjaxActions()
        {
            HttpClient admin = await _site.Admin();
            // Both AJAX actions must refuse uid 1 with their own messages. The final sign-in
            // confirms the default admin still works, which every other test relies on through
            // Admin().
            JsonElement admin1 = await Ajax(admin, "/User/AdminAddAjax", "uid", "1", "isAdmin", "0");
            JsonElement enable1 = await Ajax(admin, "/User/UserEnableAjax", "uid", "1", "enabled", "0");
            Assert.Equal("此帳號不得移除Admin", admin1.GetProperty("message").GetString());
            Assert.Equal("此帳號不得disable", enable1.GetProperty("message").GetString());
            Assert.True(await CanSignIn("theone", Password));
        }
    }
}
