/*
 * Serves the signed-in user's home dashboard and a few site-wide actions, all behind
 * authentication. Index makes its calls in order through ICallApi against the base address in the
 * "IP" setting. First it fetches a merchant list, then a vault list, then runs one vault query per
 * merchant from the first call, and it stores three counts in ViewBag. The user's "token" claim is
 * sent with the merchant list request and can also be read back through token. ChangeLanguage
 * stores the chosen culture in a cookie, and AccessDenied hands a message to Index through
 * TempData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using backstage.Helpers;
using backstage.Models;
using backstage.Models.TokenVault;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using TokenVault_management.Models;
using static System.Net.Mime.MediaTypeNames;

namespace backstage.Controllers
{
    /// <summary>
    /// Applies to every action below, so an anonymous request is challenged before reaching any of
    /// them.
    /// </summary>
    [Authorize]
    public class HomeController : Controller
    {
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;

        public HomeController(
              IConfiguration config,
              ICallApi callApi
        )
        {
            _config = config;
            _callApi = callApi;
        }

        /// <summary>
        /// Returns the "token" claim as plain content; the empty Ok branch only runs for an
        /// unauthenticated request, which the class attribute otherwise blocks.
        /// </summary>
        public async Task<IActionResult> token()
        {
            if (User.Identity.IsAuthenticated)
            {
                return Ok(User.FindFirstValue("token"));
            }
            return Ok();
        }

        public async Task<IActionResult> Index()
        {
            DepartmentsResponse DepartmentsResponse = new DepartmentsResponse();
            string url = _config["IP"] + "/merchant/list";
            HttpMethod method = HttpMethod.Post;
            Dictionary<string, string> data = new Dictionary<string, string>
            {
                { "token", User.FindFirstValue("token") }
            };

            // Each count starts at 0 and is only overwritten after a successful call with r equal
            // to 0, so the view always receives a number even when the API is unreachable.
            int departmentCount = 0;
            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                DepartmentsResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(rm.Data.ToString());
                if (DepartmentsResponse.r == 0)
                {
                    departmentCount = DepartmentsResponse.count;
                }
            }

            ViewBag.departmentCount = departmentCount;

            url = _config["IP"] + "/tsp/merchant/vault/list";
            data = new Dictionary<string, string>
            {
            };

            int vaultCount = 0;
            rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                TokenVault_management.Models.Response response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());
                if (response.r == 0)
                {
                    vaultCount = response.count;
                }
            }

            ViewBag.vaultCount = vaultCount;

            // Merchants come from the first response even when its r was nonzero, because only the
            // count assignment above is gated on r.
            List<Department> departments = DepartmentsResponse.merchants;
            int totalEntry = 0;
            url = _config["IP"] + "/v2/vault/get";

            if (departments != null)
            {
                // One sequential POST per merchant, so load time grows with the number of
                // merchants, and a failed call or nonzero r for one merchant just adds nothing.
                // Example: two merchants whose vaults report tokenCount 5 and 2, and 4, give
                // totalEntry 11.
                foreach (Department department in departments)
                {
                    data = new Dictionary<string, string>
                    {
                        { "Merchant_id", department.merchant_id.ToString()},
                    };

                    rm = await _callApi.CallAPI(url, data, method);

                    if (rm.IsSuccess)
                    {
                        TokenVaultResponse tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(rm.Data.ToString());
                        if (tokenVaultResponse.r == 0 && tokenVaultResponse.info != null)
                        {
                            foreach (TokenVault vault in tokenVaultResponse.info)
                            {
                                totalEntry += Convert.ToInt32(vault.tokenCount);
                            }
                        }
                    }
                }
            }

            ViewBag.totalEntry = totalEntry;

            return View();
        }

        public IActionResult ChangeLanguage(string lang, string returnUrl)
        {
            // Writes the culture in the format the cookie request culture provider reads, valid
            // for one year, so later requests use lang.
            Response.Cookies.Append(
                        Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.DefaultCookieName,
                        Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.MakeCookieValue(
                        new Microsoft.AspNetCore.Localization.RequestCulture(lang)),
                        new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) }
                                    );
            // returnUrl is expected to start with '/': "/Key/ListKeys" becomes "~/Key/ListKeys"
            // and passes IsLocalUrl, while anything that is not a local path falls back to the
            // site root.
            string target = "~" + returnUrl;
            if (!Url.IsLocalUrl(target))
            {
                target = "~/";
            }
            return Redirect(target);
        }

        public IActionResult Error()
        {
            return View();
        }

        /// <summary>
        /// 沒有操作權限
        /// </summary>
        /// <returns></returns>
        public IActionResult AccessDenied()
        {
            // TempData survives the redirect, so Index's view can show this failure message on the
            // next request.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "您沒有訪問此頁面的權限。";
            return RedirectToAction("Index");
        }
    }
}
