/*
 * Serves back-office pages for signing in and for managing users, admins, departments and the
 * license, passing each action on to a remote API whose base address comes from the "IP" setting.
 * Every action builds a string dictionary of form fields and sends it through ICallApi.CallAPI. It
 * then deserializes the returned Data with Newtonsoft into a response type and branches on its r
 * code, with r == 0 taken as success. Login stores the API token and a derived role in the cookie
 * principal, and every later action reads that token back from the "token" claim to send with its
 * own calls. Messages are chosen by the request's two-letter language, and results go to views,
 * TempData flash messages or ResultModel objects returned to ajax callers.
 */
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using System;
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// Outside the constructor, the actions keep no state of their own; what carries from one
    /// request to the next is the cookie principal written by Login and the static logger.
    /// </summary>
    public class UserController : Controller
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Static, so every controller instance writes through the same NLog logger.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IConfiguration _config;
        /// <summary>
        /// Every remote request in this controller goes through this one method, which returns a
        /// ResultModel whose IsSuccess, Data and Message the actions inspect.
        /// </summary>
        private readonly ICallApi _callApi;
        private readonly IStringLocalizer<UserController> _localizer;

        /// <summary>
        /// Holds a code such as "en" or "zh". Every message switch below has an explicit "en" case,
        /// and any value other than "en" gets the same text as "zh", except in DelDepartment, whose
        /// default is English.
        /// </summary>
        private readonly string _currentLanguage;

        public UserController(IConfiguration config, ICallApi callApi, IHttpContextAccessor httpContextAccessor, IStringLocalizer<UserController> localizer)
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;
            // Features.Get returns null when no request culture was set, and the next line
            // dereferences it without a check. The request localization middleware must therefore
            // run before this controller is built.
            var reqCult = _httpContextAccessor.HttpContext.Features.Get<IRequestCultureFeature>();
            var cultInfo = reqCult.RequestCulture.Culture;
            // Takes only the language part of the culture; for example, zh-TW gives "zh" and en-US
            // gives "en".
            _currentLanguage = cultInfo.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Renders the empty sign-in form; all the work happens in the POST overload.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Login()
        {
            return View();
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public async Task<IActionResult> Login(Models.Users.User user, string returnUrl)
        {
            logger.Info("test");
            // Model-binding errors are checked first, so the explicit empty-field checks below run
            // only on a model that bound cleanly.
            if (!ModelState.IsValid)
            {
                return View(user);
            }

            // Empty username and empty password are both checked before returning, so one post can
            // report both fields. Each message joins the localized field label with a
            // language-specific suffix.
            if (string.IsNullOrEmpty(user.username))
            {
                var temp = "";
                switch (_currentLanguage)
                {

                    case "en":
                        temp = "can't be empty.";
                        break;
                    case "zh":
                        temp = "不得空白";
                        break;
                    default:
                        temp = "不得空白";
                        break;
                }
                ModelState.AddModelError("username", _localizer["username"] + temp);
            }
            if (string.IsNullOrEmpty(user.pwd))
            {
                var temp = "";
                switch (_currentLanguage)
                {

                    case "en":
                        temp = "can't be empty.";
                        break;
                    case "zh":
                        temp = "不得空白";
                        break;
                    default:
                        temp = "不得空白";
                        break;
                }
                ModelState.AddModelError("pwd", _localizer["password"] + temp);
            }

            // Returns the form with the messages added above; no API call is made while any field
            // is empty.
            if (!ModelState.IsValid)
            {
                return View(user);
            }


            UserLogin resultData = new UserLogin();
            // The login request goes to the base address itself, with no path appended.
            string url = _config["IP"];
            // The permission flag starts as admin-login; the retry loop may change it to
            // merchant-login for the second attempt.
            Dictionary<string, string> parameters = new Dictionary<string, string>()
            {
                { "username",user.username},
                { "pwd",user.pwd},
                {"reqPermFlag[0]","admin-login"}
            };
            var httpMethod = HttpMethod.Post;
            // Allows at most two passes. Example: the first call returns r == 65796, so currentTry
            // becomes 1 and the flag switches. If the second pass then fails at sign-in,
            // currentTry becomes 2, the loop exits and the generic error below is shown.
            int maxTry = 2;
            int currentTry = 0;
            IActionResult result;
            while (currentTry < maxTry)
            {

                try
                {
                    // Each pass resends the current parameters; only the reqPermFlag entry can
                    // change between passes.
                    var res = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (res.IsSuccess)
                    {
                        resultData = JsonConvert.DeserializeObject<UserLogin>(res.Data.ToString());
                        // A login counts as good only if r is 0 and a non-empty token came back;
                        // any other r falls to the checks below.
                        if (resultData.r == 0 && !string.IsNullOrEmpty(resultData.token))
                        {
                            // The fixed username compared on the next line gets Admin without a
                            // second call. Every other account starts as Merchant and becomes
                            // Admin only if /admin/list, queried with the fresh token, lists it
                            // with enabled == 1.
                            string role = "";
                            //is admin
                            if (user.username == "theone")
                            {
                                role = "Admin";
                            }
                            else
                            {
                                // Reuses url and parameters for the admin lookup, so the login
                                // request values are gone after this point.
                                url = _config["IP"] + "/admin/list";
                                httpMethod = HttpMethod.Post;
                                var types = new { type = new string[] { "admin" } };
                                role = "Merchant";
                                parameters = new Dictionary<string, string>()
                                {
                                    {
                                        "token",resultData.token
                                    },
                                    {
                                        "types", JsonConvert.SerializeObject(types)
                                    }
                                };
                                // If this lookup fails at transport level or returns a non-zero r,
                                // the role simply stays Merchant; the login itself still succeeds.
                                res = await _callApi.CallAPI(url, parameters, httpMethod);
                                var adminResponse = new UserResponse();
                                if (res.IsSuccess)
                                {
                                    adminResponse = JsonConvert.DeserializeObject<UserResponse>(res.Data.ToString());
                                    if (adminResponse.r == 0)
                                    {
                                        // Matches on the exact username string; no entry or a
                                        // disabled entry leaves the role as Merchant.
                                        var existUser = adminResponse.Users.Where(t => t.username == user.username).FirstOrDefault();
                                        if (existUser != null && existUser.enabled == 1)
                                        {
                                            role = "Admin";
                                        }
                                    }
                                }
                            }
                            // Convert.ToInt32 turns a missing setting into 0 minutes, while a
                            // non-numeric value throws a FormatException; the outer catch turns
                            // that exception into a 500 response.
                            var loginAgainMinute = System.Convert.ToInt32(_config["LoginExpireMinute"]);
                            var tokenKey = _config["TokenKey"];
                            CookieOptions cookie = new CookieOptions()
                            {
                                Expires = DateTime.Now.AddMinutes(loginAgainMinute),
                                HttpOnly = true
                            };
                            // The "token" claim is what every later action reads with
                            // FindFirstValue to authenticate its API calls. The Role claim holds
                            // either Admin or Merchant.
                            var auth = new ClaimsIdentity(new Claim[]
                                {
                                    new Claim("username",user.username),
                                    new Claim("token",resultData.token),
                                    new Claim(ClaimTypes.Role, role)
                                }, CookieAuthenticationDefaults.AuthenticationScheme);
                            var principal = new ClaimsPrincipal(auth);
                            try
                            {
                                // IsPersistent keeps the cookie across browser sessions, and
                                // AllowRefresh lets the ticket be renewed. ExpiresUtc caps the
                                // ticket at LoginExpireMinute minutes from now.
                                await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal,
                                new AuthenticationProperties
                                {
                                    AllowRefresh = true,
                                    IsPersistent = true,
                                    ExpiresUtc = DateTime.Now.AddMinutes(loginAgainMinute),

                                });
                                return RedirectToAction("Index", "Home");
                            }
                            catch (Exception ex)
                            {
                                // A sign-in exception uses up one try, and the loop calls the
                                // login API again with unchanged parameters.
                                logger.Trace(ex.Message + ex.InnerException?.Message);
                                currentTry++;
                                continue;
                            }
                        }
                        else if (resultData.r == 65796)
                        {
                            //retry merchant login
                            currentTry++;
                            // Only the second pass runs with merchant-login; if that pass also
                            // returns this code, the loop has no tries left and ends with the
                            // generic error.
                            parameters["reqPermFlag[0]"] = "merchant-login";
                            continue;
                        }

                        // show api error msg
                        TempData["IsSuccess"] = false;
                        // Any other r shows the API's own message m above the form without
                        // retrying.
                        TempData["msg"] = resultData.m;
                        return View(user);
                    }

                    // A transport failure is not retried: the code falls to the return below and
                    // answers 400 with the call's message.
                    logger.Debug(res.Message);
                    result = BadRequest(res.Message);
                }
                catch (Exception ex)
                {
                    logger.Debug(ex.Message);
                    // Exceptions from the call or from deserialization end the request with a 500
                    // whose body carries the exception message.
                    result = StatusCode(500, "API 呼叫發生錯誤：" + ex.Message);
                }
                // Reached only after a transport failure or an exception. Every other path returns
                // or continues earlier, so the loop repeats only through continue.
                return result;
            }

            // Reached only after both tries were used up by continue, either through the
            // merchant-login switch or through sign-in failures.
            TempData["IsSuccess"] = false;
            TempData["msg"] = "發生錯誤";
            logger.Debug("login error");
            result = View();
            return result;
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> ListUsers()
        {
            // Stays as the empty default if the user list call fails, so its userCount then reads
            // as the type's default.
            UserResponse resultData = new UserResponse();
            var token = User.FindFirstValue("token");
            string url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            // The "all" type filter is sent as JSON text inside a form field, with email and phone
            // set to "1".
            var types = new { type = new string[] { "all" } };
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",
                    token
                },
                {
                    "types",
                    JsonConvert.SerializeObject(types)
                },
                {
                    "email","1"
                },
                {
                    "phone","1"
                }
            };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);

            if (res.IsSuccess)
            {
                resultData = JsonConvert.DeserializeObject<UserResponse>(res.Data.ToString());
            }

            // A second call fetches the admin list with the same token, so that admin status can
            // be overlaid on the user list.
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;
            types = new { type = new string[] { "admin" } };
            parameters = new Dictionary<string, string>()
            {
                {
                    "token",token
                },
                {

                    "types", JsonConvert.SerializeObject(types)
                },
                {
                    "email","1"
                },
                {
                    "phone","1"
                }
            };
            res = await _callApi.CallAPI(url, parameters, httpMethod);
            var adminResponse = new UserResponse();
            if (res.IsSuccess)
            {
                adminResponse = JsonConvert.DeserializeObject<UserResponse>(res.Data.ToString());
            }
            int adminCount = 0;
            // Users are marked only when the admin list came back with r == 0 and at least one
            // entry; otherwise every isAdmin keeps its deserialized value.
            if (adminResponse.r == 0 && adminResponse.userCount > 0)
            {
                // Example: admins uid 1 (enabled) and uid 5 (disabled) give adminCount 1. User 1
                // is marked isAdmin, and user 5 is not.
                foreach (var admin in adminResponse.Users)
                {
                    if(admin.enabled ==1)
                    {
                        adminCount++;
                    }
                    // Runs once per admin over all users, so the uid 1 check marks that user on
                    // every pass, whether or not uid 1 is in the admin list.
                    foreach (var user in resultData.Users)
                    {
                        if(user.uid==1)
                        {
                            user.isAdmin=true;
                        }
                        if (admin.uid == user.uid && admin.enabled == 1)
                        {
                            user.isAdmin = true;
                        }
                    }
                }
            }
            // The view gets both counts through ViewBag because its model is the user response
            // alone.
            ViewBag.adminCount = adminCount;
            ViewBag.userCount = resultData.userCount;
            return View(resultData);
        }

        [Authorize]
        [HttpGet("/User/GetUser/{uid}")]
        public async Task<IActionResult> GetUser(int uid)
        {
            string url = _config["IP"] + "/user/get";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            // The order matters: the lookup starts with "merchant" and moves one step along this
            // array only when a response cannot be deserialized.
            string[] types = { "merchant", "admin", "user" }; // 要嘗試的 type 列表
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",token
                },
                {
                    "type","merchant"
                },
                {
                    "uid",uid.ToString()
                }
            };
            // Caps the loop at one pass per type, so at most three calls are made.
            int maxRetries = types.Length;
            int currentRetry = 0;
            // When every pass ends without a return, the method falls out of this loop and renders
            // the view with no model.
            while (currentRetry < maxRetries)
            {
                // Finds where the current type sits in the list, so the catch block can pick the
                // next one.
                int currentIndex = Array.IndexOf(types, parameters["type"]);

                var result = await _callApi.CallAPI(url, parameters, httpMethod);
                if (result.IsSuccess)
                {
                    try
                    {
                        GetUserResponse resultData = JsonConvert.DeserializeObject<GetUserResponse>(result.Data.ToString());
                        if (resultData.r == 0)
                        {
                            // An r of 0 with an empty username leaves the try without returning,
                            // and that pass then counts as a retry with the same type.
                            if (!string.IsNullOrEmpty(resultData.user.username))
                            {
                                // The email arrives as a separate field of the response and is
                                // copied onto the user before the view sees it.
                                if (resultData.email != null)
                                {
                                    resultData.user.email = resultData.email;
                                }
                                // The uid from the route overwrites whatever the response held, so
                                // the edit form posts back the id that was asked for.
                                resultData.user.uid = uid;
                                return View(resultData.user);
                            }
                        }
                        else
                        {
                            // Any non-zero r stops the search right away and returns to the list
                            // with a not-found message; the other types are not tried.
                            var temp = "";
                            switch (_currentLanguage)
                            {
                                case "en":
                                    temp = "User is not exist.";
                                    break;
                                case "zh":
                                    temp = "使用者不存在";
                                    break;
                                default:
                                    temp = "使用者不存在";
                                    break;
                            }

                            TempData["IsSuccess"] = false;
                            TempData["msg"] = temp;
                            return RedirectToAction("ListUsers");
                        }

                    }
                    catch (Exception)
                    {
                        // On a deserialization failure the next type is tried. When the current
                        // type is already the last one, the type is left as it is and the final
                        // pass reuses it.
                        currentRetry++;
                        if (currentIndex < types.Length - 1)
                        {
                            parameters["type"] = types[currentIndex + 1]; // 更新 type 参数
                        }
                        continue; // 继续下一次重试
                    }
                }
                // Counts a transport failure, or an empty username with r 0, as a used pass
                // without changing the type.
                currentRetry++;
            }

            // 全部嘗試失敗，進到這裡
            return View();
        }

        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ChangePassword(string username, string returnUrl)
        {
            var temp = string.Empty;
            var url = _config["IP"] + "/user/list";
            // Stored in ViewBag so the form can post returnUrl back to the POST overload.
            ViewBag.returnUrl = returnUrl;
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var types = new { type = new string[] { "all" } };
            var parameters = new Dictionary<string, string>()
                {
                    {
                        "token",
                        token
                    },
                    {
                        "types",
                        JsonConvert.SerializeObject(types)
                    }
                };
            var result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                try
                {
                    var res = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());
                    if (res.r == 0)
                    {
                        // A zero userCount skips the search and reports that the user does not
                        // exist, as a missing match does.
                        if (res.userCount > 0)
                        {
                            // Finds the user by exact username match against the full user list.
                            var user = res.Users.Where(u => u.username == username).FirstOrDefault();
                            if (user == null)
                            {
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        temp = "User is not exist.";
                                        break;
                                    case "zh":
                                        temp = "使用者不存在";
                                        break;
                                    default:
                                        temp = "使用者不存在";
                                        break;
                                }
                                TempData["IsSuccess"] = false;
                                TempData["msg"] = temp;

                                return RedirectToReturnUrl(returnUrl);
                            }

                            return View(user);
                        }
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = "User is not exist.";
                                break;
                            case "zh":
                                temp = "使用者不存在";
                                break;
                            default:
                                temp = "使用者不存在";
                                break;
                        }
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = temp;
                        return RedirectToReturnUrl(returnUrl);
                    }
                    else if (res.r != 0x10001)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = "Error.";
                                break;
                            case "zh":
                                temp = "發生錯誤";
                                break;
                            default:
                                temp = "發生錯誤";
                                break;
                        }
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = temp;
                        return RedirectToReturnUrl(returnUrl);
                    }
                }
                catch (Exception e)
                {
                    TempData["IsSuccess"] = false;
                    // Shows the raw exception text, such as a JSON parse error, as the flash
                    // message.
                    TempData["msg"] = e.Message;
                    return RedirectToReturnUrl(returnUrl);
                }
            }
            // Reached on a transport failure or when r equals 0x10001.
            switch (_currentLanguage)
            {
                case "en":
                    temp = "Error.";
                    break;
                case "zh":
                    temp = "發生錯誤";
                    break;
                default:
                    temp = "發生錯誤";
                    break;
            }
            TempData["IsSuccess"] = false;
            TempData["msg"] = temp;
            return RedirectToReturnUrl(returnUrl);
        }

        private IActionResult RedirectToReturnUrl(string returnUrl)
        {
            var target = "~" + returnUrl;
            if (Url.IsLocalUrl(target))
            {
                return Redirect(target);
            }
            return RedirectToAction("ListUsers");
        }


        [Authorize]
        [HttpPost]
        public async Task<IActionResult> ChangePassword(Models.Users.User user, string returnUrl)
        {
            var url = _config["IP"] + "/admin/changepassword";
            // Only the new password is checked here, and its message is the bare suffix with no
            // field label.
            if (string.IsNullOrEmpty(user.newPassword))
            {
                string temp;
                switch (_currentLanguage)
                {

                    case "en":
                        temp = " can't be empty.";
                        break;
                    case "zh":
                        temp = "不能為空";
                        break;
                    default:
                        temp = "不能為空";
                        break;
                }
                ModelState.AddModelError("newPassword", temp);
            }
            if (!ModelState.IsValid)
            {
                // ViewBag does not survive into the next request, so returnUrl is set again before
                // the form is shown once more.
                ViewBag.returnUrl = returnUrl;
                return View(user);
            }

            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            // Only the session token and the new password are sent; no uid or user name is in the
            // request.
            Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "newpwd",user.newPassword},
                };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);
            if (res.IsSuccess)
            {
                UserAddResponse resultData = JsonConvert.DeserializeObject<UserAddResponse>(res.Data.ToString());
                if (resultData.r == 0)
                {
                    string temp;
                    switch (_currentLanguage)
                    {
                        case "en":
                            temp = "Change password success.";
                            break;
                        case "zh":
                            temp = "更改密碼成功";
                            break;
                        default:
                            temp = "更改密碼成功";
                            break;
                    }

                    TempData["IsSuccess"] = true;
                    TempData["msg"] = temp;
                    return RedirectToAction("ListUsers");
                }


                TempData["IsSuccess"] = false;
                // SerializeObject wraps the API message as JSON. A string m of bad becomes "bad"
                // with the quotes included, and an object becomes its JSON text.
                TempData["msg"] = JsonConvert.SerializeObject(resultData.m);
                // Sends the user back to the edit page of the submitted uid so the error can be
                // seen next to that record.
                return RedirectToAction("GetUser",new { uid=user.uid});
            }
            // On a transport failure the form is rendered without a model or returnUrl.
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateUser()
        {
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateUser(Models.Users.User user)
        {
            var url = _config["IP"] + "/user/add";
            // All three checks run before the single ModelState test, so one post reports every
            // empty field at once.
            if (string.IsNullOrEmpty(user.password))
            {
                string temp;
                switch (_currentLanguage)
                {

                    case "en":
                        temp = " can't be empty.";
                        break;
                    case "zh":
                        temp = "不得空白";
                        break;
                    default:
                        temp = "不得空白";
                        break;
                }
                ModelState.AddModelError("password", _localizer["password"] + temp);
            }
            if (string.IsNullOrEmpty(user.name))
            {
                string temp;
                switch (_currentLanguage)
                {

                    case "en":
                        temp = " can't be empty.";
                        break;
                    case "zh":
                        temp = "不得空白";
                        break;
                    default:
                        temp = "不得空白";
                        break;
                }
                ModelState.AddModelError("name", _localizer["name"] + temp);
            }
            if (string.IsNullOrEmpty(user.username))
            {
                string temp;
                switch (_currentLanguage)
                {

                    case "en":
                        temp = " can't be empty.";
                        break;
                    case "zh":
                        temp = "不得空白";
                        break;
                    default:
                        temp = "不得空白";
                        break;
                }
                ModelState.AddModelError("username", _localizer["username"] + temp);
            }
            if (!ModelState.IsValid)
            {
                return View(user);
            }


            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "data",JsonConvert.SerializeObject(user)}
                };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);
            if (res.IsSuccess)
            {
                UserAddResponse resultData = JsonConvert.DeserializeObject<UserAddResponse>(res.Data.ToString());
                if (resultData.r == 0)
                {
                    string temp;
                    switch (_currentLanguage)
                    {
                        case "en":
                            temp = "Create user success.";
                            break;
                        case "zh":
                            temp = "新增使用者成功";
                            break;
                        default:
                            temp = "新增使用者成功";
                            break;
                    }
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = temp;
                    return RedirectToAction("ListUsers");
                }


                TempData["IsSuccess"] = false;
                TempData["msg"] = JsonConvert.SerializeObject(resultData.m);
                // On a non-zero r the form is shown again with the submitted values and the API
                // message as JSON text.
                return View(user);
            }
            // A transport failure renders the empty form and discards the submitted values.
            return View();
        }

        [Authorize]
        [HttpPost]
        public async Task<IActionResult> GetUser(Models.Users.User user)
        {
            // Edits one user in several steps: fetch all users, validate against them, write name
            // and username through /user/mod, then change the password if a new one was given.
            var temp = string.Empty;
            var token = User.FindFirstValue("token");
            var url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            var types = new { type = new string[] { "all" } };
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",token
                },
                {

                    "types", JsonConvert.SerializeObject(types)
                },
                {
                    "email","1"
                },
                {
                    "phone","1"
                }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                var res = JsonConvert.DeserializeObject<UserResponse>(result.Data.ToString());

                // A failed list call or a zero count skips all of this and ends with the not-found
                // message at the bottom.
                if (res.userCount > 0)
                {
                    // The posted uid must already exist; an unknown uid goes back to the list
                    // without a message.
                    var existUser = res.Users.Where(u => u.uid == user.uid).FirstOrDefault();
                    if (existUser == null)
                    {
                        //注意USER 不存在的情況
                        return RedirectToAction("ListUsers");
                    }

                    if (string.IsNullOrEmpty(user.name))
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = " can't be empty.";
                                break;
                            case "zh":
                                temp = "不得空白";
                                break;
                            default:
                                temp = "不得空白";
                                break;
                        }
                        ModelState.AddModelError("name", temp);
                    }
                    // Name uniqueness is checked against every user. A match on the same uid is
                    // the record being edited and is allowed. For example, renaming uid 3 to a
                    // name held by uid 7 adds the duplicate error.
                    var existName = res.Users.Where(u => u.name == user.name).FirstOrDefault();
                    if (existName != null)
                    {
                        if (existName.uid != user.uid)
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    temp = " exist.";
                                    break;
                                case "zh":
                                    temp = "重複";
                                    break;
                                default:
                                    temp = "重複";
                                    break;
                            }
                            ModelState.AddModelError("name", temp);
                        }
                    }
                    if (string.IsNullOrEmpty(user.username))
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = " can't be empty.";
                                break;
                            case "zh":
                                temp = "不得空白";
                                break;
                            default:
                                temp = "不得空白";
                                break;
                        }
                        ModelState.AddModelError("username", temp);
                    }
                    // Username uniqueness follows the same rule: a match with a different uid is
                    // rejected, and a match with the same uid is allowed.
                    var existUsername = res.Users.Where(u => u.username == user.username).FirstOrDefault();
                    if (existUsername != null)
                    {
                        if (existUsername.uid != user.uid)
                        {
                            switch (_currentLanguage)
                            {
                                case "en":
                                    temp = " exist.";
                                    break;
                                case "zh":
                                    temp = "重複";
                                    break;
                                default:
                                    temp = "重複";
                                    break;
                            }
                            ModelState.AddModelError("username", temp);
                        }
                    }


                    if (!ModelState.IsValid)
                    {
                        return View(user);
                    }

                    // Copies only name and username onto the fetched record, so every other field
                    // is sent back to /user/mod as the list returned it.
                    existUser.name = user.name;
                    existUser.username = user.username;
                    url = _config["IP"] + "/user/mod";
                    parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "data",JsonConvert.SerializeObject(existUser)}
                };
                    ResultModel res2 = await _callApi.CallAPI(url, parameters, httpMethod);
                    // When the mod call fails at transport level, the method falls to the
                    // not-found message at the bottom.
                    if (res2.IsSuccess)
                    {
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = "Edit success.";
                                break;
                            case "zh":
                                temp = "編輯成功";
                                break;
                            default:
                                temp = "編輯成功";
                                break;
                        }
                        TempData["IsSuccess"] = true;
                        TempData["msg"] = temp;


                        //change password
                        if (!string.IsNullOrEmpty(user.newPassword))
                        {
                            // The password change logs in as the edited user with merchant-login.
                            // It uses the submitted username (possibly just renamed) and
                            // user.password as the current password, then calls
                            // /user/changepassword with that user's own token.
                            UserLogin resultData = new UserLogin();
                            var merchantToken = "";
                            url = _config["IP"];
                            parameters = new Dictionary<string, string>()
                            {
                                { "username",user.username},
                                { "pwd",user.password},
                                {"reqPermFlag[0]","merchant-login"}
                            };

                            // Posts to the base address, the same login endpoint Login uses, and
                            // reuses the POST method set at the top.
                            result = await _callApi.CallAPI(url, parameters, httpMethod);
                            if (result.IsSuccess)
                            {
                                resultData = JsonConvert.DeserializeObject<UserLogin>(result.Data.ToString());
                                if (resultData.r == 0 && !string.IsNullOrEmpty(resultData.token))
                                {
                                    merchantToken = resultData.token;

                                    existUser.password = user.newPassword;
                                    url = _config["IP"] + "/user/changepassword";
                                    parameters = new Dictionary<string, string>
                        {
                            { "token",merchantToken},
                            { "oldpwd",user.password},
                            { "newpwd",user.newPassword},
                        };
                                    // The success message set after the mod call stays in TempData
                                    // unless one of the failure paths below replaces it.
                                    result = await _callApi.CallAPI(url, parameters, httpMethod);
                                    if (result.IsSuccess)
                                    {
                                        TokenVault_management.Models.Response resultData2 = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result.Data.ToString());

                                        if (resultData2.r == 0)
                                        {
                                            switch (_currentLanguage)
                                            {
                                                case "en":
                                                    temp = "Edit success.";
                                                    break;
                                                case "zh":
                                                    temp = "編輯成功";
                                                    break;
                                                default:
                                                    temp = "編輯成功";
                                                    break;
                                            }
                                            TempData["IsSuccess"] = true;
                                            TempData["msg"] = temp;
                                        }
                                        else
                                        {
                                            TempData["IsSuccess"] = false;
                                            // Shows the numeric code and the API message joined by
                                            // a comma, for example "5,wrong password".
                                            TempData["msg"] = resultData2.r + "," + resultData2.m;

                                            return RedirectToAction("GetUser", new { uid = user.uid });
                                        }

                                        // Both the profile edit and the password change went
                                        // through, so the user returns to the list.
                                        return RedirectToAction("ListUsers");
                                    }
                                    TempData["IsSuccess"] = false;
                                    // Each failure in the password step returns to the edit page
                                    // of this uid. The name and username change has already been
                                    // saved by then.
                                    TempData["msg"] = result.Message;

                                    return RedirectToAction("GetUser", new { uid = user.uid });
                                }
                                TempData["IsSuccess"] = false;
                                TempData["msg"] = resultData.r + "," + resultData.m;

                                return RedirectToAction("GetUser", new { uid = user.uid });
                            }
                            TempData["IsSuccess"] = false;
                            TempData["msg"] = result.Message;

                            return RedirectToAction("GetUser", new { uid = user.uid });
                        }
                        // With no new password given, the edit ends after the mod call.
                        return RedirectToAction("ListUsers");
                    }
                }
            }
            // Shared exit for a failed list call, an empty list and a failed mod call; each gets
            // the same not-found message.
            switch (_currentLanguage)
            {
                case "en":
                    temp = "User is not exist.";
                    break;
                case "zh":
                    temp = "查無使用者";
                    break;
                default:
                    temp = "查無使用者";
                    break;
            }
            TempData["IsSuccess"] = false;
            TempData["msg"] = temp;
            return RedirectToAction("ListUsers");
        }

        [Authorize]
        [HttpGet]
        public async Task<IActionResult> ListDepartments()
        {
            DepartmentsResponse resultData = new DepartmentsResponse();
            var url = _config["IP"] + "/merchant/list";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",token
                }
            };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);

            if (res.IsSuccess)
            {
                resultData = JsonConvert.DeserializeObject<DepartmentsResponse>(res.Data.ToString());
                var departments = new List<Department>();
                // merchants may be null in the response, and the empty list then stays as the
                // model.
                if (resultData.merchants != null)
                {
                    // Keeps only departments with enabled == 1, so those disabled by DelDepartment
                    // disappear from this page.
                    departments = resultData.merchants?.Where(x => x.enabled == 1).ToList();
                }
                return View(departments);
            }
            // On a transport failure the raw Data text is returned as a plain 200 response instead
            // of a view.
            return Ok(res.Data.ToString());
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet("/User/GetDepartment/{id}")]
        public async Task<IActionResult> GetDepartment(int id)
        {
            var url = _config["IP"] + "/merchant/get";
            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",token
                },
                {
                    "merchant_id",id.ToString()
                }
            };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                DepartmentsResponse res = JsonConvert.DeserializeObject<DepartmentsResponse>(result.Data.ToString());
                // The view receives the single merchant object, not the list wrapper.
                if (res.r == 0)
                {
                    return View(res.merchant);
                }
                TempData["IsSuccess"] = false;
                // On a non-zero r the flash shows the call's transport Message, not the API's m,
                // and the user is sent to the user list.
                TempData["msg"] = result.Message;
                return RedirectToAction("ListUsers");
            }
            // A transport failure renders the view with no model.
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> CreateDepartment()
        {
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> CreateDepartment(DepartmentForCreate department)
        {
            var url = _config["IP"] + "/merchant/add";
            if (string.IsNullOrEmpty(department.name))
            {
                var temp = "";
                switch (_currentLanguage)
                {
                    case "en":
                        temp = "can't be empty.";
                        break;
                    case "zh":
                        temp = "部門名稱不能為空";
                        break;
                    default:
                        temp = "部門名稱不能為空";
                        break;
                }
                ModelState.AddModelError("name", temp);
            }

            if (!ModelState.IsValid)
            {
                return View(department);
            }

            // An empty phone is sent as the literal text "null" rather than an empty value.
            if (string.IsNullOrEmpty(department.phone))
            {
                department.phone = "null";
            }

            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            Dictionary<string, string> parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "data",JsonConvert.SerializeObject(department)}
                };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);
            if (res.IsSuccess)
            {
                UserAddResponse resultData = JsonConvert.DeserializeObject<UserAddResponse>(res.Data.ToString());
                if (resultData.r == 0)
                {
                    TempData["IsSuccess"] = true;
                    // This success message is fixed text and does not follow the language switch.
                    TempData["msg"] = "新增部門成功";
                    return RedirectToAction("ListDepartments");
                }


                TempData["IsSuccess"] = false;
                TempData["msg"] = JsonConvert.SerializeObject(resultData.m);
                return View(department);
            }
            return View();
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<IActionResult> EditDepartment(Department department)
        {
            var url = _config["IP"] + "/merchant/mod";
            if (string.IsNullOrEmpty(department.name))
            {
                var temp = "";
                switch (_currentLanguage)
                {
                    case "en":
                        temp = "can't be empty.";
                        break;
                    case "zh":
                        temp = "部門名稱不能為空";
                        break;
                    default:
                        temp = "部門名稱不能為空";
                        break;
                }
                ModelState.AddModelError("name", temp);
            }

            if (!ModelState.IsValid)
            {
                // Validation errors re-render the GetDepartment view with the posted values,
                // because that page holds the edit form.
                return View("GetDepartment", department);
            }

            if (string.IsNullOrEmpty(department.phone))
            {
                department.phone = "null";
            }

            var httpMethod = HttpMethod.Post;
            var token = User.FindFirstValue("token");
            // Only these fields are sent. enabled is always "1" and is_production is always 1, so
            // saving an edit also sets the department enabled.
            var editedTeam = new
            {
                department.name,
                department.name_en,
                department.address,
                department.country_id,
                department.postcode,
                phone = department.phone,
                enabled = "1",
                is_production = 1,
            };
            var parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "merchant", JsonConvert.SerializeObject(editedTeam)},
                    { "uid",department.merchant_id.ToString()}
                };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result.IsSuccess)
            {
                UserAddResponse res = JsonConvert.DeserializeObject<UserAddResponse>(result.Data.ToString());
                if (res.r == 0)
                {
                    string temp = "";
                    switch (_currentLanguage)
                    {
                        case "en":
                            temp = "Edit department success.";
                            break;
                        case "zh":
                            temp = "編輯部門成功";
                            break;
                        default:
                            temp = "編輯部門成功";
                            break;
                    }
                    TempData["IsSuccess"] = true;
                    TempData["msg"] = temp;
                    return RedirectToAction("ListDepartments");
                }


                // Every outcome returns to the department list; a flash message is set only for
                // success or a non-zero r.
                TempData["IsSuccess"] = false;
                TempData["msg"] = JsonConvert.SerializeObject(res.m);
                return RedirectToAction("ListDepartments");
            }
            return RedirectToAction("ListDepartments");
        }


        /// <summary>
        /// Returns a ResultModel that MVC serializes for the ajax caller, rather than a view or
        /// redirect.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> DelDepartment(int merchant_id)
        {

            var result = new ResultModel();
            var resultData = new Department();
            string temp = "";
            var token = User.FindFirstValue("token");

            var httpMethod = HttpMethod.Post;
            var url = _config["IP"] + "/merchant/get";
            var parameters = new Dictionary<string, string>()
                {
                    { "token",token},
                    { "merchant_id",merchant_id.ToString()}
                };
            // The current record is fetched first, because the mod call below resends all of its
            // fields.
            var res = await _callApi.CallAPI(url, parameters, httpMethod);
            if (res.IsSuccess)
            {
                try
                {
                    var response = JsonConvert.DeserializeObject<DepartmentsResponse>(res.Data.ToString());
                    if (response.r == 0)
                    {
                        resultData = response.merchant;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        // Any non-zero r or deserialization exception stops the method before any
                        // change is made.
                        result.Message = response.m.ToString();
                        return result;
                    }
                }
                catch (Exception e)
                {
                    result.IsSuccess = false;
                    result.Message = e.Message;
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = res.Message;
                return result;
            }
            // The department is disabled in place rather than removed. Its name gets a suffix and
            // enabled is set to 0, which hides it from ListDepartments.
            url = _config["IP"] + "/merchant/mod";
            // Seconds since the Unix epoch in UTC; for example, a name of Sales at time 1000
            // becomes Sales_DeleteOn1000.
            var unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var delTeam = new
            {
                name = resultData.name + "_DeleteOn" + unixTime,
                name_en = resultData.name_en,
                address = resultData.address,
                country_id = resultData.country_id,
                postcode = resultData.postcode,
                phone = resultData.phone,
                enabled = 0
            };
            parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "uid",merchant_id.ToString()},
                    { "merchant", JsonConvert.SerializeObject(delTeam)}
                };
            var result2 = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result2.IsSuccess)
            {
                try
                {
                    var res2 = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result2.Data.ToString());
                    if (res2.r == 0)
                    {
                        switch (_currentLanguage)
                        {
                            // The cases are ordered differently here, and the default gives the
                            // English text, so languages other than zh see English.
                            case "zh":
                                temp = "刪除成功";
                                break;
                            case "en":
                                temp = "Delete department success.";
                                break;
                            default:
                                temp = "Delete department success.";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = temp;
                        return result;
                    }
                    result.IsSuccess = false;
                    result.Message = res2.m.ToString();
                    return result;
                }
                catch (Exception e)
                {
                    result.IsSuccess = false;
                    result.Message = e.Message;
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = result2.Message;
                return result;
            }
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> AdminAddAjax(int uid, int isAdmin)
        {
            var result = new ResultModel();
            // Requests for uid 1 are refused before any API call, whatever isAdmin holds.
            if (uid == 1)
            {
                var temp = "";
                switch (_currentLanguage)
                {
                    case "en":
                        temp = "This user can't be remove from admin permission.";
                        break;
                    case "zh":
                        temp = "此帳號不得移除Admin";
                        break;
                    default:
                        temp = "此帳號不得移除Admin";
                        break;
                }
                result.IsSuccess = false;
                result.Message = temp;
                return result;
            }
            var token = User.FindFirstValue("token");
            var url = _config["IP"] + "/admin/add";

            var httpMethod = HttpMethod.Post;
            // Payload for /admin/add: an array holding one entry with this uid, an empty name,
            // permissions [1] and enabled 1.
            var userData = new[] { new { uid, name = "", permissions = new int[] { 1 }, enabled = 1 } };
                    
                
            // Starts as a non-null empty User. If the admin list call fails, it stays non-null and
            // the flow goes to the /admin/mod branch.
            var existAdmin = new Models.Users.User();

            //檢查本來的admin有沒有解任
            url = _config["IP"] + "/admin/list";
            httpMethod = HttpMethod.Post;
            var types = new { type = new string[] { "admin" } };
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",
                    token
                },
                {
                    "types", JsonConvert.SerializeObject(types)
                }
            };
            ResultModel res = await _callApi.CallAPI(url, parameters, httpMethod);
            var resultData = new UserResponse();
            if (res.IsSuccess)
            {
                resultData = JsonConvert.DeserializeObject<UserResponse>(res.Data.ToString());
                // FirstOrDefault yields null when uid is not among the current admins, and that
                // selects the add branch below.
                existAdmin = resultData.Users.Where(u => u.uid == uid).FirstOrDefault();
            }
            // A uid not yet in the admin list is added when isAdmin is 1; otherwise the request is
            // refused, since there is no admin entry to change.
            if (existAdmin == null)
            {
                if (isAdmin == 1)
                {
                    url = _config["IP"] + "/admin/add";
                    parameters = new Dictionary<string, string>
                    {
                        { "token",token},
                        { "user",JsonConvert.SerializeObject(userData)}
                    };
                    res = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (res.IsSuccess)
                    {
                        var resultData2 = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                        if (resultData2.r == 0)
                        {
                            // temp starts as the language code, is switched on, then reused to
                            // hold the message.
                            var temp = _currentLanguage;
                            switch (temp)
                            {
                                case "en":
                                    temp = "Set permission success.";
                                    break;
                                case "zh":
                                    temp = "權限調整成功";
                                    break;
                                default:
                                    temp = "權限調整成功";
                                    break;
                            }
                            result.IsSuccess = true;
                            result.Message = temp;
                            return result;
                        }
                        result.IsSuccess = false;
                        result.Message = resultData2.m.ToString();
                        return result;
                    }
                    result.IsSuccess = false;
                    result.Message = res.Message;
                    return result;
                }
                else
                {
                    var temp = _currentLanguage;
                    switch (temp)
                    {
                        case "en":
                            temp = "Not admin.";
                            break;
                        case "zh":
                            temp = "非admin";
                            break;
                        default:
                            temp = "非admin";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = temp;
                    return result;
                }
            }
            // For a uid already in the admin list, /admin/mod is sent instead of /admin/add.
            url = _config["IP"] + "/admin/mod";
            httpMethod = HttpMethod.Post;
            existAdmin.enabled = isAdmin;
            // Sends the uid, enabled as the string "1", and the requested isAdmin value.
            var adminData = new
            {
                uid = existAdmin.uid,
                enabled = "1",
                isAdmin
            };
            parameters = new Dictionary<string, string>
            {
                { "token",token},
                { "data", JsonConvert.SerializeObject(adminData)}
            };
            res = await _callApi.CallAPI(url, parameters, httpMethod);
            if (res.IsSuccess)
            {
                var resultData2 = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                if (resultData2.r == 0)
                {
                    var temp = _currentLanguage;
                    switch (temp)
                    {
                        case "en":
                            temp = "Set permission success.";
                            break;
                        case "zh":
                            temp = "權限調整成功";
                            break;
                        default:
                            temp = "權限調整成功";
                            break;
                    }
                    result.IsSuccess = true;
                    result.Message = temp;
                    return result;
                }
                result.IsSuccess = false;
                result.Message = resultData2.m.ToString();
                return result;
            }
            result.IsSuccess = false;
            result.Message = res.Message;
            return result;
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> UserEnableAjax(int uid, int enabled)
        {
            var result = new ResultModel();

            var token = User.FindFirstValue("token");
            // Requests for uid 1 are refused before any API call.
            if (uid == 1)
            {
                var temp = "";
                switch (_currentLanguage)
                {
                    case "en":
                        temp = "This user can't be disable.";
                        break;
                    case "zh":
                        temp = "此帳號不得disable";
                        break;
                    default:
                        temp = "此帳號不得disable";
                        break;
                }
                result.IsSuccess = false;
                result.Message = temp;
                return result;
            }
            var url = _config["IP"] + "/user/list";
            var httpMethod = HttpMethod.Post;
            var types = new { type = new string[] { "all" } };
            var parameters = new Dictionary<string, string>()
            {
                {
                    "token",
                    token
                },
                {
                    "types", JsonConvert.SerializeObject(types)
                },
                {
                    "email","1"
                },
                {
                    "phone","1"
                }
            };
            ResultModel result2 = await _callApi.CallAPI(url, parameters, httpMethod);
            if (result2.IsSuccess)
            {
                var resultData = JsonConvert.DeserializeObject<UserResponse>(result2.Data.ToString());
                if (resultData.userCount > 0)
                {
                    // The uid must appear in the full user list before its enabled flag is sent.
                    var user = resultData.Users.Where(u => u.uid == uid).FirstOrDefault();
                    if (user == null)
                    {
                        var temp = "";
                        switch (_currentLanguage)
                        {
                            case "en":
                                temp = "user_id is not exist.";
                                break;
                            case "zh":
                                temp = "user_id不存在";
                                break;
                            default:
                                temp = "user_id不存在";
                                break;
                        }
                        result.IsSuccess = false;
                        result.Message = temp;
                        return result;
                    }

                    url = _config["IP"] + "/user/mod";
                    // Sends only uid and the requested enabled value; the other user fields are
                    // not in the request.
                    var enableUser = new
                    {
                        uid,
                        enabled
                    };
                    parameters = new Dictionary<string, string>
                {
                    { "token",token},
                    { "data",JsonConvert.SerializeObject(enableUser)}
                };
                    var res = await _callApi.CallAPI(url, parameters, httpMethod);
                    if (res.IsSuccess)
                    {
                        var resultData2 = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(res.Data.ToString());
                        if (resultData2.r == 0)
                        {
                            var temp = _currentLanguage;
                            switch (temp)
                            {
                                case "en":
                                    temp = "Set permission success.";
                                    break;
                                case "zh":
                                    temp = "權限調整成功";
                                    break;
                                default:
                                    temp = "權限調整成功";
                                    break;
                            }
                            result.IsSuccess = true;
                            result.Message = temp;
                            return result;
                        }
                    }
                    // Reached when the mod call fails at transport level or returns a non-zero r;
                    // both give the same message.
                    var temp2 = _currentLanguage;
                    switch (temp2)
                    {
                        case "en":
                            temp2 = "Errors occoured.";
                            break;
                        case "zh":
                            temp2 = "發生錯誤";
                            break;
                        default:
                            temp2 = "發生錯誤";
                            break;
                    }
                    result.IsSuccess = false;
                    result.Message = temp2;
                    return result;
                }
                // Reached when the user list came back with a zero count.
                string temp3 = _currentLanguage;
                switch (temp3)
                {
                    case "en":
                        temp3 = "Errors occoured.";
                        break;
                    case "zh":
                        temp3 = "發生錯誤";
                        break;
                    default:
                        temp3 = "發生錯誤";
                        break;
                }
                result.IsSuccess = false;
                result.Message = temp3;
                return result;
            }
            // Reached when the user list call itself failed.
            string temp4 = _currentLanguage;
            switch (temp4)
            {
                case "en":
                    temp4 = "Errors occoured.";
                    break;
                case "zh":
                    temp4 = "發生錯誤";
                    break;
                default:
                    temp4 = "發生錯誤";
                    break;
            }
            result.IsSuccess = false;
            result.Message = temp4;
            return result;
        }

        [HttpGet]
        public async Task<IActionResult> Logout()
        {
            // Signs out of the default authentication scheme, which clears the cookie principal
            // written by Login.
            await HttpContext.SignOutAsync();

            // Also deletes any cookie named "backstage" from the browser.
            HttpContext.Response.Cookies.Delete("backstage");
            return RedirectToAction("Login");
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpGet]
        public async Task<IActionResult> LicenseInfo()
        {
            var url = _config["IP"] + "/license/get";
            var httpMethod = HttpMethod.Post;
            // Sends no fields at all, not even the session token.
            var parameters = new Dictionary<string, string>() { };
            ResultModel result = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result.IsSuccess)
            {
                try
                {
                    LicenseResponse resultData = JsonConvert.DeserializeObject<LicenseResponse>(result.Data.ToString());
                    if (resultData.r == 0)
                    {
                        License license = resultData.License;

                        return View(license);
                    }

                }
                catch { }
            }

            // Any failure renders the page with an empty License instead of an error.
            return View(new Models.Users.License());
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> UploadLicenseAjax(string license)
        {
            var result = new ResultModel();

            var url = _config["IP"] + "/license";
            var httpMethod = HttpMethod.Post;
            // The license text is passed through unchanged as the only form field.
            var parameters = new Dictionary<string, string>() { { "license", license } };
            ResultModel result2 = await _callApi.CallAPI(url, parameters, httpMethod);

            if (result2.IsSuccess)
            {
                try
                {
                    var resultData = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(result2.Data.ToString());
                    if (resultData.r == 0)
                    {

                        result.IsSuccess = true;
                        result.Message = "License update completed.";
                        return result;
                    }
                }
                catch { }
            }
            // A transport failure, a non-zero r and a parse exception all give this same message.
            result.IsSuccess = false;
            result.Message = "License update fail.";
            return result;
        }
    }
}
