/*
 * Lets administrators manage keys held by a remote security service, reached through ICallApi at
 * the "IP" base address. ListKeys renders the key list as a view, while CreateKey, EditKey and
 * EnableKey answer with a ResultModel carrying IsSuccess, a message and, for creation, the
 * generated key parts. CreateKey and EditKey first run CheckNameRepeat, which fetches the whole
 * key list again to reject a name already used by another key. Creation is two calls in order,
 * generate and then combine, and it stops at the first failure. User-facing messages pick English
 * or Chinese from the request language read once in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using backstage.Helpers;
using backstage.Models;
using backstage.Models.Keys;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using TokenVault_management.Models;

namespace backstage.Controllers
{
    /// <summary>
    /// Class-level [Authorize] requires sign-in for all actions; ListKeys, CreateKey, EditKey and
    /// EnableKey also require the AdminOnly policy, while CheckNameRepeat only requires sign-in.
    /// </summary>
    [Authorize]
    public class KeyController : Controller
    {
        private readonly IConfiguration _config;
        private readonly ICallApi _callApi;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStringLocalizer<UserController> _localizer;
        /// <summary>
        /// Two-letter ISO code such as "en" or "zh"; every language other than "en" falls through
        /// to the Chinese messages in the switch statements below.
        /// </summary>
        private readonly string _currentLanguage;
        private readonly IWebHostEnvironment _webHostEnvironment;

        public KeyController(
              IConfiguration config
            , ICallApi callApi
            , IHttpContextAccessor httpContextAccessor
            , IStringLocalizer<UserController> localizer
            , IWebHostEnvironment webHostEnvironment
        )
        {
            _config = config;
            _callApi = callApi;
            _httpContextAccessor = httpContextAccessor;
            _localizer = localizer;
            // Reads the culture that request localization chose for this request; the feature must
            // already be set when the controller is constructed, because the result is
            // dereferenced directly.
            var requestCultureFeature = _httpContextAccessor.HttpContext.Features.Get<IRequestCultureFeature>();
            var currentUICulture = requestCultureFeature.RequestCulture.Culture;
            _currentLanguage = currentUICulture.TwoLetterISOLanguageName;
            _webHostEnvironment = webHostEnvironment;
        }

        /// <summary>
        /// 鑰匙列表
        /// </summary>
        /// <returns></returns>
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> ListKeys()
        {
            // On r equal to 0 the view gets response.d as its model. On a nonzero r, a failed call
            // or a parse exception it gets no model, and TempData carries IsSuccess false plus the
            // message. An exception message is joined to its inner message with no separator.
            ListKeysResponse response = new ListKeysResponse();

            string url = _config["IP"] + "/security/key/list";
            HttpMethod method = HttpMethod.Post;
            Dictionary<string, string> data = new Dictionary<string, string>
            {
            };

            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                try
                {
                    response = JsonConvert.DeserializeObject<ListKeysResponse>(rm.Data.ToString());

                    if (response.r == 0)
                    {
                        return View(response.d);
                    }
                    else
                    {
                        TempData["IsSuccess"] = false;
                        TempData["msg"] = response.m;
                        return View();
                    }
                }
                catch (System.Exception ex)
                {
                    TempData["IsSuccess"] = false;
                    TempData["msg"] = ex.Message + ex.InnerException?.Message;
                    return View();
                }
            }
            else
            {
                TempData["IsSuccess"] = false;
                TempData["msg"] = rm.Message;
                return View();
            }
        }

        /// <summary>
        /// Steps run in order and each failure returns at once: empty-name check, name uniqueness
        /// through CheckNameRepeat, generate, then combine under key_name. On success Data holds
        /// the QRData array from the generate response, not anything from combine.
        /// </summary>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> CreateKey(string key_name, string key1, string key2)
        {
            ResultModel result = new ResultModel();

            //鑰匙名稱檢查
            if (string.IsNullOrEmpty(key_name))
            {
                result.IsSuccess = false;
                string message;
                // "en" gets the English text; "zh" and any other language get the Chinese one.
                switch (_currentLanguage)
                {
                    case "en":
                        message = "Key name is empty.";
                        break;
                    case "zh":
                        message = "鑰匙名稱不得為空";
                        break;
                    default:
                        message = "鑰匙名稱不得為空";
                        break;
                }
                result.Message = message;
                return result;
            }

            // Replaces the fresh result; when the name is free it comes back with IsSuccess true,
            // and the success path below fills in its own message.
            result = await CheckNameRepeat(key_name);
            if (result.IsSuccess == false)
            {
                return result;
            }

            string url = _config["IP"] + "/security/key/generate";
            HttpMethod method = HttpMethod.Post;
            Dictionary<string, string> data = new Dictionary<string, string>
            {
            };

            // Generate is sent with no fields unless both key1 and key2 are given, so a single
            // supplied part is ignored.
            if (!string.IsNullOrEmpty(key1) && !string.IsNullOrEmpty(key2))
            {
                // Both parts are joined into one bracketed value without quotes or spaces, e.g.
                // key1 "A1" and key2 "B2" give QRData "[A1,B2]".
                data = new Dictionary<string, string>
                {
                    { "QRData", "[" + key1 + "," + key2 + "]" }
                };
            }

            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());
                    // On success the QRData array of this response is kept in keys before response
                    // is reassigned by the combine call, and it becomes the Data returned to the
                    // caller.
                    if (response.r == 0)
                    {
                        //回收生成的密鑰
                        string[] keys = response.QRData;

                        //組合鑰匙
                        url = _config["IP"] + "/security/key/combine";
                        data = new Dictionary<string, string>
                        {
                            { "name", key_name },
                        };
                        // Reuses the POST method from the generate step.
                        rm = await _callApi.CallAPI(url, data, method);

                        if (rm.IsSuccess)
                        {
                            try
                            {
                                response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());
                                if (response.r == 0)
                                {
                                    string message;
                                    switch (_currentLanguage)
                                    {
                                        case "en":
                                            message = "Create key success.";
                                            break;
                                        case "zh":
                                            message = "新增鑰匙成功";
                                            break;
                                        default:
                                            message = "新增鑰匙成功";
                                            break;
                                    }

                                    result.IsSuccess = true;
                                    result.Message = message;
                                    result.Data = keys;
                                    return result;
                                }
                                else
                                {
                                    result.IsSuccess = false;
                                    // A null m makes ToString throw, which the catch below turns
                                    // into the exception text.
                                    result.Message = response.m.ToString();
                                    return result;
                                }
                            }
                            catch (System.Exception ex)
                            {
                                result.IsSuccess = false;
                                result.Message = ex.Message + ex.InnerException?.Message;
                                return result;
                            }
                        }
                        else
                        {
                            result.IsSuccess = false;
                            result.Message = rm.Message;
                            return result;
                        }
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = response.m.ToString();
                        return result;
                    }
                }
                catch (System.Exception ex)
                {
                    // This outer catch covers parsing of the generate response; the inner try
                    // handles the combine response separately.
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = rm.Message;
                return result;
            }
        }

        /// <summary>
        /// 編輯金鑰(金鑰名稱可以修改了)
        /// </summary>
        /// <returns></returns>
        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> EditKey(int keyId, string name, int active, int deletable)
        {
            ResultModel result = new ResultModel();

            // Passing keyId lets the key keep its own name, since a match on the same id is not a
            // conflict. Example: renaming key 5 to "main" passes if "main" belongs to key 5 and
            // fails if it belongs to key 7.
            result = await CheckNameRepeat(name, keyId);
            if (result.IsSuccess == false)
            {
                return result;
            }

            // The PUT sends every editable field as a string, so active 1 and deletable 0 go out
            // as "1" and "0"; a failed uniqueness check above skips this call.
            string url = _config["IP"] + "/security/key";
            HttpMethod method = HttpMethod.Put;
            Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "id", keyId.ToString() },
                    {"name", name },
                    { "active", active.ToString() },
                    { "del", deletable.ToString() }
                };

            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());
                    if (response.r == 0)
                    {
                        string message;
                        switch (_currentLanguage)
                        {
                            case "en":
                                message = "Edit key success.";
                                break;
                            case "zh":
                                message = "編輯鑰匙成功";
                                break;
                            default:
                                message = "編輯鑰匙成功";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = message;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = response.m.ToString();
                        return result;
                    }
                }
                catch (System.Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = rm.Message;
                return result;
            }
        }

        /// <summary>
        /// 檢查鑰匙名稱是否重複
        /// </summary>
        /// <param name="name">檢查名稱</param>
        /// <param name="id">若為修改資料狀況下，將自己排外擇</param>
        /// <returns></returns>
        public async Task<ResultModel> CheckNameRepeat(string name, int id = 0)
        {
            // Starts as success and only flips on a conflict or an error, so an empty key list or
            // an unused name returns IsSuccess true.
            ResultModel result = new ResultModel();
            result.IsSuccess = true;
            var message = "";
            string url = _config["IP"] + "/security/key/list";
            HttpMethod method = HttpMethod.Post;
            Dictionary<string, string> data = new Dictionary<string, string>
            {
            };

            // Fetches the full list on every call with the same request ListKeys makes, so create
            // and edit each cost an extra round trip.
            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                try
                {
                    TokenVault_management.Models.Response response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());

                    if (response.r == 0)
                    {
                        // d holds the key array; its ToString text is parsed again as a list of
                        // Key.
                        var list = JsonConvert.DeserializeObject<List<Key>>(response.d.ToString());
                        // The name comparison is exact and case-sensitive, and only the first
                        // match is checked.
                        var existKey = list.Where(x => x.name == name).FirstOrDefault();
                        if (existKey != null)
                        {
                            // With the default id 0, as CreateKey calls it, any match whose id is
                            // not 0 is a conflict.
                            if (existKey.id != id)
                            {
                                result.IsSuccess = false;
                                switch (_currentLanguage)
                                {
                                    case "en":
                                        message = "key name already exists.";
                                        break;
                                    case "zh":
                                        message = "鑰匙名稱已存在";
                                        break;
                                    default:
                                        message = "鑰匙名稱已存在";
                                        break;
                                }
                                result.Message = message;
                                return result;
                            }
                        }
                    }
                    else
                    {
                        // A nonzero r, a failed call or a parse exception all give the same
                        // generic "error." text, which stops the create or edit that asked.
                        result.IsSuccess = false;
                        result.Message = "error.";
                        return result;
                    }
                }
                catch (System.Exception)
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

            return result;
        }

        [Authorize(Policy = "AdminOnly")]
        [HttpPost]
        public async Task<ResultModel> EnableKey(string keyId)
        {
            ResultModel result = new ResultModel();

            // Only id and active "1" go into the PUT, so name and the deletable flag are left out;
            // keyId is forwarded as given, with no name check.
            string url = _config["IP"] + "/security/key";
            HttpMethod method = HttpMethod.Put;
            Dictionary<string, string> data = new Dictionary<string, string>
                {
                    { "id", keyId },
                    {"active", "1" },
                };

            ResultModel rm = await _callApi.CallAPI(url, data, method);

            if (rm.IsSuccess)
            {
                try
                {
                    // Only r equal to 0 counts as success; any other r returns the service's m
                    // text.
                    TokenVault_management.Models.Response response = JsonConvert.DeserializeObject<TokenVault_management.Models.Response>(rm.Data.ToString());
                    if (response.r == 0)
                    {
                        string message;
                        switch (_currentLanguage)
                        {
                            case "en":
                                message = "Enable key success.";
                                break;
                            case "zh":
                                message = "啟用成功";
                                break;
                            default:
                                message = "啟用成功";
                                break;
                        }
                        result.IsSuccess = true;
                        result.Message = message;
                        return result;
                    }
                    else
                    {
                        result.IsSuccess = false;
                        result.Message = response.m.ToString();
                        return result;
                    }
                }
                catch (System.Exception ex)
                {
                    result.IsSuccess = false;
                    result.Message = ex.Message + ex.InnerException?.Message;
                    return result;
                }
            }
            else
            {
                result.IsSuccess = false;
                result.Message = rm.Message;
                return result;
            }
        }
    }
}
