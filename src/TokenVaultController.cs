/*
 * Serves the admin pages and AJAX endpoints for managing token vaults, their fields, masks and
 * per-user access by relaying each request to a backend HTTP API whose base address comes from the
 * "IP" configuration key. Each action builds a string dictionary, sends it through
 * ICallApi.CallAPI, deserializes the returned text with Newtonsoft.Json and checks the numeric `r`
 * code, where 0 is treated as success. Page actions fill ViewBag lists and report outcomes through
 * TempData before redirecting, while AJAX actions return a ResultModel whose message is picked by
 * the request's two-letter language. Vault data is read from /v2/vault/get with an "info" selector
 * (INFO, FIELDS, USERS, MASKS) and written to /v2/vault with the same selector plus a JSON "data"
 * array of act entries. No data is kept between requests; every action fetches what it needs
 * again.
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.TokenVault;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TokenVault_management.Models;
using System.Text.Json;
using TokenVault = backstage.Models.TokenVault;

namespace backstage.Controllers
{
    /// <summary>
    /// Besides the injected services, the only state is the per-request language code read once in
    /// the constructor, so every message switch below works off the culture of the request that
    /// created the controller.
    /// </summary>
    public class TokenVaultController : Controller
    {
        /// <summary>
        /// Static, so one logger is shared by all controller instances; List is the only action
        /// that writes to it.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;
        private readonly IStringLocalizer<UserController> _localizer;
        /// <summary>
        /// Two-letter ISO code such as "en" or "zh"; every message switch below treats any code
        /// other than "en" as the Chinese default, except DelVault, whose default branch is
        /// English.
        /// </summary>
        private readonly string _currentLanguage;

        /// <summary>
        /// Runs once per request, so reading the culture here is enough for every action in the
        /// same request.
        /// </summary>
        public TokenVaultController(IConfiguration config, ICallApi callApi,
           IHttpContextAccessor httpContextAccessor,
           IStringLocalizer<UserController> localizer)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;
            // The culture comes from IRequestCultureFeature, which the request localization
            // middleware sets; the result is dereferenced without a null check, so that feature
            // has to be present for the controller to be constructed.
            var requestCulture = _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Localization.IRequestCultureFeature>();
            var currentCulture = requestCulture.RequestCulture.Culture;
            // A culture such as en-US gives "en" and zh-TW gives "zh"; only these two values get
            // distinct handling in the switches.
            _currentLanguage = currentCulture.TwoLetterISOLanguageName;
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> List(int merchantId)
        {
            ViewBag.Merchant_id = merchantId;
            
            logger.Info("merchantId="+ merchantId);
            DepartmentsResponse Response = new DepartmentsResponse();
            // Every "/merchant/..." call sends the signed-in user's "token" claim, while most
            // "/v2/vault..." calls below send only merchant and vault ids.
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            Dictionary<string, string> apiData = new Dictionary<string, string>
            {
                { "token", token }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            // When the call fails or `r` is non-zero the view is still returned, just without
            // ViewBag.DepartmentsList.
            if (result.IsSuccess)
            {
                Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {

                    // Only merchants with enabled == 1 are offered; the option value is the id and
                    // the text joins id and name, e.g. merchant 5 named "Sales" shows as
                    // "5_Sales".
                    ViewBag.DepartmentsList = Response.merchants.Where(o => o.enabled == 1).Select(o => new SelectListItem() { Value = o.merchant_id.ToString(), Text = o.merchant_id.ToString() + "_" + o.name }).ToList();
                }

            }
            

            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> Permission(int merchant_id, int vault_id)
        {
            string msg = string.Empty;
            ViewBag.Merchant_id = merchant_id;
            ViewBag.vault_id = vault_id;
            // The access list comes back wrapped in a response whose `data` member holds the
            // entries.
            var url = _config["IP"] + "/merchant/vault/access/get";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            var apiData = new Dictionary<string, string>
            {
                { "token", token },
                { "vault_id", vault_id.ToString()},
                { "merchant_id", merchant_id.ToString()}

            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            List<TokenVault.Permission> permissionList = new List<TokenVault.Permission>();
            if (result.IsSuccess)
            {
                // The wrapper is parsed first, then its `data` member is turned back into text and
                // parsed a second time into the Permission list.
                var tsp = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result.Data.ToString());

                if (tsp.r == 0)
                {
                    try
                    {
                        // A `data` payload that does not fit List<Permission> lands in the catch,
                        // which reports the exception text plus any inner exception text.
                        permissionList = JsonConvert.DeserializeObject<List<TokenVault.Permission>>(tsp.data.ToString());
                        ViewBag.permissionList = permissionList;
                    }
                    catch (Exception ex)
                    {
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = ex.Message + ex.InnerException?.Message;


                        // The redirect passes no route values, so List is reached with merchantId
                        // bound to 0.
                        return RedirectToAction(nameof(List));
                    }
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = tsp.m;
                    return RedirectToAction(nameof(List));
                }
            }
            else
            {
                TempData["IsSuccess"] = false;
                TempData["msg"] = result.Message;
                return RedirectToAction(nameof(List));
            }




            httpMethod = HttpMethod.Post;
            // The vault lookup keys the merchant as "Merchant_id" with a capital M and sends no
            // token; "info" = "INFO" asks for the vault's own record.
            url = _config["IP"] + "/v2/vault/get";
            apiData = new Dictionary<string, string>
            {
                { "Merchant_id", merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "INFO" }
            };
            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                TokenVaultResponse Response = JsonConvert.DeserializeObject<TokenVaultResponse>(result1.Data.ToString());
                if (Response.r == 0)
                {
                    // An empty info list means no such vault for this merchant and sends the user
                    // back to List; a failed call or non-zero `r` falls through and the page
                    // renders without ViewBag.VaultInfo.
                    if (Response.info.Count >0)
                    {
                        ViewBag.VaultInfo = Response.info[0];

                    }
                    else
                    {
                        return this.RedirectToAction("List");
                    }

                }


            }




            UserResponse UserResponse = new UserResponse();
            url = _config["IP"] + "/user/list";
            httpMethod = HttpMethod.Post;

            string[] userTypes = { "all" };
            var reqType = new { types = userTypes };


            // The "types" value is itself JSON text, {"types":["all"]}, carried as a string inside
            // the form data; "email" and "phone" are sent as "1".
            var userListData = new Dictionary<string, string>
            {
                { "token", token },
                { "types", JsonConvert.SerializeObject(reqType) },
                { "email", "1" },
                { "phone", "1"}
            };
            var userListResult = await _callApi.CallAPI(url, userListData, httpMethod);
            if (userListResult.IsSuccess)
            {
                UserResponse = JsonConvert.DeserializeObject<UserResponse>(userListResult.Data.ToString());
            }

            List<User> users = new List<User>();
            // Both `r` == 0 and a positive userCount are required; otherwise ViewBag.newUser is
            // never set.
            if (UserResponse.r == 0 && UserResponse.userCount > 0)
            {

                foreach (var user in UserResponse.Users)
                {

                    if(user.enabled == 1)
                    {
                        // A user is offered only if enabled and not already in permissionList
                        // (matched by user_id == uid); e.g. with entries for uids 3 and 7, every
                        // other enabled user is listed.
                        TokenVault.Permission permission = permissionList.Where(u => u.user_id == user.uid).FirstOrDefault();
                        if (permission == null) { users.Add(user); }
                    }
                }

                // Option text is uid and username joined by an underscore, e.g. "12_login".
                ViewBag.newUser = users.Select(o => new SelectListItem() { Value = o.uid.ToString(), Text = o.uid.ToString() + "_" + o.username }).ToList();
            }


            return View();
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AddUserPermission(int merchant_id, int vault_id, int user_id, int access_code)
        {
            ResultModel result = new ResultModel();
            string token = User.FindFirstValue("token");
            var url = _config["IP"] + "/merchant/vault/access";
            var httpMethod = HttpMethod.Post;

            var apiData = new Dictionary<string, string>
            {
                { "vault_id", vault_id.ToString() },
                {"merchant_id",merchant_id.ToString()},
                {"token",token},
                {"user_id",user_id.ToString()},
                {"access_code", access_code.ToString()}
            };
            

            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                // Parsing and message building sit inside the try, so a malformed reply becomes a
                // failed ResultModel carrying the exception text instead of an error response.
                try
                {
                    Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                    if (Response.r == 0)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Create user permission success.";
                                break;
                            case "zh":
                                msg = "新增使用者權限成功";
                                break;
                            default:
                                msg = "新增使用者權限成功";
                                break;
                        }

                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Regex.Unescape(string.Join(", ", Response.failInfo));
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;

                }

            }
            else
            {
                // CallAPI itself reported failure, so its own Message is passed on unchanged.
                result.IsSuccess = false;
                result.Message = result1.Message;
                return result;
            }
        
        }




        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> ModUserPermission(int merchant_id, int vault_id, int access_id, int access_code, int enabled)
        {
            ResultModel result = new ResultModel();
            string token = User.FindFirstValue("token");
            var url = _config["IP"] + "/merchant/vault/access";
            var httpMethod = HttpMethod.Put;

            var apiData = new Dictionary<string, string>
            {
                { "vault_id", vault_id.ToString() },
                {"merchant_id",merchant_id.ToString()},
                {"token",token},
                {"id",access_id.ToString()},
                {"access_code", access_code.ToString()},
                {"enabled", enabled.ToString() }
            };


            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                try
                {
                    Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                    if (Response.r == 0)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Edit user permission success.";
                                break;
                            case "zh":
                                msg = "編輯使用者權限成功";
                                break;
                            default:
                                msg = "編輯使用者權限成功";
                                break;
                        }

                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Regex.Unescape(string.Join(", ", Response.failInfo));
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;

                }

            }
            else
            {
                result.IsSuccess = false;
                result.Message = result1.Message;
                return result;
            }

        }




        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListFields([FromQuery] int Merchant_id, int vault_id)
        {
            TokenVaultResponse tokenVaultResponse = new TokenVaultResponse();

            if (!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "User");
            }

            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            string token = User.FindFirstValue("token");

            HttpMethod httpMethod = HttpMethod.Post;
            var url = _config["IP"] + "/v2/vault/get";
            var apiData = new Dictionary<string, string>
            {
                { "Merchant_id", Merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "INFO" }
            };

            var result = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result.IsSuccess)
            {
                tokenVaultResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
                if (tokenVaultResponse.r == 0)
                {
                    // As in Permission, an empty info list redirects to List, while a failed call
                    // or non-zero `r` continues to the fields request.
                    if(tokenVaultResponse.info.Count >0)
                    {
                        ViewBag.VaultInfo = tokenVaultResponse.info[0];
                    }
                    else
                    {
                        return this.RedirectToAction("List");
                    }
                    
                }


            }


            url = _config["IP"] + "/v2/vault/get";
            httpMethod = HttpMethod.Post;
            apiData = new Dictionary<string, string>
            {
                { "Merchant_id", Merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "FIELDS" }
            };
            // Same endpoint and ids as the INFO call, only "info" changes to "FIELDS".
            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                FieldsResponse Response = JsonConvert.DeserializeObject<FieldsResponse>(result1.Data.ToString());
                if (Response.r == 0)
                {
                    // The FieldsResponse becomes the model only when `r` is 0; every other outcome
                    // falls to View() with a null model.
                    return View(Response);
                }
            }


            

            return View();

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListUsers(int Merchant_id, int vault_id, int field_id)
        {


            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            ViewBag.field_id = field_id;

            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            var apiData = new Dictionary<string, string>
            {
                { "Merchant_id", Merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "USERS" }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                FieldsResponse Response = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    // A field_id not present in the USERS reply renders the view with no model and
                    // none of the dropdowns.
                    Field field = Response.fields.Where(f => f.id == field_id).FirstOrDefault();
                    if (field == null)
                    {
                        return View();
                    }
                    foreach (var user in field.users)
                    {
                        // Mask ids become display text, e.g. masks [1, 4] give "[1, 4]"; an empty
                        // list gives "[]".
                        user.masksText = $"[{string.Join(", ", user.masks)}]";
                    }




                   url = _config["IP"] + "/user/list";
                   httpMethod = HttpMethod.Post;

                   string[] userTypes = { "all" };
                   var reqType = new { types = userTypes };

                    

                   apiData = new Dictionary<string, string>
                    {
                    { "token", token },
                    { "types", JsonConvert.SerializeObject(reqType) },
                    { "email", "1" },
                    { "phone", "1"}
                    };
                    var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
                    if (result1.IsSuccess)
                    {
                        UserResponse UserResponse = JsonConvert.DeserializeObject<UserResponse>(result1.Data.ToString());
                        List<User> users = new List<User>();
                        // Only userCount is checked on this reply, not `r`.
                        if (UserResponse.userCount > 0)
                        {

                            foreach (var user in UserResponse.Users)
                            {

                                // Membership is decided by matching the field user's `id` against
                                // the list user's `uid`.
                                var inField = field.users.Where(uu => uu.id == user.uid).Any();
                                if (inField == false)
                                {
                                    users.Add(user);
                                }

                            }

                        }
                        // Unlike Permission, disabled users are not filtered out here; the text
                        // joins uid, name and username, e.g. "12_Name, login".
                        ViewBag.users = users.Select(o => {
                            SelectListItem s = new SelectListItem();
                            s.Value = o.uid.ToString();
                            s.Text = o.uid.ToString() + "_" + o.name + ", " + o.username;
                            return s;
                        }).ToList();
                    }


                    // The third call asks for the same vault's MASKS, which come grouped per
                    // field.
                    url = _config["IP"] + "/v2/vault/get";
                    httpMethod = HttpMethod.Post;




                    apiData = new Dictionary<string, string>
                    {
                    { "Merchant_id", Merchant_id.ToString() },
                    { "id", vault_id.ToString() },
                    { "info", "MASKS" }

                    };

                    var result2 = await _callApi.CallAPI(url, apiData, httpMethod);
                    if (result2.IsSuccess)
                    {
                        // The USERS reply held in Response is replaced here; `field` still points
                        // at the object taken from it, so its users keep the text already set.
                        Response = JsonConvert.DeserializeObject<FieldsResponse>(result2.Data.ToString());
                        var aField = Response.fields.Where(f => f.id == field_id).FirstOrDefault();
                        // The dropdown lists only the masks of the selected field, as "id_name".
                        ViewBag.masks = aField.masks.Select(o => new SelectListItem() { Value = o.id.ToString(), Text = o.id.ToString() + "_" + o.name }).ToList();

                        //處理顯示maskSetting
                        foreach (var uu in field.users)
                        {
                            // Users without mask ids keep masksSettingText unset.
                            if (uu.masks.Count > 0)
                            {
                                List<string> masksTexts = new List<string>();
                                foreach (int maskId in uu.masks)
                                {

                                    // 查找对应mask_id的Mask对象
                                    Mask foundMask = aField.masks.FirstOrDefault(m => m.id == maskId);

                                    // 检查是否找到了对应的Mask对象
                                    if (foundMask != null)
                                    {
                                        // Each found mask becomes "[id] - name - setting<br/>";
                                        // ids with no matching mask are skipped without notice.
                                        string texts = $"[{foundMask.id}] - {foundMask.name} - {foundMask.setting}<br/>";
                                        masksTexts.Add(texts);
                                    }
                                }
                                // For masks 2 and 5 the result is "[2] - A - {...}<br/>, [5] - B -
                                // {...}<br/>", so the ", " separator follows each line break.
                                uu.masksSettingText = string.Join(", ", masksTexts);
                            }



                        }

                    }

                    
                           
                    // The model is the USERS list with masksText and, where masks were found,
                    // masksSettingText filled in.
                    return View(field.users);
                }
            }


            return View();
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AddUsers(IFormCollection form)
        {
            ResultModel result = new ResultModel();

            // Only presence of the keys is checked, not their values; the user id key "id" is not
            // part of this check.
            if (!form.ContainsKey("allow_decrypt") || !form.ContainsKey("allow_new") || !form.ContainsKey("allow_update")
                || !form.ContainsKey("allow_del") || !form.ContainsKey("allow_masks") || !form.ContainsKey("default_mask_id")
                || !form.ContainsKey("allow_masks") || !form.ContainsKey("vault_id") || !form.ContainsKey("field_id") || !form.ContainsKey("merchant_id"))
            {
                string msg = string.Empty;
                switch (_currentLanguage)
                {

                    case "en":
                        msg = "All fields are required.";
                        break;
                    case "zh":
                        msg = "所有欄位必填";
                        break;
                    default:
                        msg = "所有欄位必填";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }

            // Convert.ToInt32 takes the string form of each value; an absent key gives a null
            // string and so 0.
            int merchant_id = Convert.ToInt32(form["merchant_id"]);
            int vault_id = Convert.ToInt32(form["vault_id"]);
            int field_id = Convert.ToInt32(form["field_id"]);

            // With no "id" in the form, user_id is 0 and the user lookup below searches for uid 0.
            int user_id = Convert.ToInt32(form["id"]);

            string token = User.FindFirstValue("token");
            var url = _config["IP"] + "/user/list";
            HttpMethod httpMethod = HttpMethod.Post;

            string[] userTypes = { "all" };
            var reqType = new { types = userTypes };



            var userListData = new Dictionary<string, string>
            {
            { "token", token },
            { "types", JsonConvert.SerializeObject(reqType) },
            { "email", "1" },
            { "phone", "1"}
            };
            var userListResult = await _callApi.CallAPI(url, userListData, httpMethod);
            if (userListResult.IsSuccess)
            {
                UserResponse UserResponse = JsonConvert.DeserializeObject<UserResponse>(userListResult.Data.ToString());
                // `r` is not checked; an empty user list is reported the same way as an unknown
                // user.
                if (UserResponse.userCount > 0)
                {

                    User user = UserResponse.Users.Where(u => u.uid == user_id).FirstOrDefault();
                    if(user == null)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "User is not exist.";
                                break;
                            case "zh":
                                msg = "使用者不存在";
                                break;
                            default:
                                msg = "使用者不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg ;
                        return result;
                    }
                  
                }
                else
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "User is not exist.";
                            break;
                        case "zh":
                            msg = "使用者不存在";
                            break;
                        default:
                            msg = "使用者不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }

            }
            else
            {
                string msg = string.Empty;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Check field_id failed.";
                        break;
                    case "zh":
                        msg = "檢查field_id失敗";
                        break;
                    default:
                        msg = "檢查field_id失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }


            //檢查merchant_id
            url = _config["IP"] + "/merchant/list";
             httpMethod = HttpMethod.Post;
             var merchantData = new Dictionary<string, string>
             {
                { "token", token },
             };
            // Merchant existence is checked against the caller's merchant list; a disabled
            // merchant still passes because only the id is compared.
            var merchantListResult = await _callApi.CallAPI(url, merchantData, httpMethod);
            if (merchantListResult.IsSuccess)
            {
                DepartmentsResponse tspResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(merchantListResult.Data.ToString());
                if(tspResponse.count >0)
                {
                    Department department = tspResponse.merchants.Where(m => m.merchant_id == merchant_id).FirstOrDefault();
                    if (department == null)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Merchint_id is not exist.";
                                break;
                            case "zh":
                                msg = "merchant_id不存在";
                                break;
                            default:
                                msg = "merchant_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;

                    }
                }
                else
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Merchint_id is not exist.";
                            break;
                        case "zh":
                            msg = "merchant_id不存在";
                            break;
                        default:
                            msg = "merchant_id不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
            }
            else
            {
                string msg = string.Empty;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Check merchint_id failed.";
                        break;
                    case "zh":
                        msg = "檢查merchant_id失敗";
                        break;
                    default:
                        msg = "檢查merchant_id失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }
            //檢查valut
            url = _config["IP"] + "/v2/vault/get";
            httpMethod = HttpMethod.Post;
            // The vault is confirmed by asking for its FIELDS and looking for field_id among them;
            // an empty field list counts as "field does not exist".
            var fieldsData = new Dictionary<string, string>
            {
                { "Merchant_id", merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "FIELDS" }
            };
            var fieldsResult = await _callApi.CallAPI(url, fieldsData, httpMethod);
            if (fieldsResult.IsSuccess)
            {
                FieldsResponse tspResponse = JsonConvert.DeserializeObject<FieldsResponse>(fieldsResult.Data.ToString());
                if (tspResponse.fields.Count > 0)
                {
                    Field field = tspResponse.fields.Where(m => m.id == field_id).FirstOrDefault();
                    if (field == null)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Field_id is not exist.";
                                break;
                            case "zh":
                                msg = "field_id不存在";
                                break;
                            default:
                                msg = "field_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = msg;
                        return result;
                    }
                }
                else
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Field_id is not exist.";
                            break;
                        case "zh":
                            msg = "field_id不存在";
                            break;
                        default:
                            msg = "field_id不存在";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;
                }
            }
            else
            {
                string msg = string.Empty;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Field_id is not exist.";
                        break;
                    case "zh":
                        msg = "field_id不存在";
                        break;
                    default:
                        msg = "field_id不存在";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;
            }


            //加入部門
            url = _config["IP"] + "/merchant/adduser";
            httpMethod = HttpMethod.Post;
            // Serialized as a one-element array with string values, e.g.
            // [{"user_id":"12","merchant_id":"3"}].
            var merchantUsers = new[] { new { user_id = user_id.ToString(), merchant_id = merchant_id.ToString() } };
            merchantData = new Dictionary<string, string>
             {
                { "token", token },
                { "data", JsonConvert.SerializeObject(merchantUsers) }
             };

            var addUserResult = await _callApi.CallAPI(url, merchantData, httpMethod);
            if (addUserResult.IsSuccess)
            {
                DepartmentsResponse tspResponse = JsonConvert.DeserializeObject<DepartmentsResponse>(addUserResult.Data.ToString());
                // Only a reply with non-zero `r` stops the chain, with the raw reply text appended
                // to the message; if the call itself reports failure, the flow continues to the
                // vault access step.
                if(tspResponse.r != 0)
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Add user into department failed.";
                            break;
                        case "zh":
                            msg = "加入部門失敗";
                            break;
                        default:
                            msg = "加入部門失敗";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg + addUserResult.Data.ToString();
                    return result;
                }
                
            }



            //加入vault
            url = _config["IP"] + "/merchant/vault/access";
            httpMethod = HttpMethod.Post;
            // Vault access is granted with the fixed access_code "31" before the field entry is
            // added; only the call's IsSuccess is checked here, not the reply's `r`.
            var accessData = new Dictionary<string, string>
            {
                { "token", token },
                { "vault_id", vault_id.ToString() },
                { "access_code", "31" },
                { "merchant_id", merchant_id.ToString() },
                { "user_id", user_id.ToString() }
            };
            var accessResult = await _callApi.CallAPI(url, accessData, httpMethod);
            if (!accessResult.IsSuccess)
            {
                string msg = string.Empty;
                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Field_id is not exist.";
                        break;
                    case "zh":
                        msg = "加入vault失敗";
                        break;
                    default:
                        msg = "加入vault失敗";
                        break;
                }
                result.IsSuccess = false;
                result.Message = msg;
                return result;

            }



            //加入vault_fields set
            url = _config["IP"] + "/v2/vault";
            httpMethod = HttpMethod.Post;
            Dictionary<string, string> fieldUsersData;


            // Everything that parses the permission values is in this try, so a bad value such as
            // allow_masks "" or "1,a", or a non-numeric flag, returns the exception text before
            // the final call is made.
            try
            {
                // 将逗号分隔的字符串转换为整数数组
                int[] masks = Array.ConvertAll(form["allow_masks"].ToString().Split(','), int.Parse);





                // Serializes as
                // [{"act":"ADD","user_id":12,"field_id":4,"allow_decrypt":1,"allow_new":1,"allow_update":0,"allow_del":0,"allow_masks":[1,3],"default_mask_id":1}];
                // user_id and field_id take their names from the locals.
                var fieldUsers = new[] {
                        new { act = "ADD", user_id, field_id,
                        allow_decrypt = Convert.ToInt32(form["allow_decrypt"].ToString()),
                        allow_new = Convert.ToInt32(form["allow_new"].ToString()),
                        allow_update = Convert.ToInt32(form["allow_update"].ToString()),
                        allow_del = Convert.ToInt32(form["allow_del"].ToString()),
                        allow_masks = masks,
                        default_mask_id = Convert.ToInt32(form["default_mask_id"]) }
                    };


                
                // Field membership is written through the vault endpoint with "info" = "USERS" and
                // the vault id as "id".
                fieldUsersData = new Dictionary<string, string>
                {
                    { "id", vault_id.ToString() },
                    { "info", "USERS" },
                    { "Merchant_id", merchant_id.ToString() },
                    { "data", JsonConvert.SerializeObject(fieldUsers) }
                };
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex.Message + ex.InnerException?.Message;
                return result;

            }

            var fieldUsersResult = await _callApi.CallAPI(url, fieldUsersData, httpMethod);
            if (fieldUsersResult.IsSuccess)
            {
                Response Response = JsonConvert.DeserializeObject<Response>(fieldUsersResult.Data.ToString());
                if (Response.r != 0)
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Add user into Field_id failed.";
                            break;
                        case "zh":
                            msg = "加入Fields失敗";
                            break;
                        default:
                            msg = "加入Fields失敗";
                            break;
                    }
                    result.IsSuccess = false;
                    // The failure text is followed by the reply's `r` and `m`, e.g.
                    // "...failed.5,reason".
                    result.Message = msg + Response.r.ToString() + "," + Response.m?.ToString();
                    return result;

                }
                else
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Add user into fields Success.";
                            break;
                        case "zh":
                            msg = "加入Fields成功";
                            break;
                        default:
                            msg = "加入Fields成功";
                            break;
                    }
                    result.IsSuccess = true;
                    result.Message =msg;
                    return result;
                }
            }





            // Reached only when the final call reports failure; the reply text is appended to the
            // message.
            string msg2 = string.Empty;
            switch (_currentLanguage)
            {
                case "en":
                    msg2 = "Add user into Field_id failed.";
                    break;
                case "zh":
                    msg2 = "加入Fields失敗";
                    break;
                default:
                    msg2 = "加入Fields失敗";
                    break;
            }
            result.IsSuccess = false;
            result.Message = msg2 + fieldUsersResult.Data.ToString();
            return result;

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DelUsers([FromBody] JsonElement requestData)
        {
            ResultModel result = new ResultModel();
            int Merchant_id = requestData.GetProperty("Merchant_id").GetInt32();
            int vault_id = requestData.GetProperty("vault_id").GetInt32();
            int field_id = requestData.GetProperty("field_id").GetInt32();
            int user_id = requestData.GetProperty("user_id").GetInt32();



            string token = User.FindFirstValue("token");
            var url = _config["IP"] + "/v2/vault";
            HttpMethod httpMethod = HttpMethod.Post;

            // Sends [{"act":"DEL","user_id":..,"field_id":..}] to the USERS list; only the field
            // membership is removed, while the merchant membership and vault access that AddUsers
            // created stay as they are.
            var fieldUsers = new[] {
                    new { act = "DEL", user_id, field_id }
                };

            var apiData = new Dictionary<string, string>
            {
                { "id", vault_id.ToString() },
                { "data", JsonConvert.SerializeObject(fieldUsers) },
                { "info", "USERS" },
                { "Merchant_id", Merchant_id.ToString() }
            };

            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                if (Response.r == 0)
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Remove user success.";
                            break;
                        case "zh":
                            msg = "移除使用者成功";
                            break;
                        default:
                            msg = "移除使用者成功";
                            break;
                    }
                    result.IsSuccess = true;
                    result.Message = msg;
                    return result;
                }
                else
                {
                    result.IsSuccess = false;
                    // On rejection the reply's `m` is shown as it is, with no language switch.
                    result.Message = Response.m.ToString();
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = result1.Message;
                return result;
            }


        }






        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListMasks(int Merchant_id, int vault_id, int field_id)
        {

            if (!User.Identity.IsAuthenticated)
            {
                return RedirectToAction("Login", "User");
            }
            ViewBag.Merchant_id = Merchant_id;
            ViewBag.vault_id = vault_id;
            ViewBag.field_id = field_id;
            // These route values become the query string of the redirect; ListFields binds
            // Merchant_id and vault_id and ignores field_id.
            var queryString = new RouteValueDictionary
            {
                {"Merchant_id",Merchant_id},
                {"vault_id",vault_id},
                { "field_id",field_id }
            };
            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            var apiData = new Dictionary<string, string>
            {
                { "Merchant_id", Merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "INFO" }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result.IsSuccess)
            {
                var Response = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
                if (Response.r == 0 && Response.info.Count > 0)
                {
                    ViewBag.VaultName = Response.info[0].name;
                }
            }

            apiData = new Dictionary<string, string>
            {
                { "Merchant_id", Merchant_id.ToString() },
                { "id", vault_id.ToString() },
                { "info", "MASKS" }
            };

            // Reuses the URL and POST method of the INFO call; only "info" changes.
            result = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result.IsSuccess)
            {
                var Response = JsonConvert.DeserializeObject<FieldsResponse>(result.Data.ToString());
                if (Response.r == 0 && Response.fields.Count > 0)
                {
                    Field field = Response.fields.Where(f => f.id == field_id).FirstOrDefault();

                    if (field != null)
                    {
                        ViewBag.FieldName = field.name;
                        // The model is the field's mask list, with the field name in
                        // ViewBag.FieldName.
                        return View(field.masks);
                    }
                }
            }

            return RedirectToAction("ListFields", queryString);
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateField(FieldForCreate FieldForCreate)
        {
            var queryString = new RouteValueDictionary
            {
                {"Merchant_id",FieldForCreate.merchant_id},
                {"vault_id",FieldForCreate.vault_id}
            };

            try
            {
                var url = _config["IP"] + "/v2/vault";
                if (!User.Identity.IsAuthenticated)
                {
                    return RedirectToAction("Login", "User");
                }

                // This message is fixed text and is not switched by language.
                if (string.IsNullOrEmpty(FieldForCreate.name))
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = "名稱不能為空";
                    return RedirectToAction("ListFields", queryString);
                }


                HttpMethod httpMethod = HttpMethod.Post;
                string token = User.FindFirstValue("token");
                // Serializes as
                // [{"act":"ADD","name":"x","desc":"x","format_exp":...,"enabled":true}]; the
                // description is set to the name.
                var fields = new[] {
                        new { act = "ADD", name = FieldForCreate.name, desc = FieldForCreate.name,
                        FieldForCreate.format_exp, enabled = true }
                    };


                var apiData = new Dictionary<string, string>
                {
                    { "Merchant_id", FieldForCreate.merchant_id.ToString() },
                    { "info", "FIELDS" },
                    { "id", FieldForCreate.vault_id.ToString() },
                    { "data", JsonConvert.SerializeObject(fields) }
                };


                var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
                if (result1.IsSuccess)
                {
                    FieldsResponse Response = JsonConvert.DeserializeObject<FieldsResponse>(result1.Data.ToString());
                    if (Response.r == 0)
                    {
                        // A reply with `r` 0 can still carry rejected entries in failInfo, so only
                        // a null failInfo counts as success.
                        if (Response.failInfo == null)
                        {
                            TempData["IsSuccess"] = true;
                            TempData["msg"] = "Create success";
                            return RedirectToAction("ListFields", queryString);
                        }
                        else
                        {
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = Regex.Unescape(string.Join(", ", Response.failInfo));
                            return RedirectToAction("ListFields", queryString);
                        }

                    }
                    else
                    {
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = Response.m;
                        return RedirectToAction("ListFields", queryString);
                    }
                }
            }

            catch (Exception ex)
            {
                TempData["IsSuccess"] = false;
                TempData["msg"] = ex.Message + ex.InnerException?.Message;
                return RedirectToAction("ListFields", queryString);
            }


            // Reached when CallAPI itself reports failure.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "Create fail.";
            return RedirectToAction("ListFields", queryString);
        }

        /// <summary>
        /// Turns form text into an int, with 0 for anything that does not parse: "12" gives 12,
        /// while null, "", "abc" or "99999999999" (out of int range) give 0.
        /// </summary>
        private int GetValidIntegerValue(string input)
        {
            int value;

            if (int.TryParse(input, out value))
            {
                return value;
            }
            else
            {
                return 0;
            }
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> CreateMask(IFormCollection form)
        {
            ResultModel result = new ResultModel();
            // mask_id is null when the key is missing or its value is not an integer, e.g. "7"
            // gives 7 and MOD, while "" gives null and ADD.
            int? mask_id = form.ContainsKey("mask_id") && int.TryParse(form["mask_id"], out var id) ? id : (int?)null;
            try
            {
                var url = _config["IP"] + "/v2/vault";
                if (string.IsNullOrEmpty(form["name"]))
                {
                    string msg = string.Empty;
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Name is empty.";
                            break;
                        case "zh":
                            msg = "名稱不能為空";
                            break;
                        default:
                            msg = "名稱不能為空";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = msg;
                    return result;

                }

                HttpMethod httpMethod = HttpMethod.Post;
                string token = User.FindFirstValue("token");




                // The three size values are serialized with System.Text.Json into text such as
                // {"mask":0,"size_init":2,"size_end":3}, which is then sent as a string inside the
                // Newtonsoft payload, i.e. JSON inside JSON.
                var size = new
                {
                    mask = GetValidIntegerValue(form["mask"]),
                    size_init = GetValidIntegerValue(form["size_init"]),
                    size_end = GetValidIntegerValue(form["size_end"])
                };

                string act = "ADD";
                if(mask_id !=null)
                {
                    act = "MOD";
                }
                // mask_id is part of every entry, so an ADD carries "mask_id":null; field_id, type
                // and isunique are converted with Convert.ToInt32 inside the try, so bad values
                // return the exception text.
                var masks = new[] {
                        new { act, field_id = Convert.ToInt32(form["field_id"]),
                        name = form["name"].ToString(),
                        type = Convert.ToInt32(form["type"]),
                        setting = System.Text.Json.JsonSerializer.Serialize(size), isunique = Convert.ToInt32(form["isunique"]),
                        mask_id
                        
                        }
                    };


                // Merchant and vault ids are forwarded as the raw form text rather than as parsed
                // numbers.
                var apiData = new Dictionary<string, string>
                {
                    { "Merchant_id", form["merchant_id"] },
                    { "info", "MASKS" },
                    { "id", form["vault_id"] },
                    { "data", JsonConvert.SerializeObject(masks) }
                };


                var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
                if (result1.IsSuccess)
                {
                    Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                    if (Response.r == 0)
                    {
                        // Same two-stage check as CreateField: `r` 0 with a null failInfo is
                        // success, and the message then depends on whether it was an add or an
                        // edit.
                        if (Response.failInfo == null)
                        {
                            if (mask_id == null)
                            {
                                string msg = string.Empty;
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        msg = "Create mask success.";
                                        break;
                                    case "zh":
                                        msg = "新增遮罩成功";
                                        break;
                                    default:
                                        msg = "新增遮罩成功";
                                        break;
                                }
                                result.IsSuccess = true;
                                result.Message = msg;
                            }
                            else
                            {
                                string msg = string.Empty;
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        msg = "Revise mask success.";
                                        break;
                                    case "zh":
                                        msg = "編輯遮罩成功";
                                        break;
                                    default:
                                        msg = "編輯遮罩成功";
                                        break;
                                }
                                result.IsSuccess = true;
                                result.Message = msg;
                            }
                            return result;
                        }
                        else
                        {
                            result.IsSuccess = false;
                            result.Message = Regex.Unescape(string.Join(", ", Response.failInfo));
                            return result;
                        }

                    }
                    else
                    {
                        result.IsSuccess = false;
                        // On non-zero `r` the reply's `m` is returned as it is.
                        result.Message = Response.m.ToString();
                        return result;
                    }
                }
                else
                {
                    result.IsSuccess = false;
                    result.Message = result1.Message;
                    return result;
                }
            }

            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex.Message + ex.InnerException?.Message ;
                return result;
            }

        }

        

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DeleteMask(int merchant_id, int vault_id, int mask_id)
        {
            ResultModel result = new ResultModel();

            var url = _config["IP"] + "/v2/vault";
            HttpMethod httpMethod = HttpMethod.Post;


            var masks = new[] {
                    new { act = "DEL", id = mask_id }
                };
            var apiData = new Dictionary<string, string>
            {
                { "id", vault_id.ToString() },
                { "Merchant_id", merchant_id.ToString() },
                { "info", "MASKS" },
                { "data", JsonConvert.SerializeObject(masks) }
            };


            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                try
                {
                    Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                    if (Response.failInfo == null)
                    {
                        string msg = string.Empty;
                        switch (_currentLanguage)
                        {
                            case "en":
                                msg = "Delete mask success.";
                                break;
                            case "zh":
                                msg = "遮罩刪除成功";
                                break;
                            default:
                                msg = "遮罩刪除成功";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = Regex.Unescape(string.Join(", ", Response.failInfo));
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }

            }
            else
            {
                result.IsSuccess = false;
                result.Message = result1.Message;
                return result;
            }

        }




        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> EditMask(IFormCollection form)
        {
            var result = new ResultModel();




            return result;
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> ListTokenVaultAjax(int merchantId)
        {
            string token = User.FindFirstValue("token");
            var url = _config["IP"] + "/v2/vault/get";
            HttpMethod httpMethod = HttpMethod.Post;




            var apiData = new Dictionary<string, string>
            {
                { "Merchant_id", merchantId.ToString() }
            };


            var vaultsResult = await _callApi.CallAPI(url, apiData, httpMethod);

            if (vaultsResult.IsSuccess)
            {
                TokenVaultResponse Response = JsonConvert.DeserializeObject<TokenVaultResponse>(vaultsResult.Data.ToString());
                if (Response.r == 0)
                {

                    
                    if (Response.info.Count > 0)
                    {
                        // Keeps only vaults with enabled == 1, in ascending vault_id order.
                        IOrderedEnumerable<TokenVault.TokenVault> enabledVaults = Response.info.Where(a => a.enabled == 1).OrderBy(a => a.vault_id);
                        string htmlResult = string.Empty;
                        string strEnableStatus = string.Empty;
                        string strPermission = string.Empty;
                        string strField = string.Empty;

                        string strBackup = string.Empty;
                        string strRestore = string.Empty;

                        string strDisable = _currentLanguage switch
                        {
                            "en" => "Disable",
                            "zh" => "停用",
                            _ => "停用",
    
                        };


                        // This initial label is replaced inside the loop before any row is
                        // written, because every vault in the filtered sequence has enabled == 1.
                        strEnableStatus = strDisable;

                         switch (_currentLanguage)
                        {
                            case "en":
                                 strPermission = "Permission";
                                 strField = "Fields";
                                 strBackup = "Backup";
                                 strRestore = "Restore";
                                break;
                            case "zh":
                                 strPermission = "權限";
                                 strField = "欄位";
                                 strBackup = "備份";
                                 strRestore = "還原";
                                break;
                            default:
                                 strPermission = "權限";
                                 strField = "欄位";
                                 strBackup = "備份";
                                 strRestore = "還原";
                                break;

                        }


                        foreach (var vault in enabledVaults)
                        {
                            // Always true for the filtered vaults, so every row's status column
                            // shows the enable label, "Enable" in English.
                            if (vault.enabled == 1)
                            {
                                strDisable = _currentLanguage switch
                                {
                                    "en" => "Enable",
                                    "zh" => "啟用",
                                    _ => "啟用",                                    
                                };


                                strEnableStatus = strDisable;
                            }

                            // Name and description are HTML-encoded before going into the markup;
                            // id, type, created and the counts are inserted as they arrive.
                            string encodedName = System.Net.WebUtility.HtmlEncode(vault.name);
                            string encodedDesc = System.Net.WebUtility.HtmlEncode(vault.desc);
 


                            // Each row carries data-merchant_id and data-vault_id attributes on
                            // its buttons; the backup and restore buttons open the #backup-modal
                            // and #restitute-modal dialogs, and the delete link opens #delModal.
                            string result = $@"<tr class=""expense-color"">
										<td><a asp-action=""Detail"" asp-route-Id=""{vault.vault_id}""> {vault.vault_id}</a></td>
										<td class=""tokenVaultRow"" data-merchantid=""{merchantId}""  data-vaultid=""{vault.vault_id}"" >{encodedName}</td>
										<td>{encodedDesc}</td>
										<td>{vault.type}</td>
										<td>{vault.created}</td>
                                        <td>{strEnableStatus}</td>
                                          <td>
                                            <button class=""btn btnPermission btn-sm permissionBtn"" data-merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"">{strPermission}</button>
                                            <button class=""btn btnPermission btn-sm fieldsBtn"" data-merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"" >{strField}</button>
                                            <button class=""btn btnPermission btn-sm backupBtn"" data-toggle=""modal"" data-target=""#backup-modal"" data-merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"" data-vault_name=""{encodedName}"">{strBackup}</button>
				                            <button class=""btn btnPermission btn-sm restituteBtn"" data-toggle=""modal"" data-target=""#restitute-modal"" data-merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"" >{strRestore}</button>
                                          </td>
										<td>{vault.tokenCount}</td>
										<td>{vault.userCount}</td>
									    <td>
										    <a class=""delVaultBtn"" data-merchant_id=""{merchantId}"" data-vault_id=""{vault.vault_id}"" data-toggle=""modal"" data-target=""#delModal"" title=""Delete"">
											    <i class=""fa-solid fa-trash-can""></i>
										    </a>
									    </td>
									</tr>";

                            
                            htmlResult += result;
                        }

                        // Returned as a content result with the joined rows, not as a view or
                        // JSON.
                        return this.Content(htmlResult);
                    }
                    else
                    {
                        return Ok();
                    }


                }
                else
                {
                    return Ok();
                }

            }
            else
            {
                return Ok();
            }

        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateTokenVault()
        {
            DepartmentsResponse Response = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            Dictionary<string, string> apiData = new Dictionary<string, string>
            {
                { "token", token }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    
                    ViewBag.DepartmentsList = Response.merchants.Where(o => o.enabled == 1).Select(o => new SelectListItem() { Value = o.merchant_id.ToString(), Text = o.merchant_id.ToString() + "_" + o.name }).ToList();
                }

            }

            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet("/TokenVault/Edit/{id}")]
        public async Task<IActionResult> Edit(int id, [FromQuery] int merchantid)
        {
            DepartmentsResponse Response = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            Dictionary<string, string> apiData = new Dictionary<string, string>
            {
                { "token", token }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    ViewBag.DepartmentsList = Response.merchants.Where(o => o.enabled == 1).Select(o => new SelectListItem() { Value = o.merchant_id.ToString(), Text = o.merchant_id.ToString() + "_" + o.name }).ToList();
                }

            }

            httpMethod = HttpMethod.Post;
            url = _config["IP"] + "/v2/vault/get";
            apiData = new Dictionary<string, string>
            {
                { "Merchant_id", merchantid.ToString() },
                { "id", id.ToString() },
                { "info", "INFO" }
            };
            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                TokenVaultResponse Response1 = JsonConvert.DeserializeObject<TokenVaultResponse>(result1.Data.ToString());
                if (Response1.r == 0)
                {
                    if (Response1.info.Count > 0)
                    {
                        // The query merchant id is copied onto the record so the edit model
                        // carries it.
                        Response1.info[0].merchant_id = merchantid;
                        return View(Response1.info[0]);
                    }
                    else
                    {
                        // An empty info list means the vault was not found, so the user goes back
                        // to List; a failed call or non-zero `r` renders the view with no model.
                        return this.RedirectToAction("List");
                    }
                }


            }

            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost("/TokenVault/Edit/{id}")]
        public async Task<IActionResult> Edit(int id, backstage.Models.TokenVault.TokenVault tokenVault)
        {
            string msg = string.Empty;
            string token = User.FindFirstValue("token");

            var url = _config["IP"] + "/v2/vault/get";
            var httpMethod = HttpMethod.Post;

            Dictionary<string, string> apiData = new Dictionary<string, string>
            {
                { "Merchant_id", tokenVault.merchant_id.ToString() }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                TokenVaultResponse vaultsResponse = JsonConvert.DeserializeObject<TokenVaultResponse>(result.Data.ToString());
                // Only a non-null info list is required here, not `r` == 0; a vault id not in the
                // list falls through to the failure redirect.
                if (vaultsResponse.info != null)
                {
                    TokenVault.TokenVault oldTokenVault = vaultsResponse.info.Where(x => x.vault_id == id).FirstOrDefault();

                    if (oldTokenVault != null)
                    {
                        if (string.IsNullOrEmpty(tokenVault.name))
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    msg = " can't be empty.";
                                    break;
                                case "zh":
                                    msg = "不得空白";
                                    break;
                                default:
                                    msg = "不得空白";
                                    break;
                            }
                            this.ModelState.AddModelError("name", msg);
                        }
                        else
                        {
                            // Uniqueness is checked among the merchant's other vaults with an
                            // exact, case-sensitive comparison of the untrimmed posted name, e.g.
                            // "Vault A " does not clash with "Vault A" but is saved as "Vault A".
                            TokenVault.TokenVault checkName = vaultsResponse.info.Where(x => x.vault_id != id && x.name == tokenVault.name).FirstOrDefault();
                            if (checkName != null)
                            {
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        msg = " can't be repeated.";
                                        break;
                                    case "zh":
                                        msg = "不得重複";
                                        break;
                                    default:
                                        msg = "不得重複";
                                        break;
                                }
                                this.ModelState.AddModelError("name", msg);
                            }
                        }


                        if (string.IsNullOrEmpty(tokenVault.desc))
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    msg = " can't be empty.";
                                    break;
                                case "zh":
                                    msg = "不得空白";
                                    break;
                                default:
                                    msg = "不得空白";
                                    break;
                            }
                            this.ModelState.AddModelError("desc", msg);
                        }


                        if (!this.ModelState.IsValid)
                        {
                            // Validation errors re-render the form with the posted model;
                            // ViewBag.DepartmentsList is not filled on this path.
                            return View(tokenVault);
                        };




                        // Posted values are copied onto the stored record, so type and enabled
                        // keep their stored values.
                        oldTokenVault.name = tokenVault.name.Trim();
                        oldTokenVault.desc = tokenVault.desc;
                        oldTokenVault.merchant_id = tokenVault.merchant_id;

                        url = _config["IP"] + "/v2/vault";
                        // Only these four members go into the "data" JSON, e.g.
                        // {"name":"n","desc":"d","type":1,"enabled":1}; the request is still sent
                        // as POST, taken over from the lookup call.
                        var reqInfo = new { oldTokenVault.name, oldTokenVault.desc, oldTokenVault.type, oldTokenVault.enabled };
                        apiData = new Dictionary<string, string>
                        {
                            { "token", token },
                            { "info", "INFO" },
                            { "id", oldTokenVault.vault_id.ToString() },
                            { "Merchant_id", oldTokenVault.merchant_id.ToString() },
                            { "data", JsonConvert.SerializeObject(reqInfo) }
                        };
                        var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
                        if (result1.IsSuccess)
                        {
                            Response Response = JsonConvert.DeserializeObject<Response>(result1.Data.ToString());
                            if (Response.r == 0)
                            {
                                string msg1 = string.Empty;
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        msg1 = "Edit success.";
                                        break;
                                    case "zh":
                                        msg1 = "編輯成功";
                                        break;
                                    default:
                                        msg1 = "編輯成功";
                                        break;
                                }


                                TempData["IsSuccess"] = true;
                                TempData["msg"] = msg1;
                                return RedirectToAction("List");
                            }
                        }
                    }
                }

            }
            switch (_currentLanguage)
            {
                case "en":
                    msg = "Edit fail.";
                    break;
                case "zh":
                    msg = "編輯失敗";
                    break;
                default:
                    msg = "編輯失敗";
                    break;
            }
            TempData["IsSuccess"] = false;
            TempData["msg"] = msg;
            return RedirectToAction("List");
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateTokenVault(TokenVaultForCreate tokenVault)
        {
            string msg = string.Empty;


            DepartmentsResponse Response = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            string token = User.FindFirstValue("token");
            Dictionary<string, string> apiData = new Dictionary<string, string>
            {
                { "token", token }
            };
            var result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                if (Response.r == 0)
                {
                    ViewBag.DepartmentsList = Response.merchants.Where(o => o.enabled == 1).Select(o => new SelectListItem() { Value = o.merchant_id.ToString(), Text = o.merchant_id.ToString() + "_" + o.name }).ToList();
                }

            }


            if (string.IsNullOrEmpty(tokenVault.name))
            {
                switch (_currentLanguage)
                {
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "不能為空";
                        break;
                    default:
                        msg = "不能為空";
                        break;
                }
                this.ModelState.AddModelError("name", msg);
            }

            // A merchant_id of 0 means none was chosen; it is the int default when the dropdown
            // value is missing.
            if (tokenVault.merchant_id == 0)
            {
                switch (_currentLanguage)
                { 
                    case "en":
                        msg = " can't be empty.";
                        break;
                    case "zh":
                        msg = "部門不能為空";
                        break;
                    default:
                        msg = "部門不能為空";
                        break;
                }
                this.ModelState.AddModelError("merchant_id", msg);
            }


            if (!this.ModelState.IsValid)
            {
                return View(tokenVault);
            };

            // Trimming happens after validation, so a name made only of spaces passes the empty
            // check and is sent as "".
            tokenVault.name = tokenVault.name.Trim();

            url = _config["IP"] + "/tsp/merchant/vault/add";
            httpMethod = HttpMethod.Post;
            apiData = new Dictionary<string, string>
            {
                { "token", token },
                { "data", JsonConvert.SerializeObject(tokenVault)}

            };
            result = await _callApi.CallAPI(url, apiData, httpMethod);

            if (result.IsSuccess)
            {
                UserAddResponse response = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (response.r == 0)
                {
                    switch (_currentLanguage)
                    {
                        case "en":
                            msg = "Create Token Vault success.";
                            break;
                        case "zh":
                            msg = "新增Token Vault成功";
                            break;
                        default:
                            msg = "新增Token Vault成功";
                            break;
                    }


                    TempData["IsSuccess"] = true;
                    TempData["msg"] = msg;
                    return RedirectToAction("List");
                }
                else
                {
                    TempData["IsSuccess"] = false;
                    // The reply's `m` is serialized to JSON text for display, so a plain string
                    // shows up with quotes.
                    TempData["msg"] = JsonConvert.SerializeObject(response.m);

                    // The dropdown is fetched again before the form is re-rendered with the posted
                    // model and the TempData error.
                    Response = new DepartmentsResponse();
                    url = _config["IP"] + "/merchant/list";
                    httpMethod = HttpMethod.Post;
                    
                    apiData = new Dictionary<string, string>
                    {
                        { "token", token }
                    };
                    result = await _callApi.CallAPI(url, apiData, httpMethod);

                    if (result.IsSuccess)
                    {
                        Response = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                        if (Response.r == 0)
                        {
                            ViewBag.DepartmentsList = Response.merchants.Where(o => o.enabled == 1).Select(o => new SelectListItem() { Value = o.merchant_id.ToString(), Text = o.merchant_id.ToString() + "_" + o.name }).ToList();
                        }

                    }
                    return View(tokenVault);
                }
            }
            // Reached when the create call itself fails; the view gets no model.
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<ResultModel> Backup(int vault_id, int merchant_id)
        {
            ResultModel result = new ResultModel();

            

            string token = User.FindFirstValue("token");
            string fileName;

            var url = _config["IP"] + "/v2/vault/get";
            HttpMethod httpMethod = HttpMethod.Post;
            Dictionary<string, string> apiData = new Dictionary<string, string>
                {
                    { "id", vault_id.ToString() },
                    { "Merchant_id", merchant_id.ToString() },
                    { "info", "INFO" }
                };

            var infoResult = await _callApi.CallAPI(url, apiData, httpMethod);
            if (infoResult.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response res = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(infoResult.Data.ToString());
                    if (res.r == 0)
                    {
                        // `info` is serialized back to text and parsed into vaults; an empty list
                        // makes the [0] access throw, and the catch returns that exception
                        // message.
                        List<TokenVault.TokenVault> tokenVaults = JsonConvert.DeserializeObject <List<TokenVault.TokenVault>>(res.info.ToString());
                        fileName = tokenVaults[0].name;
                       
                        
                    }
                    else
                    {

                        result.IsSuccess = false;
                        result.Message = res.m.ToString();
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message;
                    return result;
                }
            }
            else
            {

                result.IsSuccess = false;
                result.Message = infoResult.Message;
                return result;
            }




            // The backup call reuses the POST method and sends lower-case "vault_id" and
            // "merchant_id" keys.
            url = _config["IP"] + "/v2/vault/entry/backup";
            apiData = new Dictionary<string, string>
                {
                    { "vault_id", vault_id.ToString() },
                    { "merchant_id", merchant_id.ToString() }
                };

            var backupResult = await _callApi.CallAPI(url, apiData, httpMethod);

            if (backupResult.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response res = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(backupResult.Data.ToString());
                    if (res.r == 0)
                    {
                        // `d` is turned into a JSON string, so the client gets text such as
                        // "[{...}]" rather than a nested object.
                        string msgStr = JsonConvert.SerializeObject(res.d);
                        var backup = new { fileName, msgStr };
                        result.IsSuccess = true;
                        result.Message =  "Success.";
                        result.Data = backup;

                        return result;
                    }
                    else
                    {

                        result.IsSuccess = false;
                        result.Message = res.m.ToString();
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message ;
                    return result;
                }
            }
            else
            {

                result.IsSuccess = false;
                result.Message = backupResult.Message;
                return result;
            }
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> Restitute(int vault_id, int merchant_id, string json)
        {
            ResultModel result = new ResultModel();



            string token = User.FindFirstValue("token");

            var url = _config["IP"] + "/v2/vault/entry/restitute";
            HttpMethod httpMethod = HttpMethod.Post;
            Dictionary<string, string> apiData = new Dictionary<string, string>
                {
                    { "vault_id", vault_id.ToString() },
                    { "merchant_id", merchant_id.ToString() },
                    { "data", json }
                };

            var restituteResult = await _callApi.CallAPI(url, apiData, httpMethod);

            if (restituteResult.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response res = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(restituteResult.Data.ToString());
                    if (res.r == 0)
                    {
                        result.IsSuccess = true;
                        result.Message = "Success.";
                        // On success Data carries the reply's `error` member as it is.
                        result.Data = res.error;

                        return result;
                    }
                    else
                    {

                        result.IsSuccess = false;
                        result.Message = "error.";
                        return result;
                    }
                }
                catch (Exception)
                {
                    result.IsSuccess = false;
                    result.Message = "error.";
                    return result;
                }
            }
            else
            {

                result.IsSuccess = false;
                result.Message = "error.";
                return result;
            }
        }


        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DelField(int vault_id, int merchant_id, int field_id)
        {
            
            ResultModel result = new ResultModel();

            var url = _config["IP"] + "/v2/vault";
            HttpMethod httpMethod = HttpMethod.Post;

            var fields = new[] {
                    new { act = "DEL", id = field_id }
                };


            var apiData = new Dictionary<string, string>
            {
                { "info", "FIELDS" },
                { "id", vault_id.ToString() },
                { "Merchant_id", merchant_id.ToString() },
                { "data", JsonConvert.SerializeObject(fields) }
            };

            var result1 = await _callApi.CallAPI(url, apiData, httpMethod);
            if (result1.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response Response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result1.Data.ToString());
                    if (Response.r == 0)
                    {
                        result.IsSuccess = true;

                    }
                    else
                    {
                        result.IsSuccess = false;
                    }
                }
                catch(Exception)
                {
                    result.IsSuccess = false;
                }
                
            }
            else
            {
                result.IsSuccess = false;

            }


            if (result.IsSuccess)
            {
                string msg = string.Empty;

                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Delete field success.";
                        break;
                    case "zh":
                        msg = "欄位刪除成功";
                        break;
                    default:
                        msg = "欄位刪除成功";
                        break;
                }
                result.Message = msg;

            }
            else
            {
                string msg = string.Empty;

                switch (_currentLanguage)
                {
                    case "en":
                        msg = "Delete field Fail.";
                        break;
                    case "zh":
                        msg = "欄位刪除失敗";
                        break;
                    default:
                        msg = "欄位刪除失敗";
                        break;
                }
                result.Message = msg;
            }
            return result;

        }





        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DelVault(int vault_id, int merchant_id)
        {
            ResultModel result = new ResultModel();

            TokenVault.TokenVault tokenVault = new TokenVault.TokenVault();
            string msg = "";

            var token = User.FindFirstValue("token");
            var httpMethod = HttpMethod.Post;
        
            var url = _config["IP"] + "/v2/vault/get";
            Dictionary<string, string> apiData = new Dictionary<string, string>
                {
                    { "Merchant_id",merchant_id.ToString() },
                    { "id", vault_id.ToString() },
                    { "info", "INFO" }
                };

            var infoResult = await _callApi.CallAPI(url, apiData, httpMethod);
            if (infoResult.IsSuccess)
            {

                try
                {
                    TokenVault_management.Models.Response res = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(infoResult.Data.ToString());
                    if (res.r == 0)
                    {



                        // As in Backup, an empty info list makes the [0] access throw, and the
                        // catch returns the exception message.
                        List<TokenVault.TokenVault> tokenVaults = JsonConvert.DeserializeObject<List<TokenVault.TokenVault>>(res.info.ToString());
                        tokenVault = tokenVaults[0];

                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = res.m.ToString();
                        
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message;
                    return result;
                }

            }
            else
            {
                result.IsSuccess = false;
                result.Message = infoResult.Message;
                return result;

            }



            url = _config["IP"] + "/v2/vault";

            // Seconds since the Unix epoch make the new name different on each deletion, e.g.
            // "cards" becomes "cards_DeleteOn" followed by the current seconds.
            long unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // A null desc is sent as "". After the rename, the old name no longer matches this
            // vault in Edit's uniqueness check.
            var reqInfo = new { name = tokenVault.name+"_DeleteOn"+ unixTimestamp.ToString(), desc = tokenVault.desc ?? "", tokenVault.type, enabled = 0 };
            apiData =new  Dictionary<string, string>
                {
                    { "Merchant_id", merchant_id.ToString() },
                    { "id", vault_id.ToString() },
                    { "info", "INFO" },
                    { "data", JsonConvert.SerializeObject(reqInfo) }
                };

            var updateResult = await _callApi.CallAPI(url, apiData, httpMethod);
            if (updateResult.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response res = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(updateResult.Data.ToString());
                    if (res.r == 0)
                    {
                        // Here "zh" is matched first and the default branch is English, unlike the
                        // other message switches.
                        switch (_currentLanguage)
                        {
                            case "zh":
                                msg = "存儲庫刪除成功";
                                break;
                            case "en":
                                msg = "Delete vault success.";
                                break;
                            default:
                                msg = "Delete vault success.";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = msg;
                        return result;

                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = res.m.ToString();
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message;
                    return result;
                }

            }
            else
            {
                result.IsSuccess = false;
                result.Message = updateResult.Message;
                return result;

            }

        }

    }
}
