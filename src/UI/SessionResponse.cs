/*
 * Holds the session JSON returned by the server; its field names match the JSON keys.
 */
namespace UI
{
    public class SessionResponse
    {
        public string session;
        public string jwt_token;
        public string user_name;
        public string user_email;
        public long max_units;
        public long units_remaining;
        public string[] owned_products;

        [System.Obsolete]
        public bool has_duplicate_login;

        /// <summary>
        /// These keep their empty-string defaults when the JSON lacks these keys.
        /// </summary>
        public string discord_user_name = "";
        public string discord_id = "";
    }
}
