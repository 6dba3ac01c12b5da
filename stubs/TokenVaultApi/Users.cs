// Stand-in for the backend API that the site calls at the setting IP: sign-in, users and admins.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TokenVaultApi
{
    public class UserRecord
    {
        public int uid { get; set; }
        public string username { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public int enabled { get; set; }
        [JsonIgnore]
        public string password { get; set; }
    }

    public class AdminRecord
    {
        public int uid { get; set; }
        public string name { get; set; }
        public int enabled { get; set; }
        public int[] permissions { get; set; }
    }

    public static partial class Backend
    {
        public const int NotAdmin = 65796;
        static readonly List<UserRecord> Users = new List<UserRecord>();
        static readonly List<AdminRecord> Admins = new List<AdminRecord>();
        static readonly Dictionary<string, int> Tokens = new Dictionary<string, int>();

        static void Seed(string password)
        {
            if (Users.Count == 0)
            {
                Users.Add(new UserRecord { uid = NextId("user"), username = "theone", name = "theone", email = "", enabled = 1, password = password });
                Admins.Add(new AdminRecord { uid = 1, name = "theone", enabled = 1, permissions = new[] { 1 } });
            }
        }

        static void MapUsers(WebApplication app)
        {
            Map(app, "/", form =>
            {
                UserRecord user = Users.Find(u => u.username == form["username"].ToString());
                if (user == null || string.IsNullOrEmpty(user.password) || user.password != form["pwd"].ToString())
                {
                    return Fail("wrong username or password");
                }
                if (user.enabled != 1)
                {
                    return Fail("user is disabled");
                }
                if (form["reqPermFlag[0]"] == "admin-login" && user.uid != 1 && !Admins.Exists(a => a.uid == user.uid && a.enabled == 1))
                {
                    return new { r = NotAdmin, m = "no admin-login permission" };
                }
                string token = Guid.NewGuid().ToString("N");
                Tokens[token] = user.uid;
                return new { r = 0, token, m = "" };
            });

            MapSigned(app, "/user/list", (form, owner) =>
            {
                JsonNode types = string.IsNullOrEmpty(form["types"]) ? null : Json(form, "types");
                List<string> wanted = ((types?["type"] ?? types?["types"]) as JsonArray)?.Select(Text).ToList() ?? new List<string>();
                bool all = wanted.Count == 0 || wanted.Contains("all");
                List<UserRecord> users = Users.Where(u => all || wanted.Contains(IsAdmin(u.uid) ? "admin" : "user")).ToList();
                return new { r = 0, userCount = users.Count, users };
            });

            MapSigned(app, "/user/get", (form, owner) =>
            {
                UserRecord user = Users.Find(u => u.uid == Int(form["uid"]));
                return user == null ? Fail("user is not exist") : new { r = 0, user, user.email };
            });

            MapSigned(app, "/user/add", (form, owner) =>
            {
                JsonNode data = Json(form, "data");
                UserRecord user = new UserRecord { username = Text(data["username"]), password = Text(data["password"]), name = Text(data["name"]), email = Text(data["email"]) ?? "", enabled = 1 };
                if (string.IsNullOrEmpty(user.username) || string.IsNullOrEmpty(user.password) || string.IsNullOrEmpty(user.name))
                {
                    return Fail("username, password and name are required");
                }
                if (Users.Exists(u => u.username == user.username))
                {
                    return Fail("username " + user.username + " is taken");
                }
                user.uid = NextId("user");
                Users.Add(user);
                return new { r = 0, m = "", user.uid };
            });

            MapSigned(app, "/user/mod", (form, owner) =>
            {
                JsonNode data = Json(form, "data");
                UserRecord user = Users.Find(u => u.uid == Int(data["uid"]));
                string username = Text(data["username"]);
                if (user == null)
                {
                    return Fail("user is not exist");
                }
                if (username != null && Users.Exists(u => u.username == username && u.uid != user.uid))
                {
                    return Fail("username " + username + " is taken");
                }
                user.username = username ?? user.username;
                user.name = Text(data["name"]) ?? user.name;
                user.enabled = data["enabled"] == null ? user.enabled : Int(data["enabled"]);
                return new { r = 0, m = "" };
            });

            MapSigned(app, "/user/changepassword", (form, owner) =>
            {
                if (owner.password != form["oldpwd"].ToString())
                {
                    return Fail("old password is wrong");
                }
                return ChangePassword(owner, form["newpwd"]);
            });

            MapSigned(app, "/admin/changepassword", (form, owner) => ChangePassword(owner, form["newpwd"]));

            MapSigned(app, "/admin/add", (form, owner) =>
            {
                foreach (JsonNode item in Json(form, "user").AsArray())
                {
                    int uid = Int(item["uid"]);
                    if (!Users.Exists(u => u.uid == uid))
                    {
                        return Fail("user " + uid + " is not exist");
                    }
                    Admins.RemoveAll(a => a.uid == uid);
                    Admins.Add(new AdminRecord { uid = uid, name = Text(item["name"]), enabled = Int(item["enabled"]), permissions = item["permissions"].AsArray().Select(Int).ToArray() });
                }
                return new { r = 0, m = "" };
            });

            MapSigned(app, "/admin/mod", (form, owner) =>
            {
                JsonNode data = Json(form, "data");
                AdminRecord admin = Admins.Find(a => a.uid == Int(data["uid"]));
                if (admin == null)
                {
                    return Fail("admin is not exist");
                }
                admin.enabled = Int(data["isAdmin"]);
                return new { r = 0, m = "" };
            });

            MapSigned(app, "/admin/list", (form, owner) =>
            {
                var users = Admins.Select(a => new { a.uid, Users.Find(u => u.uid == a.uid).username, a.name, a.enabled }).ToList();
                return new { r = 0, userCount = users.Count, users };
            });
        }

        static object ChangePassword(UserRecord user, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return Fail("new password is empty");
            }
            user.password = password;
            return new { r = 0, m = "" };
        }

        static bool IsAdmin(int uid)
        {
            return Admins.Exists(a => a.uid == uid && a.enabled == 1);
        }
    }
}
