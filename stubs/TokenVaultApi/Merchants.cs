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

        /// <summary>
        /// Sets the fields that the JSON gives; an empty name or one another merchant has is
        /// refused, with the reason given back.
        /// </summary>
        static string SetMerchant(MerchantRecord merchant, JsonNode data)
        {
            string name = Text(data["name"]) ?? merchant.name;
            if (string.IsNullOrEmpty(name))
            {
                return "merchant name is empty";
            }
            if (Merchants.Exists(m => m.name == name && m != merchant))
            {
                return "merchant name " + name + " is taken";
            }
            merchant.name = name;
            merchant.name_en = Text(data["name_en"]) ?? merchant.name_en;
            merchant.address = Text(data["address"]) ?? merchant.address;
            merchant.country_id = Text(data["country_id"]) ?? merchant.country_id;
            merchant.postcode = Text(data["postcode"]) ?? merchant.postcode;
            merchant.phone = Text(data["phone"]) ?? merchant.phone;
            merchant.enabled = data["enabled"] == null ? merchant.enabled : Int(data["enabled"]);
            return null;
        }

        static void MapMerchants(WebApplication app)
        {
            MapSigned(app, "/merchant/list", (form, owner) =>
            {
                return new { r = 0, count = Merchants.Count(m => m.enabled == 1), merchants = Merchants };
            });

            MapSigned(app, "/merchant/get", (form, owner) =>
            {
                MerchantRecord merchant = Merchants.Find(m => m.merchant_id == Int(form["merchant_id"]));
                return merchant == null ? Fail("merchant is not exist") : new { r = 0, merchant };
            });

            MapSigned(app, "/merchant/add", (form, owner) =>
            {
                MerchantRecord merchant = new MerchantRecord { enabled = 1 };
                string refused = SetMerchant(merchant, Json(form, "data"));
                if (refused != null)
                {
                    return Fail(refused);
                }
                merchant.merchant_id = NextId("merchant");
                Merchants.Add(merchant);
                return new { r = 0, m = "", merchant.merchant_id };
            });

            MapSigned(app, "/merchant/mod", (form, owner) =>
            {
                MerchantRecord merchant = Merchants.Find(m => m.merchant_id == Int(form["uid"]));
                string refused = merchant == null ? "merchant is not exist" : SetMerchant(merchant, Json(form, "merchant"));
                return refused == null ? new { r = 0, m = "" } : Fail(refused);
            });

            MapSigned(app, "/merchant/adduser", (form, owner) =>
            {
                foreach (JsonNode item in Json(form, "data").AsArray())
                {
                    int uid = Int(item["user_id"]);
                    MerchantRecord merchant = Merchants.Find(m => m.merchant_id == Int(item["merchant_id"]));
                    if (merchant == null || !Users.Exists(u => u.uid == uid))
                    {
                        return Fail("user or merchant is not exist");
                    }
                    merchant.members.Add(uid);
                }
                return new { r = 0, m = "" };
            });
        }
    }
}
