/*
 * Data shapes for token vaults: vault rows and their list answer, the input for a new vault,
 * per-user access rows, and a vault's fields with their masks and per-user rights. Nothing here
 * has behaviour; flags and codes are plain ints. Field nests both FieldUser and Mask lists, and
 * FieldsResponse returns those fields together with r, m and a list of failure messages.
 */
using System.Collections.Generic;

namespace backstage.Models.TokenVault
{
    public class TokenVault
    {
        public int vault_id { get; set; }
        public int merchant_id { get; set; }
        public string name { get; set; }
        public string desc { get; set; }
        public int type { get; set; }
        public string created { get; set; }
        public int enabled { get; set; }
        public string tokenCount { get; set; }
        public int userCount { get; set; }
    }

    public class TokenVaultResponse
    {
        public int r { get; set; }
        public List<TokenVault> info { get; set; }
    }

    /// <summary>
    /// Only the inputs of a new vault; vault_id, type, created, enabled and both counts are absent.
    /// </summary>
    public class TokenVaultForCreate
    {
        public string name { get; set; }
        public string desc { get; set; }
        public int merchant_id { get; set; }
    }

    public class Permission
    {
        public int id { get; set; }
        public int user_id { get; set; }
        public int access_code { get; set; }
        public int enabled { get; set; }
    }

    public class Field
    {
        public int id { get; set; }
        public string name { get; set; }
        public string format_exp { get; set; }
        public List<FieldUser> users { get; set; }
        /// <summary>
        /// Whole Mask objects, whereas FieldUser.masks holds bare ids.
        /// </summary>
        public List<Mask> masks { get; set; }
    }

    /// <summary>
    /// One user of a field, with the masks it may use.
    /// </summary>
    public class FieldUser
    {
        public int id { get; set; }
        /// <summary>
        /// Mask ids as plain ints, unlike Field.masks, which holds full Mask records.
        /// </summary>
        public List<int> masks { get; set; }
        public string masksText { get; set; }
        public string masksSettingText { get; set; }
        public int allow_decrypt { get; set; }
        public int allow_new { get; set; }
        public int allow_update { get; set; }
        public int allow_del { get; set; }
        public int default_mask_id { get; set; }
    }

    public class Mask
    {
        public int id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public string setting { get; set; }
        public int isunique { get; set; }
    }

    public class FieldsResponse
    {
        public int r { get; set; }
        public string m { get; set; }
        public List<Field> fields { get; set; }
        public List<string> failInfo { get; set; }
    }

    public class FieldForCreate
    {
        public int merchant_id { get; set; }
        public int vault_id { get; set; }
        public string name { get; set; }
        public string format_exp { get; set; }
    }
}
