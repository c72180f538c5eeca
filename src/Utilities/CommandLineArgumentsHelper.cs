/*
 * Reads startup settings from two sources into static properties that the rest of the program
 * reads. The WPF startup arguments are read first, then a space-separated string from a
 * machine-wide registry value, and both pass through one key=value parser. Because the registry
 * pass runs second, a key found there overwrites the same key given on the command line. Each
 * property keeps its default when its key is absent or its value fails to parse. Most numeric keys
 * also keep the default when the value is not positive, and unknown keys and tokens without '='
 * are ignored.
 */
using System.Windows;
using Microsoft.Win32;
using System;

namespace DeploymentTool.Utilities
    //derived from https://msdn.microsoft.com/en-us/library/w3e22w60(v=vs.100).aspx
{
    internal static class CommandLineArgumentsHelper
    {
        /// <summary>
        /// Only a non-empty "ip" value makes this true. For example "ip=" stores an empty string in
        /// Ip, and this stays false.
        /// </summary>
        public static bool IsRemoteConnection => !string.IsNullOrEmpty(Ip);

        /// <summary>
        /// Null until a matching parameter is parsed. The value is stored exactly as given, so it
        /// can be an empty string or contain any characters.
        /// </summary>
        public static string Ip { get; private set; } = null;
        public static string SessionId { get; private set; } = null;
        public static string SessionId2 { get; private set; } = null;

        /// <summary>
        /// The log level falls back to Info when no loglevel key is given or its value names no
        /// enum member.
        /// </summary>
        public static LogLevels LogLevel { get; private set; } = LogLevels.Info;

        /// <summary>
        /// Replaced only by a positive integer. For example "maxupg=0", "maxupg=-3" or "maxupg=abc"
        /// all leave 15.
        /// </summary>
        public static int MaxUpgrades { get; private set; } = 15;

        public static int HttpTimeout { get; private set; } = 25;

        /// <summary>
        /// The setters from here down are internal, so other code in the assembly can overwrite
        /// these values after parsing.
        /// </summary>
        public static int KeepAliveTimer { get; internal set; } = 30;

        public static bool ShowVirtualInterfaces { get; internal set; } = false;

        public static bool AllowLegacyUpgFiles { get; internal set; } = false;

        public static int DvrInfoTimer { get; internal set; } = 60;

        public static int DiscoveryTimer { get; internal set; } = 60;

        public static int DiscoveryTimerOperationInProgress { get; internal set; } = 15;

        public static bool FullControl { get; internal set; } = false;

        public static int SaveTimeoutTimer { get; internal set; } = 1;

        public static int NHysteresis { get; internal set; } = 2;

        public static string OnvifId { get; internal set; } = null;

        /// <summary>
        /// The parser accepts only positive values, so -1 remains exactly when no valid odctimeout
        /// was given. A negative value therefore means the timeout was not set.
        /// </summary>
        public static int OnvifTimeout { get; internal set; } = -1;

        public static string ConfigPage { get; internal set; } = null;

        public static string ConfigDeviceName { get; internal set; } = null;

        public static int ChunkSize { get; internal set; } = 1;

        /// <summary>
        /// Each key is compared against the lowercased parameter name, so the keys must stay
        /// lowercase. For example "LogLevel=Debug" matches "loglevel".
        /// </summary>
        private const string _ipParameterKey = "ip";
        private const string _logLevelKey = "loglevel";
        private const string _sessionIdKey = "sessionid";
        private const string _sessionId2Key = "sessionid2";
        private const string _maxUpgradesKey = "maxupg";
        private const string _httpTimeoutKey = "httptimeout";
        private const string _keepAliveKey = "keepalivetimer";
        private const string _showVirtualInterfacesKey = "showvirtualinterfaces";
        private const string _dvrInfoTimer = "dvrinfotimer";
        private const string _discoveryTimer = "discoverytimer";
        private const string _discoveryTimerOpProg = "discoverytimeropprog";
        private const string _fullControl = "fullcontrol";
        private const string _saveTimeoutTimer = "savetimeout";
        private const string _nHysteresis = "hysteresis";
        private const string _onvifId = "odcid";
        private const string _onvifTimeout = "odctimeout";
        private const string _configPage = "configpage";
        private const string _configDeviceName = "configdevicename";
        private const string _chunkSize = "chunksize";

        /// <summary>
        /// Must run before any of the properties are read, since they hold only defaults until
        /// then. Calling it again re-applies both sources on top of the current values.
        /// </summary>
        public static void ParseCommandLineArguments(StartupEventArgs e)
        {
            //empirically, the e.Args only contains the parameters before the commands
            foreach (var arg in e.Args)
            {
                ParseSingleParameter(arg);
            }

            //this parameters, when given from the registry, cannot contain spaces, since the cannot be quoted.
            var settingsStr = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ZensaLix\DiscoveryBrowser\", "CmdLine", "");
            if (settingsStr != null)
            {
                // Splitting on single spaces means values from this source cannot contain spaces.
                // Doubled spaces produce empty tokens, which have no '=' and are skipped.
                var parameters = settingsStr.Split(' ');
                foreach (var p in parameters)
                {
                    ParseSingleParameter(p);
                }
            }
        }

        private static void ParseSingleParameter(string arg)
        {
            // Only the first '=' splits the token, so "configpage=a=b" gives key "configpage" and
            // value "a=b". Requiring a position above 0 skips tokens with no '=' (-1) and tokens
            // with an empty key ("=x").
            var equalPos = arg.IndexOf('=');
            if (equalPos > 0)
            {
                var key = arg.Substring(0, equalPos);
                var value = arg.Substring(equalPos + 1);
                // Only the key is lowercased; the value keeps its original case.
                switch (key.ToLower())
                {
                    case _ipParameterKey:
                        Ip = value;
                        break;
                    case _logLevelKey:
                        LogLevels llVal;
                        // ignoreCase lets any casing of a member name through. A failed parse
                        // leaves the previous level in place.
                        if (Enum.TryParse(value, ignoreCase: true, result: out llVal))
                        {
                            LogLevel = llVal;
                        }
                        break;
                    case _sessionIdKey:
                        SessionId = value;
                        break;
                    case _sessionId2Key:
                        SessionId2 = value;
                        break;
                    case _maxUpgradesKey:
                        int maxUpgVal;
                        if (int.TryParse(value, out maxUpgVal) && maxUpgVal > 0)
                        {
                            MaxUpgrades = maxUpgVal;
                        }
                        break;
                    case _httpTimeoutKey:
                        int httpTimeout;
                        if (int.TryParse(value, out httpTimeout) && httpTimeout > 0)
                        {
                            HttpTimeout = httpTimeout;
                        }
                        break;
                    case _keepAliveKey:
                        int val;
                        if (int.TryParse(value, out val) && val > 0)
                        {
                            KeepAliveTimer = val;
                        }
                        break;
                    case _showVirtualInterfacesKey:
                        bool showVirtual;
                        // bool.TryParse accepts only "true" or "false" in any casing; "1" or "yes"
                        // leave the flag unchanged.
                        if (bool.TryParse(value, out showVirtual))
                        {
                            ShowVirtualInterfaces = showVirtual;
                        }
                        break;
                    case _dvrInfoTimer:
                        int dvrInfoTimer;
                        if (int.TryParse(value, out dvrInfoTimer) && dvrInfoTimer > 0)
                        {
                            DvrInfoTimer = dvrInfoTimer;
                        }
                        break;
                    case _discoveryTimer:
                        int discoveryTimer;
                        if (int.TryParse(value, out discoveryTimer) && discoveryTimer > 0)
                        {
                            DiscoveryTimer = discoveryTimer;
                        }
                        break;
                    case _discoveryTimerOpProg:
                        int discoveryTimerOpProg;
                        if (int.TryParse(value, out discoveryTimerOpProg) && discoveryTimerOpProg > 0)
                        {
                            DiscoveryTimerOperationInProgress = discoveryTimerOpProg;
                        }
                        break;
                    case _fullControl:
                        bool fullControl;
                        if (bool.TryParse(value, out fullControl))
                        {
                            FullControl = fullControl;
                        }
                        break;
                    case _saveTimeoutTimer:
                        int saveTimeoutTimer;
                        if (int.TryParse(value, out saveTimeoutTimer) && saveTimeoutTimer > 0)
                        {
                            SaveTimeoutTimer = saveTimeoutTimer;
                        }
                        break;
                    case _nHysteresis:
                        int nHysteresis;
                        if (int.TryParse(value, out nHysteresis) && nHysteresis > 0)
                        {
                            NHysteresis = nHysteresis;
                        }
                        break;
                    case _onvifId:
                        OnvifId = value;
                        break;
                    case _onvifTimeout:
                        int onvifTimeout;
                        // Because only positive values are accepted, an argument can never set
                        // this back to -1.
                        if (int.TryParse(value, out onvifTimeout) && onvifTimeout > 0)
                        {
                            OnvifTimeout = onvifTimeout;
                        }
                        break;
                    case _configPage:
                        // Quote characters are removed only at the ends. For example
                        // configpage="Network" becomes Network, while inner quotes stay.
                        ConfigPage = value.Trim('\"');
                        break;
                    case _configDeviceName:
                        // Same end-quote trimming as ConfigPage.
                        ConfigDeviceName = value.Trim('\"');
                        break;
                    case _chunkSize:
                        int chunkSizeVal;
                        if (int.TryParse(value, out chunkSizeVal) && chunkSizeVal > 0)
                        {
                            ChunkSize = chunkSizeVal;
                        }
                        break;
                }
            }
        }
    }
}
