// Stand-in for the backend API that the site calls at the setting IP: encryption keys, made from
// two hex parts by XOR.
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TokenVaultApi
{
    public class KeyRecord
    {
        public int id { get; set; }
        public string name { get; set; }
        public int active { get; set; }
        public int del { get; set; }
        [JsonIgnore]
        public byte[] material { get; set; }
    }

    public static partial class Backend
    {
        static readonly List<KeyRecord> Keys = new List<KeyRecord>();
        static string[] PendingParts;

        static void MapKeys(WebApplication app)
        {
            Map(app, "/security/key/list", form => new { r = 0, d = Keys });

            Map(app, "/security/key/generate", form =>
            {
                string[] parts = string.IsNullOrEmpty(form["QRData"])
                    ? new[] { Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) }
                    : form["QRData"].ToString().Trim('[', ']').Split(',').Select(p => p.Trim()).ToArray();
                if (parts.Length != 2 || parts[0].Length != parts[1].Length || parts.Any(p => p.Length == 0 || p.Length % 2 != 0 || !p.All(Uri.IsHexDigit)))
                {
                    return Fail("QRData must be two hex parts of equal length");
                }
                PendingParts = parts;
                return new { r = 0, QRData = parts };
            });

            Map(app, "/security/key/combine", form =>
            {
                string name = form["name"];
                if (PendingParts == null)
                {
                    return Fail("no key parts were generated");
                }
                if (string.IsNullOrEmpty(name) || Keys.Exists(k => k.name == name))
                {
                    return Fail("key name is empty or taken");
                }
                byte[] first = Convert.FromHexString(PendingParts[0]);
                byte[] second = Convert.FromHexString(PendingParts[1]);
                PendingParts = null;
                Keys.Add(new KeyRecord { id = NextId("key"), name = name, active = 0, del = 1, material = first.Select((b, i) => (byte)(b ^ second[i])).ToArray() });
                return new { r = 0, m = "" };
            });

            Map(app, "/security/key", form =>
            {
                KeyRecord key = Keys.Find(k => k.id == Int(form["id"]));
                if (key == null)
                {
                    return Fail("key is not exist");
                }
                key.name = string.IsNullOrEmpty(form["name"]) ? key.name : form["name"].ToString();
                key.active = string.IsNullOrEmpty(form["active"]) ? key.active : Int(form["active"]);
                key.del = string.IsNullOrEmpty(form["del"]) ? key.del : Int(form["del"]);
                return new { r = 0, m = "" };
            }, "PUT");
        }
    }
}
