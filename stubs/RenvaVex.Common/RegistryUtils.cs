// Working replacement for the registry helpers of the maker's common library, on the real
// Microsoft.Win32.Registry (under Mono, HKEY_CURRENT_USER lives in ~/.mono/registry).
using Microsoft.Win32;

namespace RenvaVex.Common
{
    public static class RegistryUtils
    {
        /// <summary>
        /// The value under HKEY_CURRENT_USER\KeyPath as a string; "" when the key or value is missing.
        /// </summary>
        public static string LoadCU(string KeyPath, string ValueName)
        {
            using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                object Value = (Key == null) ? null : Key.GetValue(ValueName);
                return (Value == null) ? "" : Value.ToString();
            }
        }

        public static void DeleteValueCU(string KeyPath, string ValueName)
        {
            using (RegistryKey Key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
            {
                if (Key != null)
                    Key.DeleteValue(ValueName, false);
            }
        }
    }
}
