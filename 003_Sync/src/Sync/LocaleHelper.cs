/*
 * Chooses between Slovak and English text and shows message boxes whose reading direction follows
 * the language. ShowMessage asks IsRtlLanguage about an explicit code or NativeLocale.Current, and
 * IsRtlLanguage looks that code up in NativeLocale.Languages. Language data and text selection
 * live in NativeLocale, and these methods keep no state of their own.
 */
using System;
using System.Globalization;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using GardaTra.Localization;

namespace Sync
{
    internal static class LocaleHelper
    {
        internal static bool Slovak
        {
            // True when the current UI culture's two-letter name equals either of two values from
            // the encoded string table; the culture is read on every get, so later culture changes
            // are seen.
            get { return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == EncodedStringTables.EncodedStringTable.aF() || System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == EncodedStringTables.EncodedStringTable.ei(); }
        }

        internal static string LocalizedText(string sk, string en, string language = null)
        {
            // The lookup is passed to NativeLocale unchanged. The optional language defaults to null.
            return NativeLocale.Text(sk, en, language);
        }

        internal static bool IsRtlLanguage(string code)
        {
            // Normalizes the given code for each entry compared, then returns IsRtl of the first
            // language whose Code equals it.
            return System.Array.Find(NativeLocale.Languages, delegate(NativeLocale.Language item) { return item.Code == NativeLocale.Normalize(code); }).IsRtl;
        }

        internal static DialogResult ShowMessage(System.Windows.Forms.IWin32Window owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1, string code = null)
        {
            // A null code falls back to the current language; right-to-left languages get both
            // RtlReading and RightAlign, others get no options (zero), leaving the default layout.
            System.Windows.Forms.MessageBoxOptions rtlOption = IsRtlLanguage(code ?? NativeLocale.Current) ? System.Windows.Forms.MessageBoxOptions.RtlReading | System.Windows.Forms.MessageBoxOptions.RightAlign : (System.Windows.Forms.MessageBoxOptions)0;
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton, rtlOption);
        }
    }
}
