/*
 * Turns raw values into display text. ConvertSize picks a conversion from the first marker found
 * in the parameter string, and sends the value to a byte-size helper, a localized label from
 * Translations, or a composite format string. Any exception there yields an empty string. The size
 * helpers divide by powers of 1024 and print at most two decimals; siConvertKBSize and
 * siConvertMBSize also choose and append a localized unit. GetLocalizedDate formats dates in the
 * current thread culture, with a separate pattern-reversing path for Arabic cultures.
 */
using System;
using System.Globalization;
using System.Threading;

using MitaLia.Localization;



namespace MitaLia
{
    class FormatUtil
    {

        /// <summary>
        /// Markers are tested in a fixed order, and the first one contained in the parameter
        /// decides the conversion. A null parameter returns value.ToString(). A null value ends in
        /// the catch, which gives an empty string.
        /// </summary>
        public static object ConvertSize(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                var translations = new Translations();
                var formatString = parameter as string;
                string unit = "";
                if ((formatString != null) && (value != null))
                {
                    // Checked before the other markers, so a parameter holding "siDate" is always
                    // treated as a date composite format, such as "{0:d}".
                    if (formatString.Contains("siDate"))
                    {
                        value = Convert.ToDateTime(value);
                        return String.Format(culture, formatString, value);

                    }
                    else if (formatString.Contains("@M")) //KBtoMB
                    {
                        // "@M" divides by 1024 once and "@N" divides by 1024 twice. The helpers
                        // cast value to string, so a non-string value comes back as an empty
                        // string.
                        return siConvertSizeKB(value);
                    }
                    else if (formatString.Contains("@N")) //KBBtoGB
                    {
                        return siConvertSizeMB(value);
                    }
                    else if (formatString.Contains("@G"))
                    {
                        return siConvertSizeGB(value);
                    }
                    else if (formatString.Contains("@Z"))
                    {
                        return siConvertKBSize(value);
                    }
                    else if (formatString.Contains("@Y"))
                    {
                        return siConvertMBSize(value);
                    }
                    else if (formatString.Contains("@I")) //int
                    {
                        return Convert.ToInt32(value).ToString();
                    }
                    else if (formatString.Contains("@S") )
                    {
                        // For example, "2400" gives "2400" plus a space and the GLB_Mhz label,
                        // while "1", "0" or an empty value gives "". Non-numeric text throws and
                        // ends as "".
                        if (!String.IsNullOrEmpty((string)value) && Convert.ToInt32((string)value) > 1)
                        {
                            unit = (string)value + " " + translations.GetTranslationFromKey("GLB_Mhz");
                        }

                        return unit;
                    }
                    else if (formatString.Contains("@D")) //disk
                    {
                        // The value is treated as zero-based, so 0 is shown as the STG_Disks label
                        // followed by " 1".
                        int diskNumber = Convert.ToInt32(value) + 1;
                        return translations.GetTranslationFromKey("STG_Disks") +" "+ diskNumber.ToString();
                    }
                    else if (formatString.Contains("@F")) //disk
                    {
                        // An empty value shows the TS_LocalDsk label, and any other text is
                        // wrapped in parentheses, so "C:" becomes "(C:)".
                        if (String.IsNullOrEmpty((string)value))
                        {
                            return translations.GetTranslationFromKey("TS_LocalDsk");
                        }
                        else
                        {
                            return "(" + (string)value + ")";
                        }
                    }
                    else if (value.ToString().Length > 0)
                    {

                        // Any other parameter is used as a composite format over the value
                        // converted to double. For example, "{0:N1}" applied to "3.14159" gives
                        // "3.1" in the given culture.
                        value = Convert.ToDouble(value);
                        return String.Format(culture, formatString, value);
                    }
                    else
                    {
                        return "";
                    }
                }
                return value.ToString();


            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Takes a byte count in a string. The thresholds are decimal but the division is by 1024.
        /// For example, "2048" becomes "2" with the KB label, and "5000000" becomes
        /// 5000000/1048576, shown as "4.77" with the MB label. Zero or empty input gives "0" with
        /// the MB label.
        /// </summary>
        static string siConvertKBSize(object objSize)
        {
            string sSize = (string)objSize;
            if (sSize != null && sSize.Length > 0)
            {
                double value = Convert.ToDouble(sSize);
                if (value == 0)
                {
                    return "0" + Translations.Instance.GetTranslationFromKey("GLB_MB");
                }
                else if (value < 1000000)
                {
                    return siConvertSizeKB(objSize) + Translations.Instance.GetTranslationFromKey("GLB_KB");
                }
                else if (value < 1000000000)
                {
                    return siConvertSizeMB(objSize) + Translations.Instance.GetTranslationFromKey("GLB_MB");
                }
                else
                {
                    return siConvertSizeGB(objSize) + Translations.Instance.GetTranslationFromKey("GLB_GB");
                }
            }
            else
            {
                return "0" + Translations.Instance.GetTranslationFromKey("GLB_MB");
            }
        }

        static string siConvertMBSize(object objSize)
        {
            string sSize = (string)objSize;
            if (sSize != null && sSize.Length > 0)
            {
                double value = Convert.ToDouble(sSize);
                // Values below 1000 are printed unchanged with the KB label. "1500" becomes
                // 1500/1024, shown as "1.46" with the MB label, and values from 1000000 up are
                // divided by 1024 twice with the GB label.
                if (value < 1000)
                {
                   
                    return value.ToString("0.##") + Translations.Instance.GetTranslationFromKey("GLB_KB");
                }
                else if (value < 1000000)
                {
                    value = value / 1024;
                    return value.ToString("0.##") + Translations.Instance.GetTranslationFromKey("GLB_MB");
                }
                else
                {
                    value = value / 1024 / 1024;
                    return value.ToString("0.##") + Translations.Instance.GetTranslationFromKey("GLB_GB");
                }

            }
            else
            {
                return "0" + Translations.Instance.GetTranslationFromKey("GLB_MB");
            }
        }

        /// <summary>
        /// The "0.##" format drops trailing zeros, so "1536" gives "1.5" and "1024" gives "1".
        /// </summary>
        static string siConvertSizeKB(object objSize)
        {
            try
            {
                string sSize = (string)objSize;
                if (sSize != null && sSize.Length > 0)
                {
                    double value = Convert.ToDouble(sSize) / 1024;
                    return value.ToString("0.##");
                }
                else
                    return "";
            }
            catch
            {
                return "";
            }
        }

        static string siConvertSizeMB(object objSize)
        {
            try
            {
                string sSize = (string)objSize;
                if (sSize != null && sSize.Length > 0)
                {
                    double value = Convert.ToDouble(sSize) / (1024);
                    value = value / 1024;
                    return value.ToString("0.##");
                }
                else
                    return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Empty input returns null here, whereas the sibling helpers return "". The divisor
        /// 1024*1024*1024 still fits in an int before widening, so "1073741824" gives "1".
        /// </summary>
        static string siConvertSizeGB(object objSize)
        {
            try
            {
                string sSize = (string)objSize;
                if (string.IsNullOrEmpty(sSize))
                {
                    return null;
                }
                double unit = 1024 * 1024 * 1024;
                double value = Convert.ToDouble(sSize) / unit;
                return value.ToString("0.##");
            }
            catch
            {
                return "";
            }
        }


        #region GetLocalizedDate
        /// <summary>
        /// Get localized date and time format string
        /// </summary>
        /// <param name="dt">Date and time</param>
        /// <param name="isShortDatePattern">if true, then we ignore time part and just return date part</param>
        /// <returns>Formated date and time string</returns>
        public static string GetLocalizedDate(DateTime dt, bool isShortDatePattern, bool isSpecialDate)
        {
            
            // result stays null and is returned only from the catch, so a formatting failure
            // yields null. A culture counts as Arabic when its name starts with "ar".
            string result = null;
            CultureInfo currentCultureInfo = Thread.CurrentThread.CurrentCulture;
            bool isArabic = currentCultureInfo.ToString().StartsWith("ar");
            try
            {
                if (isArabic)
                {
                    string time = dt.ToShortTimeString();
                    string arabicDatePattern = currentCultureInfo.DateTimeFormat.ShortDatePattern;
                    // The pattern text is reversed character by character unless it is a special
                    // date without "/". For example, "dd/MM/yyyy" becomes "yyyy/MM/dd". The time
                    // part always comes from the culture's short time string.
                    if (!isSpecialDate || arabicDatePattern.Contains("/"))
                    {
                        char[] charArray = arabicDatePattern.ToCharArray();
                        Array.Reverse(charArray);
                        arabicDatePattern = new string(charArray);
                    }

                    if (isShortDatePattern)
                    {
                        return dt.Date.ToString(arabicDatePattern);
                    }
                    else
                    {
                        return dt.Date.ToString(arabicDatePattern) + " " + time;
                    }
                }
                else
                {
                    // Builds a culture without user overrides and then copies in the current
                    // culture's short date and time patterns. The "d" format gives the date only,
                    // and "g" gives the short date plus short time.
                    DateTimeFormatInfo dateTimeInfo = new CultureInfo(currentCultureInfo.Name, false).DateTimeFormat;
                    dateTimeInfo.ShortDatePattern = currentCultureInfo.DateTimeFormat.ShortDatePattern;
                    dateTimeInfo.ShortTimePattern = currentCultureInfo.DateTimeFormat.ShortTimePattern;
                    if (isShortDatePattern)
                    {
                        return dt.Date.ToString("d", dateTimeInfo);
                    }
                    else
                    {
                        return dt.ToString("g", dateTimeInfo);
                    }
                }
            }
            catch { 
                return result;
            }
        }
        #endregion GetLocalizedDate
    }
}
