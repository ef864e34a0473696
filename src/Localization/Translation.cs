/*
 * One locale's entry in the translation JSON: its locale name and key-value list.
 */
using System;
using System.Collections.Generic;

namespace MitaLia.Localization
{
    internal class Translation
    {
        public String Locale { get; set; }

        public List<TranslationItem> Content { get; set; }
    }
}
