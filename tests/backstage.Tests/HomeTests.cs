/*
 * Covers sign-in, the dashboard counts, logout, the language switch and the token page, using
 * clients from the fixture. Several tests read the Location header straight off a response, so
 * they depend on these clients returning redirects instead of following them.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace backstage.Tests
{
    [Collection("site")]
    public class HomeTests
    {
        private readonly SiteFixture _site;

        public HomeTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task TheoneSignsInAndSeesTheDashboardCounts()
        {
            var (client, answer) = await _site.SignIn();
            // A good sign-in answers with a redirect to the site root.
            Assert.Equal("/", answer.Headers.Location.OriginalString);
            string page = await client.GetStringAsync("/");
            Assert.Contains("id=\"departmentCount\">", page);
            Assert.Matches("id=\"vaultCount\">\\d+<", page);
            Assert.Matches("id=\"totalEntry\">\\d+<", page);
        }

        [Fact]
        public async Task WrongPasswordComesBackToLoginWithTheBackendMessage()
        {
            var (client, answer) = await _site.SignIn("theone", "wrong");
            string page = await SiteFixture.Text(answer);
            Assert.Contains("wrong username or password", page);
            Assert.Contains("name=\"pwd\"", page);
        }

        [Fact]
        public async Task EmptyUsernameGetsTheValidationMessage()
        {
            var (client, answer) = await _site.SignIn("", "x");
            Assert.Contains("username不得空白", await SiteFixture.Text(answer));
        }

        [Fact]
        public async Task AnonymousRequestGoesToTheLoginPage()
        {
            HttpResponseMessage answer = await _site.Client().GetAsync("/");
            // Without a sign-in the root redirects to the login page. StartsWith allows a query
            // string after the path.
            Assert.StartsWith("http://localhost/User/Login", answer.Headers.Location.ToString());
        }

        [Fact]
        public async Task ChangeLanguageToEnglishTurnsTheNextMessageEnglish()
        {
            HttpClient client = await _site.Admin();
            // The switch redirects to returnUrl, here the logout page. The language has to outlast
            // the logout and fresh sign-in that follow for the next message to be in English.
            HttpResponseMessage back = await client.GetAsync("/Home/ChangeLanguage?lang=en&returnUrl=/User/Logout");
            Assert.Equal("/User/Logout", back.Headers.Location.OriginalString);
            await client.GetAsync("/User/Logout");
            var (_, answer) = await _site.SignIn("", "x", client);
            // The English message is matched exactly as rendered, with no space after "username".
            Assert.Contains("usernamecan't be empty.", await SiteFixture.Text(answer));
        }

        [Fact]
        public async Task LogoutEndsTheSignIn()
        {
            HttpClient client = await _site.Admin();
            await client.GetAsync("/User/Logout");
            HttpResponseMessage answer = await client.GetAsync("/");
            Assert.StartsWith("http://localhost/User/Login", answer.Headers.Location.ToString());
        }

        [Fact]
        public async Task TokenGivesTheSignedInUsersToken()
        {
            HttpClient client = await _site.Admin();
            string token = await client.GetStringAsync("/Home/token");
            // Only the shape is checked: exactly 32 lowercase hexadecimal characters.
            Assert.Matches("^[0-9a-f]{32}$", token);
        }
    }
}
