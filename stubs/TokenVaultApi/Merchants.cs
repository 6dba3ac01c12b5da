// Stand-in for the backend API that the site calls at the setting IP: departments (merchants).
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TokenVaultApi
{
    public class MerchantRecord
    {
        public int merchant_id { get; set; }
        public string name { get; set; }
        public string name_en { get; set; }
        public string address { get; set; }
        public string country_id { get; set; }
        public string postcode { get; set; }
        public string phone { get; set; }
        public int enabled { get; set; }
        [JsonIgnore]
        public HashSet<int> members { get; } = new HashSet<int>();
    }

    public static partial class Backend
    {
        static readonly List<MerchantRecord> Merchants = new List<MerchantRecord>();

        static void MapMerchants(WebApplication app)
        {
            MapSigned(app, "/merchant/list", (form, owner) =>
            {
                return new { r = 0, count = Merchants.Count(m => m.enabled == 1), merchants = Merchants };
            });
        }
    }
}
