/*
 * Drives the department pages through a client signed in as admin. It checks create, read, edit
 * and delete, and the refusals, against the HTML and JSON that come back. Each test makes its own
 * department under a name from Unique, so the tests share the site but not their rows. The
 * dashboard checks compare the count read before one change with the count read after it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static backstage.Tests.SiteFixture;

namespace backstage.Tests
{
    /// <summary>
    /// Joining the "site" collection makes xUnit hand one shared SiteFixture to each test class in
    /// it and run those tests one at a time. This keeps another test in the collection from moving
    /// the department count between the two dashboard reads.
    /// </summary>
    [Collection("site")]
    public class DepartmentTests
    {
        private readonly SiteFixture _site;

        public DepartmentTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task CreatedDepartmentIsListedAndCountedOnTheDashboard()
        {
            HttpClient admin = await _site.Admin();
            int before = await Dashboard(admin, "departmentCount");
            string name = Unique("d");
            int id = await NewDepartment(admin, name);
            // The list marks each row with the id department-{id}, so the id from NewDepartment is
            // enough to find the new row.
            Assert.Contains("id=\"department-" + id + "\"", await Page(admin, "/User/ListDepartments"));
            Assert.Equal(before + 1, await Dashboard(admin, "departmentCount"));
        }

        [Fact]
        public async Task GetDepartmentShowsItAndEditSetsNameAndPhone()
        {
            HttpClient admin = await _site.Admin();
            string name = Unique("d");
            int id = await NewDepartment(admin, name);
            Assert.Contains("value=\"" + name + "\"", await Page(admin, "/User/GetDepartment/" + id));
            string renamed = Unique("e");
            // The form sends the department id under the key merchant_id. The response is ignored;
            // only the pages read afterwards show whether the edit took.
            await admin.PostAsync("/User/EditDepartment", Form("merchant_id", id.ToString(), "name", renamed, "phone", "03-9876", "address", "Main St 1"));
            string list = await Page(admin, "/User/ListDepartments");
            // Matches the name cell and the phone cell of one row, so the newline and the twelve
            // spaces must equal the list's markup exactly.
            Assert.Contains(">" + renamed + "</a></td>\n            <td>03-9876<", list);
            Assert.DoesNotContain(">" + name + "<", list);
            Assert.Contains("value=\"Main St 1\"", await Page(admin, "/User/GetDepartment/" + id));

            // An empty name sent to the same edit endpoint must come back on a page carrying the
            // empty-name message.
            string empty = await Text(await admin.PostAsync("/User/EditDepartment", Form("merchant_id", id.ToString(), "name", "", "phone", "1")));
            Assert.Contains("部門名稱不能為空", empty);
        }

        [Fact]
        public async Task DeletedDepartmentLeavesTheListAndTheCount()
        {
            HttpClient admin = await _site.Admin();
            int id = await NewDepartment(admin, Unique("d"));
            int before = await Dashboard(admin, "departmentCount");
            // Deletion goes through the JSON endpoint, whose isSuccess flag is checked before the
            // row and the count are.
            JsonElement result = await Ajax(admin, "/User/DelDepartment", "merchant_id", id.ToString());
            Assert.True(result.GetProperty("isSuccess").GetBoolean());
            Assert.DoesNotContain("id=\"department-" + id + "\"", await Page(admin, "/User/ListDepartments"));
            Assert.Equal(before - 1, await Dashboard(admin, "departmentCount"));
        }

        [Fact]
        public async Task LicencePageShowsNoLicenceAndAnUploadIsRefused()
        {
            HttpClient admin = await _site.Admin();
            Assert.Contains("No license is installed.", await Page(admin, "/User/LicenseInfo"));
            JsonElement result = await Ajax(admin, "/User/UploadLicenseAjax", "license", "any licence text");
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("License update fail.", result.GetProperty("message").GetString());
        }

        [Fact]
        public async Task EmptyOrTakenNameIsRefusedOnCreate()
        {
            HttpClient admin = await _site.Admin();
            string empty = await Text(await admin.PostAsync("/User/CreateDepartment", Form("name", "", "phone", "1")));
            Assert.Contains("部門名稱不能為空", empty);
            // The English wording must be absent, so an empty name yields only the localized
            // message.
            Assert.DoesNotContain("merchant name is empty", empty);

            string name = Unique("d");
            await NewDepartment(admin, name);
            string taken = await Text(await admin.PostAsync("/User/CreateDepartment", Form("name", name, "phone", "1")));
            Assert.Contains("merchant name " + name + " is taken", taken);
        }

        [Fact]
        public async Task DeletingAnUnknownDepartmentGivesTheBackendMessage()
        {
            HttpClient admin = await _site.Admin();
            // The id 99999 is assumed to belong to no department. The JSON message is the
            // backend's text.
            JsonElement result = await Ajax(admin, "/User/DelDepartment", "merchant_id", "99999");
            Assert.False(result.GetProperty("isSuccess").GetBoolean());
            Assert.Equal("merchant is not exist", result.GetProperty("message").GetString());
        }
    }
}
