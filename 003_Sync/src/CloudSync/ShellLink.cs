using System.Runtime.InteropServices;

namespace CloudSync
{
    static partial class ShellRegistration
    {
        /// <summary>
        /// The shell's link object (CLSID_ShellLink), used through IShortcutLink and IPersistFile.
        /// </summary>
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] sealed class ShellLink { }
    }
}
