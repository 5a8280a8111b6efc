/*
 * Reads and writes string values under one fixed per-user registry subkey, turning failures into
 * null or false instead of exceptions.
 */
using Microsoft.Win32;

namespace AlveTro.Helper
{
    public static class RegistryHelper
    {
        const string subKey = "SOFTWARE\\ExcelImporter";

        /// <summary>
        /// If the subkey is missing, the default is returned, or null when the default is empty. If
        /// the subkey exists but the value is missing, a non-empty default is returned, otherwise
        /// null.
        /// </summary>
        public static string? GetValue(string keyName, string defaultValue = "")
        {
            try
            {
                RegistryKey? rk = Registry.CurrentUser.OpenSubKey(subKey);
                if (rk != null)
                {
                    object? key = rk.GetValue(keyName);
                    rk.Close();
                    if (key is null && !string.IsNullOrEmpty(defaultValue))
                    {
                        return defaultValue;
                    }

                    return key?.ToString();
                }
                else
                {
                    // Throwing here lands in the catch below, so this path also returns null.
                    if (string.IsNullOrEmpty(defaultValue)) throw new KeyNotFoundException();

                    return defaultValue;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool SetValue(string keyName, string value)
        {
            try
            {
                // CreateSubKey opens the subkey or creates it if absent, so the first write also
                // creates it.
                var rk = Registry.CurrentUser.CreateSubKey(subKey);
                rk.SetValue(keyName, value);
                rk.Close();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
