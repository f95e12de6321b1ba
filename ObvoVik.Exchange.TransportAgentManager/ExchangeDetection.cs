/*
 * Works out which Exchange Server version is installed by reading setup values under
 * HKEY_LOCAL_MACHINE. GetExchangeServerVersion tries the versions newest first: 2019, 2016 and
 * 2013 from the shared v15 Setup key filtered by major and minor, then the 2010 and 2007 keys with
 * no filter, and finally the 2003 key under Wow6432Node. GetVersion joins four registry numbers
 * into a dotted version string, while IsVersion2003 uses its own two values. Registry errors are
 * swallowed, so a failed probe simply returns false with a null version string.
 */
using Microsoft.Win32;
using System;

namespace ObvoVik.Exchange.TransportAgentManager
{

    /// <summary>
    /// Manage the installed exchange version
    /// </summary>
    static class ExchangeDetection
    {
        //Registry entries
        private const string Hklm = @"HKEY_LOCAL_MACHINE\";

        //Registry folder
        private const string KeyExchange32 = (Hklm + @"SOFTWARE\Wow6432Node\Microsoft\Exchange\");
        private const string KeyExchangeSetup2003 = (Hklm + @"SOFTWARE\Wow6432Node\Microsoft\Exchange\Setup");

        //Registry values
        private const string ValueExchangeServerAdminVersion = "ExchangeServerAdmin Version";
        private const string ValueCurrentBuild = "CurrentBuild"; //for 2003 version only

        //Registry folder
        private const string KeyMicrosoft = (Hklm + @"SOFTWARE\Microsoft\");
        private const string KeyExchangeServer = (Hklm + @"SOFTWARE\Microsoft\ExchangeServer\");

        //   <------------------------------
        //   Version  | Main ver | Build ver
        //   <------------------------------
        //   2007     | 8.0      | 8.0.x.x 
        //   <------------------------------
        //   2010     | 14.0     | 14.0.x.x    
        //   <------------------------------
        //   2013     | 15.0     | 15.0.x.x
        //   <------------------------------
        //   2016     | 15.1     | 15.1.x.x
        //   <------------------------------
        //   2019     | 15.2     | 15.2.x.x

        //Registry folder
        private const string KeyExchangeSetup2007 = (Hklm + @"SOFTWARE\Microsoft\Exchange\v8.0\Setup");
        private const string KeyExchangeServerSetup2010 = (Hklm + @"SOFTWARE\Microsoft\ExchangeServer\v14\Setup");
        /// <summary>
        /// Shared by the 2013, 2016 and 2019 probes, which tell those versions apart only by
        /// MsiProductMinor being 0, 1 or 2 with MsiProductMajor 15.
        /// </summary>
        private const string KeyExchangeServerSetup2013To2019 = (Hklm + @"SOFTWARE\Microsoft\ExchangeServer\v15\Setup");

        //Registry values
        private const string ValueVersionMajor = "MsiProductMajor";
        private const string ValueVersionMinor = "MsiProductMinor";
        private const string ValueBuildMajor = "MsiBuildMajor";
        private const string ValueBuildMinor = "MsiBuildMinor";

        /// <summary>
        /// Detects 2003 by an admin version of 65 and, when CurrentBuild is present, appends build
        /// details; the result is true even if CurrentBuild is missing, leaving "6.5".
        /// </summary>
        private static bool IsVersion2003(out string versionNumber)
        {
            versionNumber = null;
            bool res = false;

            try
            {
                // Registry.GetValue returns the -1 default when the value is absent but null when
                // the key is absent; the int cast then throws and the catch turns that into false,
                // as it does for a value that is not a DWORD.
                int adminVersion = (int)Registry.GetValue(KeyExchangeSetup2003, ValueExchangeServerAdminVersion, -1);
                if (65 == adminVersion)
                {
                    res = true;
                    versionNumber = "6.5";

                    int currentBuild = (int)Registry.GetValue(KeyExchangeSetup2003, ValueCurrentBuild, -1);
                    if (-1 != currentBuild)
                    {
                        // The low 16 bits become the third part and the high 16 bits the fourth,
                        // so 0x00031234 gives minor 4660 and build 3, producing "6.5.4660.3".
                        int minor = (currentBuild & 0x0000ffff);
                        int build = (currentBuild >> 16);
                        versionNumber = "6.5." + minor.ToString() + "." + build.ToString();
                    }

                }

            }
            catch (Exception) { }

            return res;
        }

        /// <summary>
        /// Succeeds only when all four Msi values exist and the optional filters match; -1 in
        /// verMajor or verMinor accepts any value. For example, stored values 15, 1, 1497, 2 give
        /// "15.1.1497.2" and true with filter 15,1, but false with filter 15,0.
        /// </summary>
        private static bool GetVersion(string key, out string versionNumber, sbyte verMajor = -1, sbyte verMinor = -1)
        {
            versionNumber = null;
            bool res = false;

            try
            {
                // A missing key yields null and the int cast throws, which the catch below
                // converts into a false result with a null version string.
                int productMajor = (int)Registry.GetValue(key, ValueVersionMajor, -1);
                if (-1 != productMajor)
                {
                    if ((-1 == verMajor) || (verMajor == productMajor))
                    {
                        int productMinor = (int)Registry.GetValue(key, ValueVersionMinor, -1);
                        if (-1 != productMinor)
                        {
                            if ((-1 == verMinor) || (verMinor == productMinor))
                            {
                                int buildMajor = (int)Registry.GetValue(key, ValueBuildMajor, -1);
                                if (-1 != buildMajor)
                                {
                                    int buildMinor = (int)Registry.GetValue(key, ValueBuildMinor, -1);
                                    if (-1 != buildMinor)
                                    {
                                        versionNumber = productMajor.ToString() + "." +
                                            productMinor.ToString() + "." +
                                            buildMajor.ToString() + "." +
                                            buildMinor.ToString();
                                        res = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            return res;
        }
        private static bool IsVersion2007(out string versionNumber)
        {
            // No major or minor filter, so any complete set of Msi values under the v8.0 key
            // counts as 2007.
            return GetVersion(KeyExchangeSetup2007, out versionNumber);
        }

        private static bool IsVersion2010(out string versionNumber)
        {
            // No major or minor filter, so any complete set of Msi values under the v14 key counts
            // as 2010.
            return GetVersion(KeyExchangeServerSetup2010, out versionNumber);
        }

        private static bool IsVersion2013(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 0);
        }

        private static bool IsVersion2016(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 1);
        }  
        
        private static bool IsVersion2019(out string versionNumber)
        {
            return GetVersion(KeyExchangeServerSetup2013To2019, out versionNumber, 15, 2);
        }

        public static ExchangeVersion GetExchangeServerVersion(out string versionNumber)
        {
            ExchangeVersion res = ExchangeVersion.Unknown;

            // Newest versions are tried first so that the first matching probe decides. Every
            // probe writes versionNumber, so a failed probe leaves null before the next one runs.
            if (IsVersion2019(out versionNumber))
            {//2019
                res = ExchangeVersion.v2019;
            }
            else if (IsVersion2016(out versionNumber))
            {//2016
                res = ExchangeVersion.v2016;
            }
            else if (IsVersion2013(out versionNumber))
            {//2013
                res = ExchangeVersion.v2013;
            }
            else if (IsVersion2010(out versionNumber))
            {//2010
                res = ExchangeVersion.v2010;
            }
            else if (IsVersion2007(out versionNumber))
            {//2007
                res = ExchangeVersion.v2007;
            }
            else if (IsVersion2003(out versionNumber))
            {//2003
                res = ExchangeVersion.v2003;
            }
            else
            {//Unknown - some error here
                // When all probes fail, versionNumber is null, because the 2003 probe resets it to
                // null unless it succeeds.
                TraceLog.WriteInConsole(">> Error: MS Exchange version unknown");
            }

            return res;
        }

    }

}
