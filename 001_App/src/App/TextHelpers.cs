/*
 * Normalizes user text, compares web addresses, appends an escaped query value and reads strings
 * from deserialized dictionaries; the helpers do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using App.Text;

namespace App
{
    /// <summary>Text normalization and address helpers.</summary>
    static class TextHelpers
    {
        internal const string BaseUrl = "https://www.product.example/";
        internal const int MaxTextLength = 500000;

        /// <summary>Validates the text as UTF-8, unifies line breaks and spaces and rejects empty results.</summary>
        internal static string NormalizeText(string text)
        {
            // Null text or text longer than 500000 characters is rejected first. The byte count
            // with a throwing UTF-8 encoder then raises an exception for text it cannot encode,
            // such as an unpaired surrogate; the count itself is discarded.
            if (text == null || text.Length > MaxTextLength) throw new ArgumentException(ResourceStrings.CachedText423());
            new UTF8Encoding(false, true).GetByteCount(text);
            string normalized = text.Replace(ResourceStrings.CachedString220(), ResourceStrings.CachedString221()).Replace('\r', '\n').Replace('\u00A0', ' ');
            normalized = Regex.Replace(normalized, ResourceStrings.CachedText424(), "");
            normalized = Regex.Replace(normalized, ResourceStrings.CachedText425(), ResourceStrings.CachedString221());
            normalized = Regex.Replace(normalized, ResourceStrings.CachedText426(), ResourceStrings.CachedText427()).Trim();
            if (normalized.Length == 0) throw new ArgumentException(ResourceStrings.CachedText428());
            return normalized;
        }

        /// <summary>Compares scheme, host, port and path and rejects addresses carrying user information.</summary>
        internal static bool IsSameEndpoint(Uri candidate, Uri expected)
        {
            // The expected address must not be null, while a null candidate simply gives false.
            // Query and fragment are not compared, so addresses that differ only there match.
            return candidate != null
                && candidate.Scheme == expected.Scheme
                && candidate.Host == expected.Host
                && candidate.Port == expected.Port
                && candidate.AbsolutePath == expected.AbsolutePath
                && string.IsNullOrEmpty(candidate.UserInfo);
        }

        internal static Uri AppendQuery(Uri address, string value)
        {
            // The value is percent-escaped, so "a b&c" is appended as a%20b%26c after the
            // separator string.
            return new Uri(address.AbsoluteUri + ResourceStrings.CachedText429() + Uri.EscapeDataString(value));
        }

        internal static string GetStringValue(Dictionary<string, object> values, string key)
        {
            object value;
            // A null dictionary or a missing key gives an empty string, and so does a null value
            // through Convert.ToString. Invariant culture keeps 1.5 as "1.5" in every locale.
            if (values == null || !values.TryGetValue(key, out value)) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
