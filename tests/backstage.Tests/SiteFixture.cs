using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace backstage.Tests
{
    /// <summary>
    /// Starts the backend stand-in on a free loopback port and the site against it, once for all
    /// test classes.
    /// </summary>
    public class SiteFixture : IAsyncLifetime
    {
        public const string Password = "theone-pass";
        private WebApplication _backend;
        public WebApplicationFactory<Program> Site { get; private set; }

        public async Task InitializeAsync()
        {
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root);
            }
            _backend = TokenVaultApi.Backend.Build(new[] { "--urls", "http://127.0.0.1:0", "--contentRoot", Path.Combine(root, "stubs", "TokenVaultApi") });
            await _backend.StartAsync();
            string ip = _backend.Urls.First();
            Site = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
                b.ConfigureAppConfiguration((context, config) =>
                    config.AddInMemoryCollection(new Dictionary<string, string> { { "IP", ip } })));
        }

        public async Task DisposeAsync()
        {
            Site.Dispose();
            await _backend.StopAsync();
        }

        public HttpClient Client()
        {
            return Site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        /// <summary>
        /// Signs in through the login form and gives back the client that holds the cookie, with
        /// the answer to the POST.
        /// </summary>
        public async Task<(HttpClient client, HttpResponseMessage answer)> SignIn(string username = "theone", string pwd = Password, HttpClient client = null)
        {
            client ??= Client();
            string page = await client.GetStringAsync("/User/Login");
            HttpResponseMessage answer = await client.PostAsync("/User/Login", Form(
                "__RequestVerificationToken", Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value,
                "username", username, "pwd", pwd));
            return (client, answer);
        }

        public async Task<HttpClient> Admin()
        {
            return (await SignIn()).client;
        }

        /// <summary>
        /// Creates a user through the site and gives back its uid, read from the user list.
        /// </summary>
        public static async Task<int> NewUser(HttpClient admin, string username, string password = "pw1")
        {
            await admin.PostAsync("/User/CreateUser", Form("username", username, "name", "n" + username, "password", password, "email", username + "@example.com"));
            string list = await Page(admin, "/User/ListUsers");
            return int.Parse(Regex.Match(list, "/User/GetUser/(\\d+)\">" + username + "<").Groups[1].Value);
        }

        /// <summary>
        /// Creates a department through the site and gives back its id, read from the list.
        /// </summary>
        public static async Task<int> NewDepartment(HttpClient admin, string name)
        {
            await admin.PostAsync("/User/CreateDepartment", Form("name", name, "phone", "02-1234"));
            string list = await Page(admin, "/User/ListDepartments");
            return int.Parse(Regex.Match(list, "/User/GetDepartment/(\\d+)\">" + name + "<").Groups[1].Value);
        }

        /// <summary>
        /// Creates a token vault in the department and gives back its id, read from the rows
        /// that ListTokenVaultAjax returns.
        /// </summary>
        public static async Task<int> NewVault(HttpClient admin, int merchantId, string name)
        {
            await admin.PostAsync("/TokenVault/CreateTokenVault", Form("name", name, "desc", "d", "merchant_id", merchantId.ToString()));
            return int.Parse(Regex.Match(await Rows(admin, merchantId), "data-vaultid=\"(\\d+)\" >" + name + "<").Groups[1].Value);
        }

        public static async Task<string> Rows(HttpClient admin, int merchantId)
        {
            return await Text(await admin.PostAsync("/TokenVault/ListTokenVaultAjax", Form("merchantId", merchantId.ToString())));
        }

        /// <summary>
        /// One of the dashboard's counts: departmentCount, vaultCount or totalEntry.
        /// </summary>
        public static async Task<int> Dashboard(HttpClient client, string count)
        {
            return int.Parse(Regex.Match(await Page(client, "/"), "id=\"" + count + "\">(\\d+)<").Groups[1].Value);
        }

        public static FormUrlEncodedContent Form(params string[] pairs)
        {
            return new FormUrlEncodedContent(pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])));
        }

        /// <summary>
        /// Posts form fields to an AJAX action and reads its ResultModel.
        /// </summary>
        public static async Task<JsonElement> Ajax(HttpClient client, string url, params string[] pairs)
        {
            HttpResponseMessage answer = await client.PostAsync(url, Form(pairs));
            return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement;
        }

        /// <summary>
        /// GETs a page, following one redirect, and gives back its text with HTML entities decoded.
        /// </summary>
        public static async Task<string> Page(HttpClient client, string url)
        {
            HttpResponseMessage answer = await client.GetAsync(url);
            if ((int)answer.StatusCode == 302)
            {
                answer = await client.GetAsync(answer.Headers.Location);
            }
            return await Text(answer);
        }

        public static async Task<string> Text(HttpResponseMessage answer)
        {
            return System.Net.WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync());
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
