/*
 * One key and its translated text inside a locale's list.
 */
using System;

namespace MitaLia.Localization
{
    internal class TranslationItem
    {
        public String Key { get; set; }

        public String Value { get; set; }
    }
}
