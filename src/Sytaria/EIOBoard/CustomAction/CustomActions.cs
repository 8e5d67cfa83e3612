/*
 * Windows Installer custom actions that prepare and check the IIS web site settings of an install,
 * using the installer Session as a property bag for both input and output. Two actions write
 * appcmd batch files: one repoints an existing site's root folder, the other adds an https binding
 * to a new site. Other actions remove application pools, strip a site prefix from a virtual
 * directory name, and validate ports and an IP address. Helpers read IIS configuration and current
 * bindings back into properties, and the last method sets which wizard dialogs show. The
 * validators report through result and message properties while the action itself returns Success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Web.Administration;


namespace Sytaria.EIOBoard.CustomAction
{
    public partial class CustomActions
    {
        private const string PASSED = "Passed";
        private const string FAILED = "Failed";
        private const string TRUE = "True";
        private const string FALSE = "False";
        private const string YES = "yes";
        private const string NO = "no";
        private const string OLD_PRODUCT_NAME = "EIOBoard Server";
        private const string OLD_SW_PRODUCT_NAME = "Sytaria Workplace Server";
        private const string NETWORK_SERVICE = @"NT AUTHORITY\NETWORK SERVICE";
        private const string INTERNET_NOT_FOUND= "Active Internet connection is required for installation. Please check your network connection and proxy settings.";
        private const string REGISTRY_SUB_KEY_FOR_CURRENT_USER_INSTALL_INFO = @"Software\Sytaria";
        private const string REGISTRY_SUB_KEY_FOR_APP = @"Software\Sytaria\EIOBoardServer";
        private const string REGISTRY_SUB_KEY_FOR_DB = @"Software\Sytaria\EIOBoardServer\EIOBoard Server Service";
        private const string REGISTRY_SUB_KEY_FOR_EBSERVER_SETTINGS = @"Software\WOW6432Node\Sytaria\EIOBoardServer\EIOBoard Server Service";
        
        private const string REGISTRY_SUB_KEY_FOR_WINDOWS_PENDING_REBOOT = @"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
        private const string REGISTRY_SUB_KEY_FOR_WINDOWS_UPDATE = @"Software\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
        private const string REGISTRY_SUB_KEY_FOR_SESSION_MANAGER = @"System\CurrentControlSet\Control\Session Manager";
        private const string REGISTRY_SUB_KEY_FOR_SQL_INSTANCES = @"Software\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        /// <summary>
        /// Composite format string with one placeholder, so it must go through string.Format before
        /// it can be used as a key path.
        /// </summary>
        private const string REGISTRY_SUB_KEY_FOR_SQL_CURRENT_VERSION = @"Software\Microsoft\Microsoft SQL Server\{0}\MSSQLServer\CurrentVersion";
        private const string REGISTRY_VALUE_FOR_SQL_CURRENT_VERSION_SUB_KEY = @"CurrentVersion";
        private const string REGISTRY_SUB_KEY_FOR_SQL_SERVER_X86 = @"Software\WOW6432Node\Microsoft\Microsoft SQL Server";
        private const string REGISTRY_SUB_KEY_FOR_SQL_SERVER_X64 = @"Software\Microsoft\Microsoft SQL Server";
        private const string BOOTSTRAP_DIR = "BootstrapDir";

        /// <summary>
        /// P/Invoke into wininet's InternetGetConnectedState, which returns true when the machine
        /// reports a connection and puts its flag bits in Description; ReservedValue is passed as 0
        /// by convention.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// Makes a value safe to splice into a quoted argument of the generated batch files. Double
        /// quotes are dropped so the value cannot close the surrounding quotes, and % is doubled so
        /// cmd does not expand it as a variable. For example, My "Site" 100% becomes My Site 100%%.
        /// Null and empty input are returned unchanged.
        /// </summary>
        private static string EscapeBatchValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value.Replace("\"", string.Empty).Replace("%", "%%");
        }

        /// <summary>
        /// Writes a batch file, at the path in CHANGE_WEBSITE_PATH_COMMAND_BAT, that sets the
        /// physical path of the root virtual directory of SELECTED_EXISTING_WEBSITE to SITE_PATH.
        /// There is no try/catch here, so an invalid or missing file path ends the action with the
        /// exception from StreamWriter.
        /// </summary>
        [CustomAction]
        public static ActionResult GenerateBatScriptForExistingWebSiteLocation(Session session)
        {
            const string METHOD_NAME = "GenerateBatScriptForExistingWebSiteLocation";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);
            string batFilePath = session["CHANGE_WEBSITE_PATH_COMMAND_BAT"];
            string websiteName = session["SELECTED_EXISTING_WEBSITE"];
            string siteFolder = session["SITE_PATH"];
            string command = "";

            // Bracketed tokens are placeholders filled in below. The verbatim string keeps its
            // line breaks and leading tabs inside the file.
            command = @"@echo off
								cd %windir%\System32\inetsrv
								appcmd set site /site.name:""[EXISTING_SITE_NAME]"" /application[path='/'].virtualDirectory[path='/'].physicalPath:""[NEW_FOLDER_PATH]""
								";

            // Drops one trailing backslash, for example C:\Sites\App\ becomes C:\Sites\App, so the
            // path does not end in a backslash right before the closing quote. A drive root such
            // as C:\ is kept as is, because trimming it would leave C:, which is a drive-relative
            // path.
            if (!string.IsNullOrEmpty(siteFolder) && !siteFolder.EndsWith(@":\") && siteFolder.EndsWith(@"\"))
            {
                siteFolder = siteFolder.TrimEnd('\\');
            }

            // Site name and folder both pass through EscapeBatchValue because both sit inside
            // double quotes in the appcmd line.
            command = command.Replace("[EXISTING_SITE_NAME]", EscapeBatchValue(websiteName)).Replace("[NEW_FOLDER_PATH]", EscapeBatchValue(siteFolder));

            // The second argument false makes StreamWriter overwrite any file left from an earlier
            // run instead of appending.
            using (TextWriter writer = new StreamWriter(batFilePath, false))
            {
                writer.Write(command);
            }

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Writes the batch file named by CHANGE_WEBSITE_BINDINGS_COMMAND_BAT that adds an https
        /// binding to NEW_WEBSITE_DESCRIPTION. When SSL_PORT is empty or not above zero, command
        /// stays empty and an empty file is still written, so the file exists either way.
        /// </summary>
        [CustomAction]
        public static ActionResult GenerateBatScriptForNewWebSiteBindings(Session session)
        {
            const string METHOD_NAME = "GenerateBatScriptForNewWebSiteBindings";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);
            string batFilePath = session["CHANGE_WEBSITE_BINDINGS_COMMAND_BAT"];
            string websiteName = session["NEW_WEBSITE_DESCRIPTION"];
            string ipAddress = session["IP_ADDRESS"];
            string sslPort = session["SSL_PORT"];
            string command = "";

            // Convert.ToInt32 throws FormatException on non-numeric text, and it is not caught
            // here; the value is expected to have passed ValidatePorts first.
            if (!string.IsNullOrEmpty(sslPort) && (Convert.ToInt32(sslPort) > 0))
            {
                command = @"@echo off
									cd %windir%\System32\inetsrv
									appcmd.exe set site /site.name:""[SITE_NAME]"" /+bindings.[protocol='https',bindingInformation='[IP_ADDRESS]:[SSL_PORT]:']
									";

                // An empty IP becomes the IIS wildcard. With port 443 the binding information
                // becomes *:443: (IP, port, and an empty host name).
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = "*";
                }

                // Only the site name is escaped. The IP and port are inserted as they are.
                command = command.Replace("[SITE_NAME]", EscapeBatchValue(websiteName)).Replace("[IP_ADDRESS]", ipAddress).Replace("[SSL_PORT]", sslPort);
            }

            using (TextWriter writer = new StreamWriter(batFilePath, false))
            {
                writer.Write(command);
            }

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Chooses a script generator from the WEB_SITE_LOCATION radio value. Any other value, such
        /// as rdoVirtualDirectory, writes no batch file. The results of the called actions are
        /// ignored, and this action reports Success.
        /// </summary>
        [CustomAction]
        public static ActionResult GenerateBatScriptForWebSite(Session session)
        {
            const string METHOD_NAME = "GenerateBatScriptForWebSite";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);

            if (session["WEB_SITE_LOCATION"].Equals("rdoNewWebSite"))
            {
                GenerateBatScriptForNewWebSiteBindings(session);
            }
            else if (session["WEB_SITE_LOCATION"].Equals("rdoExstingWebSite"))
            {
                GenerateBatScriptForExistingWebSiteLocation(session);
            }

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Deletes the IIS application pools named in the comma-separated APP_POOLS property. Names
        /// that IIS does not know are skipped. Any exception is logged, and the action result comes
        /// from UpdateLog.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveOldApplicationPools(Session session)
        {
            const string METHOD_NAME = "RemoveOldApplicationPools";
            ActionResult actionResult = ActionResult.Success;
            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);

            try
            {
                string APP_POOLS = session["APP_POOLS"];

                if (!string.IsNullOrEmpty(APP_POOLS))
                {
                    GetHelperInstance(session).StatusMessage(string.Format("Removing old application pools : {0}", APP_POOLS));
                    // Pieces are not trimmed, so "PoolA, PoolB" looks up " PoolB" with a leading
                    // space, finds nothing, and skips it.
                    string[] pools = APP_POOLS.Split(',');

                    using (ServerManager serverManager = new ServerManager())
                    {
                        foreach (string pool in pools)
                        {
                            ApplicationPool oldAppPool = serverManager.ApplicationPools[pool];
                            if (oldAppPool != null)
                            {
                                serverManager.ApplicationPools.Remove(oldAppPool);
                                // Changes are committed after each removal, so pools already
                                // removed stay removed if a later lookup or commit throws.
                                serverManager.CommitChanges();
                            }
                        }
                    }
                }

            }
            catch(Exception exception)
            {
                actionResult = UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.ErrorMsg, exception);
            }

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);
            return actionResult;
        }

        /// <summary>
        /// Rewrites SELECTED_VIRTUAL_DIRECTORY_PARENT_VD in place, dropping everything up to and
        /// including the first slash. For example, Default Web Site/app/sub becomes app/sub.
        /// Because the result goes back into the same property, a second call trims again, turning
        /// app/sub into sub.
        /// </summary>
        [CustomAction]
        public static ActionResult TrimVirtualDirectoryParentName(Session session)
        {
            const string METHOD_NAME = "TrimVirtualDirectoryParentName";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);

            string selectedVirtualDirectoryParentName = session["SELECTED_VIRTUAL_DIRECTORY_PARENT_VD"];
            string virtualDirectoryParentVDNameWithoutWebsiteName = string.Empty;

            // Empty or the literal {} both give an empty parent name.
            if (string.IsNullOrEmpty(selectedVirtualDirectoryParentName) || selectedVirtualDirectoryParentName == @"{}")
            {
                virtualDirectoryParentVDNameWithoutWebsiteName = string.Empty;
            }
            else
            {
                int slash = selectedVirtualDirectoryParentName.IndexOf(@"/");

                if (slash != -1)
                {
                    // Takes the rest of the string after the slash. A trailing slash, as in Site/,
                    // gives an empty string.
                    virtualDirectoryParentVDNameWithoutWebsiteName = selectedVirtualDirectoryParentName.Substring(slash + 1, selectedVirtualDirectoryParentName.Length - slash - 1);
                }
                else
                {
                    virtualDirectoryParentVDNameWithoutWebsiteName = selectedVirtualDirectoryParentName;
                }
            }

            session["SELECTED_VIRTUAL_DIRECTORY_PARENT_VD"] = virtualDirectoryParentVDNameWithoutWebsiteName;
            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Checks TCP_PORT, which is required, and SSL_PORT, which is optional, and writes Passed
        /// or Failed to CUSTOM_ACTION_RESULT. On failure it also writes a dialog header and text to
        /// LAST_MESSAGE_*. The action returns Success even when validation fails, so the UI can
        /// show the message. SSL is checked only if TCP passed, so at most one message is produced.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidatePorts(Session session)
        {
            const string METHOD_NAME = "ValidatePorts";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);

            bool valid = true;
            string message = string.Empty;
            string tcpPort = session["TCP_PORT"];
            string sslPort = session["SSL_PORT"];
            string isUpgrade = session["IS_UPGRADE"];
            // Convert.ToBoolean accepts only "true" or "false", ignoring case. A value such as "1"
            // throws FormatException.
            bool isUpgradeTrue = !string.IsNullOrEmpty(isUpgrade) && Convert.ToBoolean(isUpgrade);

            if (string.IsNullOrEmpty(tcpPort))
            {
                message = "TCP Port cannot be empty.";
                valid = false;
            }
            else
            {
                int port;

                // int.TryParse with the default style allows surrounding whitespace and a sign, so
                // " +80 " is read as 80.
                if (int.TryParse(tcpPort, out port))
                {
                    if (port < 1 || port > 65535)
                    {
                        message = "The server port number must be a positive integer between 1 and 65535.";
                        valid = false;
                    }
                    else if (!isUpgradeTrue && Helper.IsPortInUse(port))
                    {
                        message = "TCP port " + port + " already in use. Please use a different port.";
                        valid = false;
                    }
                }
                else
                {
                    message = "The server port number must be a positive integer between 1 and 65535.";
                    valid = false;
                }
            }

            // An empty SSL port, or exactly "0" after trimming, means no SSL and skips the check.
            // "00" is not skipped; it parses to 0 and fails the range test.
            if (valid && !string.IsNullOrEmpty(sslPort) && (sslPort.Trim() != "0"))
            {
                int port;

                if (int.TryParse(sslPort, out port))
                {
                    if (port < 1 || port > 65535)
                    {
                        message = "The server port number must be a positive integer between 1 and 65535.";
                        valid = false;
                    }
                    else if (!isUpgradeTrue && Helper.IsPortInUse(port))
                    {
                        message = "SSL port " + port + " already in use. Please use a different port.";
                        valid = false;
                    }
                }
                else
                {
                    message = "The server port number must be a positive integer between 1 and 65535.";
                    valid = false;
                }
            }

            session["CUSTOM_ACTION_RESULT"] = valid ? CustomActions.PASSED : CustomActions.FAILED;
            
            if(!valid)
            {
                session["LAST_MESSAGE_HEADER"] = "Web Site Settings";
                session["LAST_MESSAGE_TEXT"] = message;
            }
            
            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Checks the optional IP_ADDRESS and writes Passed or Failed to VALID_IP_ADDRESS, with a
        /// message in LAST_MESSAGE_* on failure. An empty value passes. A value that
        /// IPAddress.TryParse rejects fails. Parsed values must also have exactly four
        /// dot-separated parts, which rules out IPv6 and short forms such as 10.1. The all-zero
        /// address is also rejected.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateIPAddress(Session session)
        {
            const string METHOD_NAME = "ValidateIPAddress";
            ActionResult actionResult = ActionResult.Success;

            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionStart);

            bool valid = true;
            bool zeroAddress = true;
            string ipValue = session["IP_ADDRESS"];
            if (!string.IsNullOrEmpty(ipValue))
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(ipValue, out ipAddress))
                {
                    valid = false;
                }
                else
                {
                    string[] splittedValue = ipValue.Split('.');
                    if (splittedValue.Length == 4)
                    {
                        foreach (string value in splittedValue)
                        {
                            if (zeroAddress && Convert.ToInt32(value) == 0)
                            {
                                zeroAddress = true;
                            }
                            else
                            {
                                zeroAddress = false;
                            }
                            if (Convert.ToInt32(value) > 255)
                            {
                                valid = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        valid = false;
                    }
                }
            }
            if (!string.IsNullOrEmpty(ipValue) && valid && zeroAddress)
            {
                valid = false;
            }

            session["VALID_IP_ADDRESS"] = valid ? CustomActions.PASSED : CustomActions.FAILED;
            
            if (!valid)
            {
                session["LAST_MESSAGE_HEADER"] = "Web Site Settings";
                session["LAST_MESSAGE_TEXT"] = "Invalid IP address \"" + ipValue + "\"";
            }
            
            UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.CustomActionEnd);

            return actionResult;
        }

        /// <summary>
        /// Reads one attribute from a configuration section into a ConfigProperty. For handlers it
        /// reads AccessPolicy as an int; for directoryBrowse it reads DirectoryBrowsing as text. It
        /// returns null when the section is null, the attribute is null, the section name is not
        /// one of those two, or the handlers value does not parse, so callers only collect levels
        /// that actually have a value.
        /// </summary>
        private static ConfigProperty GetAttributeValue(ConfigurationSection configSec, ConfigInfo configInfo)
        {
            ConfigProperty configProperty = new ConfigProperty();
            if (configSec != null && configSec[configInfo.attribute] != null)
            {
                switch (configInfo.sectionName.ToLower())
                {
                    case "handlers":
                        int aPolicy = 1;
                        // TryParse overwrites aPolicy; the 1 it starts with is never used.
                        // AccessPolicy is assigned only when parsing succeeds.
                        if (int.TryParse(configSec[configInfo.attribute].ToString(), out aPolicy))
                        {
                            configProperty.AccessPolicy = aPolicy;
                        }
                        break;
                    case "directorybrowse":
                        configProperty.DirectoryBrowsing = configSec[configInfo.attribute].ToString();
                        break;
                    default:
                        break;
                }
            }

            if (!configProperty.AccessPolicy.HasValue && configProperty.DirectoryBrowsing == null)
            {
                return null;
            }
            else
            {
                return configProperty;
            }
        }

        /// <summary>
        /// Gathers the attribute from each configuration level that defines it. The levels are the
        /// global applicationHost section, applicationHost for SITE_NAME, applicationHost for
        /// SITE_NAME plus the virtual directory (only in rdoVirtualDirectory mode with a name), and
        /// the site's or virtual directory's own web.config. Any exception stops the gathering
        /// silently, and finally keeps whatever was gathered so far.
        /// </summary>
        private static SiteConfig GetValuesFromConfig(Session session, ConfigInfo configInfo)
        {
            ConfigProperty configProperty = null;
            List<ConfigProperty> configPropertyColl = new List<ConfigProperty>();
            SiteConfig siteConfig = new SiteConfig() { Name = configInfo.sectionName };

            try
            {
                using (ServerManager sMgr = new ServerManager())
                {
                    string siteName = null;
                    string virtualDirName = null;
                    // Both start as the site name. In virtual directory mode with VIRTUAL_DIR_NAME
                    // app, virtualDirName is /app and siteWithVirtualDir is SiteName/app.
                    string siteWithVirtualDir = (siteName = session["SITE_NAME"]);

                    if (session["WEB_SITE_LOCATION"].Equals("rdoVirtualDirectory") && !string.IsNullOrEmpty(session["VIRTUAL_DIR_NAME"]))
                    {
                        virtualDirName = string.Format("/{0}", session["VIRTUAL_DIR_NAME"]);
                        siteWithVirtualDir += virtualDirName;
                    }

                    Configuration iisConfig = sMgr.GetApplicationHostConfiguration();
                    if (iisConfig != null)
                    {
                        configProperty = GetAttributeValue(iisConfig.GetSection(configInfo.sectionGroup + "/" + configInfo.sectionName), configInfo);
                        if (configProperty != null)
                        {
                            configPropertyColl.Add(configProperty);
                        }

                        configProperty = GetAttributeValue(iisConfig.GetSection(configInfo.sectionGroup + "/" + configInfo.sectionName, siteName), configInfo);
                        if (configProperty != null)
                        {
                            configPropertyColl.Add(configProperty);
                        }

                        if (!string.IsNullOrEmpty(virtualDirName))
                        {
                            configProperty = GetAttributeValue(iisConfig.GetSection(configInfo.sectionGroup + "/" + configInfo.sectionName, siteWithVirtualDir), configInfo);
                            if (configProperty != null)
                            {
                                configPropertyColl.Add(configProperty);
                            }
                        }
                    }

                    Configuration webConfig = null;
                    if (!string.IsNullOrEmpty(virtualDirName))
                    {
                        webConfig = sMgr.GetWebConfiguration(siteName, virtualDirName);
                    }
                    else
                    {
                        webConfig = sMgr.GetWebConfiguration(siteName);
                    }

                    if (webConfig != null)
                    {
                        configProperty = GetAttributeValue(webConfig.GetSection(configInfo.sectionGroup + "/" + configInfo.sectionName), configInfo);
                        if (configProperty != null)
                        {
                            configPropertyColl.Add(configProperty);
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Do not log this error.
            }
            finally
            {
                // Assigned in finally so Values is a list, possibly empty, even after an
                // exception.
                siteConfig.Values = configPropertyColl;
            }

            return siteConfig;
        }

        /// <summary>
        /// Turns the values from all levels into one string. For handlers it is the highest
        /// AccessPolicy found, so levels with 1 and 3 give "3", and "1" when nothing was found. For
        /// directoryBrowse it is "True" if any level's text is exactly "True" (case-sensitive),
        /// else "False". For any other section it returns an empty string.
        /// </summary>
        private static string GetValueFromConfig(Session session, ConfigInfo configInfo)
        {
            string value;
            SiteConfig retSiteConfig = new SiteConfig();
            value = string.Empty;
            retSiteConfig = GetValuesFromConfig(session, configInfo);

            switch (retSiteConfig.Name.ToLower())
            {
                case "handlers":
                    {
                        value = (retSiteConfig.Values != null && retSiteConfig.Values.Count > 0) 
                            ? retSiteConfig.Values.Select(X => X.AccessPolicy).Max().ToString() 
                            : "1";
                        break;
                    }
                case "directorybrowse":
                    {
                        value = ((retSiteConfig.Values != null 
                            && retSiteConfig.Values.Count > 0) 
                            && retSiteConfig.Values.Select(X => X.DirectoryBrowsing).Contains(CustomActions.TRUE)) 
                            ? CustomActions.TRUE 
                            : CustomActions.FALSE;
                        break;
                    }
                default: break;
            }
            return value;
        }

        /// <summary>
        /// Sets LA_READ, LA_SCRIPT and LA_EXECUTE from a numeric combination of
        /// HelperLibrary.SiteAccessPolicy flags. Each flag present gives a value with a trailing
        /// comma, such as "Read,", and each flag absent gives an empty string. All three are
        /// cleared first so no earlier value survives.
        /// </summary>
        private static void SetAccessPolicy(Session session, string accessPolicyText)
        {
            int accessPolicy = (int)HelperLibrary.SiteAccessPolicy.Read;

            session["LA_READ"] = "";
            session["LA_SCRIPT"] = "";
            session["LA_EXECUTE"] = "";

            if (!string.IsNullOrEmpty(accessPolicyText))
            {
                // On a parse failure TryParse sets accessPolicy to 0, which lands in the default
                // case.
                int.TryParse(accessPolicyText, out accessPolicy);
            }

            switch ((HelperLibrary.SiteAccessPolicy)accessPolicy)
            {
                case HelperLibrary.SiteAccessPolicy.Execute:
                    session["LA_EXECUTE"] = "Execute,";
                    break;
                case HelperLibrary.SiteAccessPolicy.Script:
                    session["LA_SCRIPT"] = "Script,";
                    break;
                case HelperLibrary.SiteAccessPolicy.Read | HelperLibrary.SiteAccessPolicy.Execute:
                    session["LA_READ"] = "Read,";
                    session["LA_EXECUTE"] = "Execute,";
                    break;
                case HelperLibrary.SiteAccessPolicy.Read | HelperLibrary.SiteAccessPolicy.Script:
                    session["LA_READ"] = "Read,";
                    session["LA_SCRIPT"] = "Script,";
                    break;
                case HelperLibrary.SiteAccessPolicy.Script | HelperLibrary.SiteAccessPolicy.Execute:
                    session["LA_SCRIPT"] = "Script,";
                    session["LA_EXECUTE"] = "Execute,";
                    break;
                case HelperLibrary.SiteAccessPolicy.Read | HelperLibrary.SiteAccessPolicy.Script | HelperLibrary.SiteAccessPolicy.Execute:
                    session["LA_READ"] = "Read,";
                    session["LA_SCRIPT"] = "Script,";
                    session["LA_EXECUTE"] = "Execute,";
                    break;
                // Read alone, 0, and any number that is not one of the combinations listed above
                // all end up here with only Read set.
                default:
                    session["LA_READ"] = "Read,";
                    break;
            }
            return;
        }

        /// <summary>
        /// Sets the LA_* properties from the highest handlers accessPolicy found in IIS
        /// configuration. When the result is empty, "0" or "1", SetAccessPolicy is not called and
        /// the LA_* properties keep their current values.
        /// </summary>
        private static void GetAccessPolicyInfo(Session session)
        {
            string value = string.Empty;
            ConfigInfo configInfo = new ConfigInfo() { sectionGroup = "system.webServer", sectionName = "handlers", attribute = "accessPolicy" };

            value = GetValueFromConfig(session, configInfo);

            if (!string.IsNullOrEmpty(value) && !value.Equals("0") && !value.Equals("1"))
            {
                SetAccessPolicy(session, value);
            }
        }

        /// <summary>
        /// Copies the directoryBrowse enabled state into UA_EDBROWSING. For this section
        /// GetValueFromConfig returns only "True" or "False", so the property is always written.
        /// The starting FALSE is overwritten before it is read.
        /// </summary>
        private static void GetDirectoryBrowsingInfo(Session session)
        {
            string value = CustomActions.FALSE;
            ConfigInfo configInfo = new ConfigInfo() { sectionGroup = "system.webServer", sectionName = "directoryBrowse", attribute = "enabled" };

            value = GetValueFromConfig(session, configInfo);

            if (!string.IsNullOrEmpty(value))
            {
                session["UA_EDBROWSING"] = value;
            }
        }

        /// <summary>
        /// Runs the two configuration reads one after the other. Each opens its own ServerManager
        /// through GetValuesFromConfig, and neither depends on the other's result.
        /// </summary>
        private static void GetSiteProperties(Session session)
        {
            //Method for call GetAccessPolicyInfo ()
            GetAccessPolicyInfo(session);
            //Method for call GetDirectoryBrowsingInfo ()
            GetDirectoryBrowsingInfo(session);
        }

        /// <summary>
        /// Copies the current bindings of the IIS site named SITE_NAME into installer properties:
        /// http sets TCP_PORT, HOST_NAME_HTTP and IP_ADDRESS_HTTP, and https sets SSL_PORT,
        /// HOST_NAME, IP_ADDRESS and the certificate properties. If the site does not exist,
        /// nothing changes. When a site has several bindings of one protocol, the last one in the
        /// collection wins.
        /// </summary>
        private static void SetBindingInfoFromIis(Session session)
        {
            const string METHOD_NAME = "SetBindingInfoFromIis";
            try
            {
                using (ServerManager serverManager = new ServerManager())
                {
                    string siteName = session["SITE_NAME"];
                    Site site = serverManager.Sites[siteName];
                    if (site == null)
                    {
                        return;
                    }

                    foreach (Binding bind in site.Bindings)
                    {
                        string _ipAddress = CustomActions.ExtractBindingInfo(bind.BindingInformation, "IPADDRESS");
                        // IP properties are written only when the extracted address is non-empty,
                        // so an earlier or preset value is kept otherwise.
                        if (!string.IsNullOrEmpty(_ipAddress) && bind.Protocol.Equals("https"))
                        {
                            session["IP_ADDRESS"] = _ipAddress;
                        }
                        if (!string.IsNullOrEmpty(_ipAddress) && bind.Protocol.Equals("http"))
                        {
                            session["IP_ADDRESS_HTTP"] = _ipAddress;
                        }

                        if (bind.Protocol.Equals("http"))
                        {
                            session["TCP_PORT"] = bind.EndPoint.Port.ToString();
                            session["HOST_NAME_HTTP"] = bind.Host.ToString();
                        }
                        else if (bind.Protocol.Equals("https"))
                        {
                            session["SSL_PORT"] = bind.EndPoint.Port.ToString();
                            session["HOST_NAME"] = bind.Host.ToString();
                            if (!string.IsNullOrWhiteSpace(bind.CertificateStoreName))
                            {
                                session["CERT_STORE"] = bind.CertificateStoreName;
                            }
                            byte[] certificateHash = bind.CertificateHash;

                            if (certificateHash != null)
                            {
                                // BitConverter gives uppercase hex pairs joined by dashes, such as
                                // AB-CD-12, and removing the dashes gives ABCD12.
                                // HAS_VALID_CERTIFICATE is only ever set here, never cleared.
                                session["CERT_HASH"] = BitConverter.ToString(certificateHash).Replace("-", "");
                                session["HAS_VALID_CERTIFICATE"] = CustomActions.TRUE;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // we continue on this error anyway
                UpdateLog(session, METHOD_NAME, HelperLibrary.MessageType.ErrorMsg, exception);
            }
        }

        /// <summary>
        /// Resets the six SHOW_*_DIALOG properties to "0", then sets to "1" those the current
        /// choices call for. It compares properties to exact strings such as "True", "False" and
        /// "checked", so a value such as "true" matches neither TRUE nor FALSE.
        /// </summary>
        public static void SetDialogsVisibility(Session session)
        {
            session["SHOW_ADVANCED_DIALOG"] = "0";
            session["SHOW_KEY_DIALOG"] = "0";
            session["SHOW_FOLDER_DIALOG"] = "0";
            session["SHOW_WEBLOC_DIALOG"] = "0";
            session["SHOW_DB_DIALOG"] = "0";
            session["SHOW_NEW_DBSERVER_DIALOG"] = "0";

            if (session["IS_ADVANCED_MODE"].Equals(TRUE))
            {
                session["SHOW_ADVANCED_DIALOG"] = "1";
            }

            // Taken together, the key dialog shows when the key is empty, when its verification
            // failed, or when IS_UPGRADE is exactly "False". In every such case the verified flag
            // is forced back to Failed.
            if ((!session["INSTALLATION_KEY"].Equals("") && session["INSTALLATION_KEY_VERIFIED"].Equals(FAILED)) || session["INSTALLATION_KEY"].Equals("") || (session["IS_UPGRADE"].Equals(FALSE)))
            {
                session["SHOW_KEY_DIALOG"] = "1";
                session["INSTALLATION_KEY_VERIFIED"] = FAILED;
            }

            // The folder dialog is needed when at least one of IIS, web deploy or the server
            // component is not skipped, and only on a fresh install.
            if (!session["SKIP_IIS"].Equals("checked") || !session["SKIP_WEB_DEPLOY"].Equals("checked") || !session["SKIP_EBSERVER"].Equals("checked"))
            {
                if (!session["IS_UPGRADE"].Equals(TRUE))
                {
                    session["SHOW_FOLDER_DIALOG"] = "1";
                }
            }

            if (!session["SKIP_DB"].Equals("checked"))
            {
                session["SSMS_LABEL"] = string.Format("Install SQL Server Management Studio {0}", session["SSMS_VERSION"]);

                // The property name is built from the version; for example, SSMS_VERSION 2017
                // checks IS_SSMS_2017_INSTALLED. Any non-empty value counts as installed.
                if (!session[string.Format("IS_SSMS_{0}_INSTALLED", session["SSMS_VERSION"])].Equals(""))
                {
                    session["SSMS_LABEL"] = string.Format("Install SQL Server Management Studio {0} (already installed)", session["SSMS_VERSION"]);
                }
                else if (session["SSMS_VERSION"].Equals("2014") && !session["IS_SSMS_2017_INSTALLED"].Equals(""))
                {
                    session["SSMS_LABEL"] = "Install SQL Server Management Studio 2017 (already installed)";
                }

                if (!session["IS_UPGRADE"].Equals(TRUE))
                {
                    session["SHOW_DB_DIALOG"] = "1";
                }
                else if (session["IS_DB_UPGRADE"].Equals(TRUE) || session["USE_LATEST_SQL_INSTANCE"].Equals(TRUE))
                {
                    session["SHOW_NEW_DBSERVER_DIALOG"] = "1";
                    // The backup folder defaults to the desktop of the account running this custom
                    // action, but only when it is still empty.
                    if (session["DATABASE_BACKUP_DIRECTORY"].Equals(""))
                    {
                        session["DATABASE_BACKUP_DIRECTORY"] = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    }
                }
            }

            // The web location dialog shows only when IIS is not skipped and this is not an
            // upgrade.
            if (!session["SKIP_IIS"].Equals("checked") && !session["IS_UPGRADE"].Equals(TRUE))
            {
                session["SHOW_WEBLOC_DIALOG"] = "1";
            }
        }
    }
}
