using System;
using Microsoft.Win32;

namespace _3dSolarSystemUpdaterN
{
    class Version
    {
        public static Single VersionContent
        {
            get
            {
                string hkey = @"HKEY_CURRENT_USER";
                string key = @"SOFTWARE\AllaDex\3dSolarSystem";
                string hkeypath = hkey + @"\" + key;

                // GetValue gives null, not the default, when the key itself is missing (nothing installed).
                int majorVersion = (int)(Registry.GetValue(hkeypath, @"MajorVersion", 0) ?? 0);
                int minorVersion = (int)(Registry.GetValue(hkeypath, @"MinorVersion", 0) ?? 0);

                return majorVersion + minorVersion / 10000.0f;
            }
        }
    }
}
