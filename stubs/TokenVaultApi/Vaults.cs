// Stand-in for the backend API that the site calls at the setting IP: token vaults.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TokenVaultApi
{
    public class VaultRecord
    {
        public int vault_id { get; set; }
        public int merchant_id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public int type { get; set; }
        public string created { get; set; }
        public int enabled { get; set; }
        public int tokenCount => entries.Count;
        public int userCount => access.Count;
        [JsonIgnore]
        public List<JsonObject> entries { get; } = new List<JsonObject>();
        [JsonIgnore]
        public List<AccessRecord> access { get; } = new List<AccessRecord>();
    }

    public class AccessRecord
    {
        public int id { get; set; }
        public int user_id { get; set; }
        public int access_code { get; set; }
        public int enabled { get; set; }
    }

    public static partial class Backend
    {
        static readonly List<VaultRecord> Vaults = new List<VaultRecord>();

        static void MapVaults(WebApplication app)
        {
            Map(app, "/tsp/merchant/vault/list", form =>
            {
                return new { r = 0, count = Vaults.Count(v => v.enabled == 1) };
            });

            Map(app, "/v2/vault/get", form =>
            {
                int merchantId = Int(form["Merchant_id"]);
                if (string.IsNullOrEmpty(form["id"]))
                {
                    return new { r = 0, info = Vaults.Where(v => v.merchant_id == merchantId).ToList() };
                }
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["id"]) && v.merchant_id == merchantId);
                if (vault == null)
                {
                    return Fail("vault is not of this merchant");
                }
                switch (form["info"].ToString())
                {
                    case "INFO":
                        return new { r = 0, info = new[] { vault } };
                    default:
                        return Fail("unknown info");
                }
            });
        }
    }
}
