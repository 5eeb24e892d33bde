using Mitevel.Patterns;

namespace Mitevel.Collections
{
    public static class LocExtensions
    {
        /// <summary>
        /// The localized text of the key made of this prefix and the id, e.g. "synapseName_" and
        /// "Bleed" read "synapseName_Bleed".
        /// </summary>
        public static string GetLoc(this string prefix, string id)
        {
            return Singleton<LocUtility>.Instance.GetLocStringText(prefix + id);
        }
    }
}
