/*
 * Reads the embedded translation JSON once through a lazy singleton and keeps the entry whose
 * locale equals SharedCommon.Locale. Lookups return an empty string when no entry matched or the
 * key is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace MitaLia.Localization
{
    internal class Translations
    {
        private static Translation _translation;

        private static readonly Lazy<Translations> lazy = new Lazy<Translations>(() => new Translations());

        public Translations()
        {
            // Line breaks are stripped and everything before the first "[" is cut, so only the
            // JSON array is deserialized.
            string json = Encoding.UTF8.GetString(Resource.Translation).Replace("\r\n", String.Empty);
            json = json.Substring(json.IndexOf("["));
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The locale is read on first construction, so SharedCommon.Locale must be set before
            // Instance is first used. No match leaves _translation null.
            _translation = serializer.Deserialize<List<Translation>>(json).Find(o => o.Locale == SharedCommon.Locale);
        }

        internal static Translations Instance
        {
            get { return lazy.Value; }
        }

        internal string GetTranslationFromKey(string key)
        {
            if (_translation != null)
            {
                TranslationItem item = _translation.Content.Find(o => o.Key == key);
                return item != null ? item.Value : String.Empty;
            }
            return String.Empty;
        }
    }
}
