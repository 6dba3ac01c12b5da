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
        [JsonIgnore]
        public List<FieldRecord> fields { get; } = new List<FieldRecord>();
    }

    public class FieldRecord
    {
        public int id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public string format_exp { get; set; }
        public int enabled { get; set; }
        [JsonIgnore]
        public List<MaskRecord> masks { get; } = new List<MaskRecord>();
        [JsonIgnore]
        public List<FieldUserRecord> users { get; } = new List<FieldUserRecord>();
    }

    public class MaskRecord
    {
        public int id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public string setting { get; set; }
        public int isunique { get; set; }
    }

    /// <summary>
    /// A user of a field; id is the user's uid.
    /// </summary>
    public class FieldUserRecord
    {
        public int id { get; set; }
        public int allow_decrypt { get; set; }
        public int allow_new { get; set; }
        public int allow_update { get; set; }
        public int allow_del { get; set; }
        public List<int> masks { get; set; }
        public int default_mask_id { get; set; }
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

        /// <summary>
        /// Runs each item of the JSON array on its own and gives back the message of each that failed.
        /// </summary>
        static List<string> Failures(JsonNode data, Func<JsonNode, string> change)
        {
            return data.AsArray().Select(change).Where(m => m != null).ToList();
        }

        /// <summary>
        /// Runs the items as Failures does: r is 0, with failInfo listing the message of each item
        /// that failed, or no failInfo when all passed.
        /// </summary>
        static object Batch(JsonNode data, Func<JsonNode, string> change)
        {
            List<string> failInfo = Failures(data, change);
            return failInfo.Count == 0 ? new { r = 0 } : new { r = 0, failInfo };
        }

        /// <summary>
        /// A flag that may come as true/false, as a number or as a string.
        /// </summary>
        static int Flag(JsonNode node)
        {
            return node is JsonValue value && value.TryGetValue(out bool flag) ? (flag ? 1 : 0) : Int(node);
        }

        static string ChangeMask(VaultRecord vault, JsonNode item)
        {
            if (Text(item["act"]) == "DEL")
            {
                int id = Int(item["id"]);
                FieldRecord owner = vault.fields.Find(f => f.masks.Exists(m => m.id == id));
                if (owner == null)
                {
                    return "mask " + id + " is not exist";
                }
                owner.masks.RemoveAll(m => m.id == id);
                owner.users.ForEach(u => u.masks.Remove(id));
                return null;
            }
            FieldRecord field = vault.fields.Find(f => f.id == Int(item["field_id"]));
            MaskRecord mask = Text(item["act"]) == "MOD" ? field?.masks.Find(m => m.id == Int(item["mask_id"])) : new MaskRecord();
            string name = Text(item["name"]);
            if (mask == null)
            {
                return "field " + item["field_id"] + " or its mask " + item["mask_id"] + " is not exist";
            }
            if (string.IsNullOrEmpty(name) || field.masks.Exists(m => m.name == name && m != mask))
            {
                return "mask name " + name + " is empty or taken";
            }
            mask.name = name;
            mask.type = Int(item["type"]);
            mask.setting = Text(item["setting"]);
            mask.isunique = Int(item["isunique"]);
            if (mask.id == 0)
            {
                mask.id = NextId("mask");
                field.masks.Add(mask);
            }
            return null;
        }

        static string ChangeFieldUser(VaultRecord vault, JsonNode item)
        {
            FieldRecord field = vault.fields.Find(f => f.id == Int(item["field_id"]));
            int uid = Int(item["user_id"]);
            if (field == null || !Users.Exists(u => u.uid == uid))
            {
                return "field " + item["field_id"] + " or user " + uid + " is not exist";
            }
            if (Text(item["act"]) == "DEL")
            {
                return field.users.RemoveAll(u => u.id == uid) == 0 ? "user " + uid + " is not in field " + field.id : null;
            }
            List<int> masks = item["allow_masks"].AsArray().Select(Int).ToList();
            if (field.users.Exists(u => u.id == uid))
            {
                return "user " + uid + " is already in field " + field.id;
            }
            if (!masks.All(id => field.masks.Exists(m => m.id == id)))
            {
                return "a mask is not of field " + field.id;
            }
            field.users.Add(new FieldUserRecord
            {
                id = uid,
                allow_decrypt = Int(item["allow_decrypt"]),
                allow_new = Int(item["allow_new"]),
                allow_update = Int(item["allow_update"]),
                allow_del = Int(item["allow_del"]),
                masks = masks,
                default_mask_id = Int(item["default_mask_id"])
            });
            return null;
        }

        static string ChangeField(VaultRecord vault, JsonNode item)
        {
            if (Text(item["act"]) == "DEL")
            {
                return vault.fields.RemoveAll(f => f.id == Int(item["id"])) == 0 ? "field " + item["id"] + " is not exist" : null;
            }
            string name = Text(item["name"]);
            if (string.IsNullOrEmpty(name) || vault.fields.Exists(f => f.name == name))
            {
                return "field name " + name + " is empty or taken";
            }
            vault.fields.Add(new FieldRecord { id = NextId("field"), name = name, desc = Text(item["desc"]), format_exp = Text(item["format_exp"]), enabled = Flag(item["enabled"]) });
            return null;
        }

        static void MapVaults(WebApplication app)
        {
            Map(app, "/tsp/merchant/vault/list", form =>
            {
                return new { r = 0, count = Vaults.Count(v => v.enabled == 1) };
            });

            MapSigned(app, "/tsp/merchant/vault/add", (form, owner) =>
            {
                JsonNode data = Json(form, "data");
                VaultRecord vault = new VaultRecord { name = Text(data["name"]), desc = Text(data["desc"]) ?? "", merchant_id = Int(data["merchant_id"]), type = 1, enabled = 1 };
                if (string.IsNullOrEmpty(vault.name) || !Merchants.Exists(m => m.merchant_id == vault.merchant_id))
                {
                    return Fail("vault name is empty or the merchant is not exist");
                }
                if (Vaults.Exists(v => v.merchant_id == vault.merchant_id && v.name == vault.name))
                {
                    return Fail("vault name " + vault.name + " is taken");
                }
                vault.vault_id = NextId("vault");
                vault.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Vaults.Add(vault);
                return new { r = 0, m = "", vault.vault_id };
            });

            Map(app, "/v2/vault", form =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["id"]) && v.merchant_id == Int(form["Merchant_id"]));
                if (vault == null)
                {
                    return Fail("vault is not of this merchant");
                }
                JsonNode data = Json(form, "data");
                switch (form["info"].ToString())
                {
                    case "INFO":
                        vault.name = Text(data["name"]) ?? vault.name;
                        vault.desc = Text(data["desc"]) ?? vault.desc;
                        vault.type = data["type"] == null ? vault.type : Int(data["type"]);
                        vault.enabled = data["enabled"] == null ? vault.enabled : Int(data["enabled"]);
                        return new { r = 0, m = "" };
                    case "FIELDS":
                        return Batch(data, item => ChangeField(vault, item));
                    case "MASKS":
                        return Batch(data, item => ChangeMask(vault, item));
                    case "USERS":
                        List<string> failInfo = Failures(data, item => ChangeFieldUser(vault, item));
                        return failInfo.Count == 0 ? new { r = 0 } : new { r = Failed, m = string.Join(", ", failInfo), failInfo };
                    default:
                        return Fail("unknown info");
                }
            });

            Map(app, "/v2/vault/entry/backup", form =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["vault_id"]) && v.merchant_id == Int(form["merchant_id"]));
                return vault == null ? Fail("vault is not of this merchant") : new { r = 0, d = vault.entries };
            });

            Map(app, "/v2/vault/entry/restitute", form =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["vault_id"]) && v.merchant_id == Int(form["merchant_id"]));
                if (vault == null)
                {
                    return Fail("vault is not of this merchant");
                }
                List<string> error = new List<string>();
                foreach (JsonNode entry in Json(form, "data").AsArray())
                {
                    string token = (entry as JsonObject)?["token"] is JsonValue value && value.TryGetValue(out string text) ? text : null;
                    if (string.IsNullOrEmpty(token) || vault.entries.Exists(e => Text(e["token"]) == token))
                    {
                        error.Add("entry not restored, its token is empty or already in the vault: " + entry?.ToJsonString());
                        continue;
                    }
                    vault.entries.Add((JsonObject)entry.DeepClone());
                }
                return new { r = 0, error };
            });

            MapSigned(app, "/merchant/vault/access/get", (form, owner) =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["vault_id"]) && v.merchant_id == Int(form["merchant_id"]));
                return vault == null ? Fail("vault is not of this merchant") : new { r = 0, data = vault.access };
            });

            MapSigned(app, "/merchant/vault/access", (form, owner) =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["vault_id"]) && v.merchant_id == Int(form["merchant_id"]));
                int uid = Int(form["user_id"]);
                if (vault == null || !Users.Exists(u => u.uid == uid))
                {
                    return FailInfo("vault or user " + uid + " is not exist");
                }
                if (vault.access.Exists(a => a.user_id == uid))
                {
                    return FailInfo("user " + uid + " already has access to this vault");
                }
                vault.access.Add(new AccessRecord { id = NextId("access"), user_id = uid, access_code = Int(form["access_code"]), enabled = 1 });
                return new { r = 0, m = "" };
            });

            MapSigned(app, "/merchant/vault/access", (form, owner) =>
            {
                VaultRecord vault = Vaults.Find(v => v.vault_id == Int(form["vault_id"]) && v.merchant_id == Int(form["merchant_id"]));
                AccessRecord access = vault?.access.Find(a => a.id == Int(form["id"]));
                if (access == null)
                {
                    return FailInfo("access record " + form["id"] + " is not exist");
                }
                access.access_code = Int(form["access_code"]);
                access.enabled = Int(form["enabled"]);
                return new { r = 0, m = "" };
            }, "PUT");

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
                    case "FIELDS":
                        return new { r = 0, vault.fields };
                    case "MASKS":
                        return new { r = 0, fields = vault.fields.Select(f => new { f.id, f.name, f.masks }) };
                    case "USERS":
                        return new { r = 0, fields = vault.fields.Select(f => new { f.id, f.name, f.users }) };
                    default:
                        return Fail("unknown info");
                }
            });
        }
    }
}
