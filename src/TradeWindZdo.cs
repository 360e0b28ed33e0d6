/*
 * Converts a ZDOID to "UserID:ID" text and back.
 */
namespace TradeWind
{
    public static class TradeWindZdo
    {
        public static string ToString(ZDOID id)
        {
            return id.UserID + ":" + id.ID;
        }

        /// <summary>
        /// Returns ZDOID.None for null or empty text, anything but exactly two colon-separated
        /// parts, or parts that fail to parse; "12:34" gives ZDOID(12, 34), "12:34:5" gives None.
        /// </summary>
        public static ZDOID FromString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return ZDOID.None;
            }
            var parts = text.Split(':');
            if (parts.Length != 2)
            {
                return ZDOID.None;
            }
            long user;
            uint id;
            if (!long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out id))
            {
                return ZDOID.None;
            }
            return new ZDOID(user, id);
        }

        public static ZDOID None => ZDOID.None;
    }
}
