/*
 * A grave's ZDOID as the text kept in the character's state ("user:id") and back.
 */
using System.Globalization;

namespace Rebirth.Mark
{
    public static class MarkIds
    {
        public static string ToText(ZDOID id) =>
            id.IsNone() ? "" : id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);

        /// <summary>An empty or unreadable text is ZDOID.None.</summary>
        public static ZDOID Parse(string text)
        {
            var parts = (text ?? "").Split(':');
            return parts.Length == 2
                   && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var user)
                   && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                ? new ZDOID(user, id) : ZDOID.None;
        }
    }
}
