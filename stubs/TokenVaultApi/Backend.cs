// Stand-in for the backend API that the site calls at the setting IP (see README.md and the
// contract in shared/backend-api.md): a small ASP.NET Core app that keeps all state in memory.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TokenVaultApi
{
    public static partial class Backend
    {
        public const int BadToken = 0x10001;
        public const int Failed = 1;
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions();
        static readonly object Gate = new object();
        static readonly Dictionary<string, int> LastIds = new Dictionary<string, int>();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Builds the stand-in on http://127.0.0.1:5080 unless --urls says otherwise.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            }
            WebApplication app = builder.Build();
            lock (Gate)
            {
                Seed(app.Configuration["TheonePassword"]);
            }
            MapUsers(app);
            MapMerchants(app);
            MapVaults(app);
            MapLicence(app);
            MapKeys(app);
            return app;
        }

        static int NextId(string kind)
        {
            LastIds[kind] = LastIds.GetValueOrDefault(kind) + 1;
            return LastIds[kind];
        }

        /// <summary>
        /// Maps one endpoint: reads the form, runs the handler under the one lock and answers its
        /// object as JSON; a field that is not the JSON or number asked for answers r nonzero.
        /// </summary>
        static void Map(WebApplication app, string path, Func<IFormCollection, object> handle, string method = "POST")
        {
            app.MapMethods(path, new[] { method }, async (HttpContext context) =>
            {
                IFormCollection form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : FormCollection.Empty;
                object answer;
                try
                {
                    lock (Gate)
                    {
                        answer = handle(form);
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidOperationException || ex is NullReferenceException)
                {
                    answer = Fail("bad request: " + ex.Message);
                }
                return Results.Json(answer, JsonOptions);
            });
        }

        /// <summary>
        /// Maps an endpoint that needs the token of a signed-in user.
        /// </summary>
        static void MapSigned(WebApplication app, string path, Func<IFormCollection, UserRecord, object> handle, string method = "POST")
        {
            Map(app, path, form =>
            {
                UserRecord owner = Tokens.TryGetValue(form["token"].ToString(), out int uid) ? Users.Find(u => u.uid == uid) : null;
                return owner == null ? Fail("token is missing or unknown", BadToken) : handle(form, owner);
            }, method);
        }

        static object Fail(string message, int code = Failed)
        {
            return new { r = code, m = message };
        }

        static object FailInfo(string message)
        {
            return new { r = Failed, m = message, failInfo = new[] { message } };
        }

        static JsonNode Json(IFormCollection form, string name)
        {
            return JsonNode.Parse(form[name].ToString());
        }

        static int Int(string text)
        {
            return int.Parse(text);
        }

        /// <summary>
        /// A JSON member as a whole number, whether it came as a number or as a string.
        /// </summary>
        static int Int(JsonNode node)
        {
            return node is JsonValue value && value.TryGetValue(out int number) ? number : int.Parse(node.ToString());
        }

        static string Text(JsonNode node)
        {
            return node?.ToString();
        }
    }
}
