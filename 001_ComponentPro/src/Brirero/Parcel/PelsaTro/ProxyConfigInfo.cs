using System;
using Microsoft.Win32;

namespace Brirero.Parcel.PelsaTro
{
    /// <summary>
    /// The proxy settings the host program keeps for its plug-ins, in the registry key
    /// HKEY_CURRENT_USER\Software\Brirero\Parcel\Proxy: UseProxy (DWORD 0/1), ProxyAddress (string),
    /// ProxyPort (DWORD), ProxyUser (string), ProxyPass (binary, the bytes DataProtector.protect_string
    /// returns) and ProxyType (DWORD, 0 = HTTP, 1 = SOCKS5). With no key, no proxy is used.
    /// </summary>
    internal class ProxyConfigInfo
    {
        private const string REG_KEY = @"Software\Brirero\Parcel\Proxy";

        public enum enumProxyType
        {
            HTTP = 0,
            SOCKS5 = 1
        }

        public bool UseProxy { get; private set; }
        public string ProxyAddress { get; private set; } = string.Empty;
        public ushort ProxyPort { get; private set; }
        public string ProxyUser { get; private set; } = string.Empty;
        public string ProxyPass { get; private set; } = string.Empty;
        public enumProxyType ProxyType { get; private set; }

        public void Load()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_KEY))
            {
                if (key == null)
                {
                    UseProxy = false;
                    return;
                }

                UseProxy = Convert.ToInt32(key.GetValue("UseProxy", 0)) != 0;
                ProxyAddress = Convert.ToString(key.GetValue("ProxyAddress", string.Empty));
                ProxyPort = Convert.ToUInt16(key.GetValue("ProxyPort", 0));
                ProxyUser = Convert.ToString(key.GetValue("ProxyUser", string.Empty));
                ProxyType = (enumProxyType)Convert.ToInt32(key.GetValue("ProxyType", 0));
                // The password is stored only in its protected form.
                byte[] pass = key.GetValue("ProxyPass") as byte[];
                ProxyPass = (pass != null && pass.Length > 0) ? DataProtector.unprotect_string(pass) : string.Empty;
            }
        }
    }
}
