/*
 * Models a login reply: LoginResponse carries the access and refresh strings, an optional lifetime
 * and a UserInfo, which nests the user's License. Property names are written in the JSON's own
 * snake_case, so a serializer with default naming can map keys to them without renaming.
 */
using System.Text.Json.Serialization;

public class LoginResponse {
    public string access { get; set; }
    public string refresh { get; set; }
    /// <summary>
    /// Nullable, so a reply without a lifetime leaves this null rather than zero.
    /// </summary>
    public int? lifetime { get; set; }
    public UserInfo user { get; set; }
}

public class UserInfo {
    public int id { get; set; }
    public string username { get; set; }
    public string nathlink { get; set; }
    public string email { get; set; }
    public string first_name { get; set; }
    public string forename { get; set; }
    public string last_name { get; set; }
    public string profile_picture { get; set; }
    public License license { get; set; }
    public string role { get; set; }
    public string user_type { get; set; }
    public bool email_verified { get; set; }
    public string country_code { get; set; }
    public string telephone_number { get; set; }
    public bool is_verified { get; set; }
    /// <summary>
    /// Null when the reply omits this field or sends null.
    /// </summary>
    public DateTime? verified_at { get; set; }
    public bool obrilia_terms_accepted { get; set; }
    public bool privacy_policy_accepted { get; set; }
    public bool marketing_consent { get; set; }
    public DateTime? date_of_birth { get; set; }
    public int used_memory { get; set; }
}

public class License {
    public int id { get; set; }
    /// <summary>
    /// Marked required, so code that builds a License with an object initializer must set it.
    /// </summary>
    public required string name { get; set; }
    public string? description { get; set; }
    public int max_contacts { get; set; }
    public string? currency { get; set; }
    /// <summary>
    /// Held as text rather than a number, next to a separate currency string.
    /// </summary>
    public string? price{ get; set; }
    public bool is_active { get; set; }
    public int max_storage_mb { get; set; }
    public int max_devices { get; set; }
    public bool dde_access { get; set; }
    public bool password_dde_encrypted { get; set; }
    public string tcp_priority { get; set; }
    public int api_keys_limit { get; set; }
}
