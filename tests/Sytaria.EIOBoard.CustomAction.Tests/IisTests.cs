/*
 * Each test lays out IIS configuration, site folders and config files under TestHost.StandInHome.
 * It then runs one custom action with "NAME=value" properties through TestHost.Run and checks the
 * rewritten files, session properties, feature states and registry values. WriteIis replaces
 * applicationHost.config entirely, so each test sets up all the IIS state it needs. UpgradeSite
 * builds the installed-site and SQL Server layout that InitializingParameters reads.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using Xunit;

namespace Sytaria.EIOBoard.CustomAction.Tests
{
    /// <summary>
    /// IIS's configuration (the IIS stand-in's applicationHost.config),
    /// the site's files and the scripts that change IIS.
    /// </summary>
    public class IisTests
    {
        /// <summary>
        /// The same file serves every test, and each WriteIis call overwrites it.
        /// </summary>
        private static readonly string ApplicationHost = Path.Combine(TestHost.StandInHome, "iis", "applicationHost.config");

        /// <summary>
        /// Writes applicationHost.config with these pools, sites and trailing sections.
        /// </summary>
        private static void WriteIis(string pools, string sites, string sections = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ApplicationHost));
            // Sections go inside configuration after system.applicationHost, which is where global
            // system.webServer and location elements sit.
            File.WriteAllText(ApplicationHost, "<configuration><system.applicationHost><applicationPools>" + pools + "</applicationPools><sites>" + sites + "</sites></system.applicationHost>" + sections + "</configuration>");
        }

        [Fact]
        public void RemoveOldApplicationPoolsTakesTheNamedPoolsOutOfIis()
        {
            WriteIis("<add name=\"OldPool\" /><add name=\"DefaultAppPool\" /><add name=\"Old2\" />", string.Empty);

            // "Missing" is not a pool, yet the action still succeeds, so an unknown name is
            // skipped; only DefaultAppPool is left.
            Assert.Equal(ActionResult.Success, TestHost.Run("RemoveOldApplicationPools", "APP_POOLS=OldPool,Old2,Missing").Result);
            Assert.Equal(new[] { "DefaultAppPool" }, XDocument.Load(ApplicationHost).Descendants("applicationPools").Elements("add").Select(a => (string)a.Attribute("name")));
        }

        [Fact]
        public void GenerateBatScriptForWebSiteWritesTheAppcmdLineWithEscapedValues()
        {
            string bat = Path.Combine(TestHost.StandInHome, "site.bat");

            // The expected line shows how values are escaped for the batch file: the quotes inside
            // Shop "50%" are dropped and % becomes %%, giving "Shop 50%%". The trailing backslash
            // of D:\Web\ is also removed.
            TestHost.Run("GenerateBatScriptForWebSite", "WEB_SITE_LOCATION=rdoExstingWebSite", "CHANGE_WEBSITE_PATH_COMMAND_BAT=" + bat, "SELECTED_EXISTING_WEBSITE=Shop \"50%\"", @"SITE_PATH=D:\Web\");
            Assert.Contains(@"appcmd set site /site.name:""Shop 50%%"" /application[path='/'].virtualDirectory[path='/'].physicalPath:""D:\Web""", File.ReadAllText(bat));

            // The same file is reused, now named through the bindings property. For a new site,
            // SSL_PORT=443 yields an https binding '*:443:' and New%Site becomes New%%Site.
            TestHost.Run("GenerateBatScriptForWebSite", "WEB_SITE_LOCATION=rdoNewWebSite", "CHANGE_WEBSITE_BINDINGS_COMMAND_BAT=" + bat, "NEW_WEBSITE_DESCRIPTION=New%Site", "SSL_PORT=443");
            Assert.Contains(@"appcmd.exe set site /site.name:""New%%Site"" /+bindings.[protocol='https',bindingInformation='*:443:']", File.ReadAllText(bat));
        }

        [Fact]
        public void UpdateWebConfigSettingsWritesAppSettingsTheApiConnectionStringAndEnvFiles()
        {
            string site = Path.Combine(TestHost.StandInHome, "web21");
            Directory.CreateDirectory(Path.Combine(site, "API"));
            Directory.CreateDirectory(Path.Combine(site, "VMSuite"));
            Directory.CreateDirectory(Path.Combine(site, "v2"));
            // Theme's placeholder tells the files apart: web.config holds "new" and the backup
            // holds "kept".
            string settings = "<add key=\"SQLConnection\" value=\"\" /><add key=\"UserPicturesPath\" value=\"\" /><add key=\"UserFilesPath\" value=\"\" /><add key=\"LogFileName\" value=\"\" /><add key=\"Theme\" value=\"{0}\" />";
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><appSettings>" + string.Format(settings, "new") + "</appSettings></configuration>");
            File.WriteAllText(Path.Combine(site, "web.config.bak"), "<configuration><appSettings>" + string.Format(settings, "kept") + "</appSettings></configuration>");
            File.WriteAllText(Path.Combine(site, "API", "web.config"), "<configuration><appSettings><add key=\"UserPicturesPath\" value=\"\" /></appSettings><connectionStrings><add name=\"EIOBoardConnection\" connectionString=\"\" /></connectionStrings></configuration>");
            // Only v2 has an env.js; the assertions expect the action to create VMSuite/env.js and
            // to rewrite v2's apiUrl.
            File.WriteAllText(Path.Combine(site, "v2", "env.js"), "(function (window) {\n    window.__env.apiUrl = 'old';\n}(this));\n");

            // Expected results: D:\Pics\ loses its trailing backslash, Log_Dir becomes
            // D:\Logs\EBWebSession.txt, and VIRTUAL_DIR_NAME=eio yields the /eio/ and /eio/api/
            // URLs.
            var run = TestHost.Run("UpdateWebConfigSettings", "EIOBOARD=" + site, "WEB_SITE_LOCATION=rdoVirtualDirectory", "VIRTUAL_DIR_NAME=eio", @"userpictures_Dir=D:\Pics\", @"UserFiles_Dir=D:\Files", @"Log_Dir=D:\Logs", "SQL_SERVER_CONNECTION_STRING=Data Source=.;Initial Catalog=Board");

            Assert.Equal(ActionResult.Success, run.Result);
            XDocument web = XDocument.Load(Path.Combine(site, "web.config"));
            // Values are in element order: SQLConnection, UserPicturesPath, UserFilesPath,
            // LogFileName, Theme. Theme ends as "kept", so that value is carried over from
            // web.config.bak, which is then deleted.
            Assert.Equal(new[] { "Data Source=.;Initial Catalog=Board", @"D:\Pics", @"D:\Files", @"D:\Logs\EBWebSession.txt", "kept" }, web.Descendants("add").Select(a => (string)a.Attribute("value")));
            Assert.False(File.Exists(Path.Combine(site, "web.config.bak")));
            XDocument api = XDocument.Load(Path.Combine(site, "API", "web.config"));
            Assert.Equal(@"D:\Pics", (string)api.Descendants("add").First().Attribute("value"));
            // In the API config the first add is the pictures path under appSettings and the last
            // is the EIOBoardConnection connection string.
            Assert.Equal("Data Source=.;Initial Catalog=Board", (string)api.Descendants("add").Last().Attribute("connectionString"));
            Assert.Contains("window.__env.URL = `${window.location.origin}/eio/`;", File.ReadAllText(Path.Combine(site, "VMSuite", "env.js")));
            Assert.Contains("window.__env.apiUrl = `${window.location.origin}/eio/api/`;", File.ReadAllText(Path.Combine(site, "v2", "env.js")));
        }

        [Fact]
        public void UpdateWebConfigSettingsFailsWhenTheBrokenWebConfigIsCancelled()
        {
            string site = Path.Combine(TestHost.StandInHome, "web21b");
            Directory.CreateDirectory(site);
            // Truncated XML, so loading this web.config fails.
            File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><appSettings>");

            var run = TestHost.Run("UpdateWebConfigSettings", "EIOBOARD=" + site, "WEB_SITE_LOCATION=rdoNewWebSite", "userpictures_Dir=D:\\Pics", "UserFiles_Dir=D:\\Files", "Log_Dir=D:\\Logs");

            Assert.Equal(ActionResult.Failure, run.Result);
            // Exactly one error dialog is recorded before the action returns Failure.
            Assert.Single(TestHost.Dialogs);
        }

        [Fact]
        public void LoadActionInfoReadsIisOverEveryLevelAndSavesTheInstallInfo()
        {
            string root = Path.Combine(TestHost.StandInHome, "shop");
            string app = Path.Combine(TestHost.StandInHome, "shop-eio");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "web.config"), "<configuration><system.webServer><directoryBrowse enabled=\"true\" /></system.webServer></configuration>");
            // Three levels disagree. Globally, handlers allow Read and directory browsing is off;
            // the location Shop/eio allows "Read, Script"; the app's own web.config turns browsing
            // on. The expected results take the deepest level: "Read,Script" without the space,
            // and browsing True.
            WriteIis("<add name=\"DefaultAppPool\" />",
                "<site name=\"Shop\" id=\"2\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + root + "\" /></application>"
                + "<application path=\"/eio\"><virtualDirectory path=\"/\" physicalPath=\"" + app + "\" /></application></site>",
                "<system.webServer><handlers accessPolicy=\"Read\" /><directoryBrowse enabled=\"false\" /></system.webServer>"
                + "<location path=\"Shop/eio\"><system.webServer><handlers accessPolicy=\"Read, Script\" /></system.webServer></location>");

            // The server name has a trailing space, which the expected connection string no longer
            // has; the password goes into that string but must not appear in ACTION_PREVIEW.
            var run = TestHost.Run("LoadActionInfo", "INSTALL_SQLSERVER=rdoUseExistingSQLServer", @"SQL_SERVER_NAME=.\SQLEXPRESS ", "DATABASE_NAME=Board", "DATABASE_USERNAME=sa", "DATABASE_PASSWORD=Pass#1",
                @"APPDIR=C:\Apps\", @"EIOBOARD=C:\Apps\Web\", "WEB_SITE_LOCATION=rdoVirtualDirectory", "SELECTED_VIRTUAL_DIR_PARENT_WEBSITE=Shop", "VIRTUAL_DIR_NAME=eio");

            Assert.Equal(ActionResult.Success, run.Result);
            Assert.Empty(TestHost.Dialogs);
            // ".\SQLEXPRESS " with sa/Pass#1 and Board becomes "Data Source=.\SQLEXPRESS;User
            // ID=sa;Password=Pass#1;Initial Catalog=Board;Min Pool Size=7".
            Assert.Equal(@"Data Source=.\SQLEXPRESS;User ID=sa;Password=Pass#1;Initial Catalog=Board;Min Pool Size=7", run.Session["SQL_SERVER_CONNECTION_STRING"]);
            Assert.Equal("Read,Script", run.Session["ACCESS_FLAGS_VALUES"]);
            Assert.Equal("True", run.Session["ENABLE_DIR_BROWSING"]);
            // SITE_PATH is the parent site's root folder with a backslash appended, not the eio
            // application's folder.
            Assert.Equal(root + "\\", run.Session["SITE_PATH"]);
            Assert.Contains("Virtual Directory : eio", run.Session["ACTION_PREVIEW"]);
            Assert.DoesNotContain("Pass#1", run.Session["ACTION_PREVIEW"]);
            // With an existing SQL Server chosen, the SQLServerExpress2_1 feature is expected to
            // be requested as Advertised.
            Assert.Equal(InstallState.Advertised, run.Session.Features["SQLServerExpress2_1"].RequestState);
            using (RegistryKey saved = Registry.CurrentUser.OpenSubKey(@"Software\Sytaria"))
            {
                Assert.Equal("Shop", saved.GetValue("SiteName"));
                Assert.Equal("eio", saved.GetValue("VirtualDir"));
                Assert.Equal("Read,Script", saved.GetValue("SiteAccessPolicy"));
                // The saved password must be stored as a binary value, not as a string.
                Assert.Equal(RegistryValueKind.Binary, saved.GetValueKind("DBPassword"));
            }
        }

        [Fact]
        public void InitializingParametersFindsTheInstalledSiteAndDatabase()
        {
            string appDir = UpgradeSite("app17", "UPG17", true);
            // Connects with the sa login that UpgradeSite wrote into server.xml and the site's
            // web.config.
            Server server = new Server(new ServerConnection { ServerInstance = @".\UPG17", LoginSecure = false, Login = "sa", Password = "Pa55word" });
            // Organization 7 has two current customer rows, and the expected key is KEY-2, from
            // the row with the higher SytariaCustomerSys.
            server.Databases["Board"].ExecuteNonQuery("CREATE TABLE Organizations (OrganizationSys INT, Name TEXT, PrimaryOrganization INT, Intranet INT, CurrentValue INT);"
                + "CREATE TABLE SytariaCustomers (SytariaCustomerSys INT, OrganizationSys INT, RegistrationCode TEXT, CurrentValue INT);"
                + "INSERT INTO Organizations VALUES (7, 'Acme', 1, 1, 1); INSERT INTO SytariaCustomers VALUES (1, 7, 'OLD-KEY', 1); INSERT INTO SytariaCustomers VALUES (2, 7, 'KEY-2', 1);");

            Session session = TestHost.Run("InitializingParameters", "IS_UPGRADE=True", "IS_LATEST_INSTALLER=True", "SQL_SERVER_VERSION=2019", "APPDIR=" + appDir).Session;

            // "{}" is what RETRY_MSG and SITE_NAME hold when nothing was reported or found;
            // compare the missing-database test.
            Assert.Equal("{}", session["RETRY_MSG"]);
            Assert.Equal("Board Site", session["SITE_NAME"]);
            Assert.Equal("rdoNewWebSite", session["WEB_SITE_LOCATION"]);
            // SITE_PATH is the folder holding the web.config, with a trailing backslash. The ports
            // come from Board Site's own bindings, not Other's 9090/9443.
            Assert.Equal(appDir + @"\EIOBoard\", session["SITE_PATH"]);
            Assert.Equal("8080", session["TCP_PORT"]);
            Assert.Equal("8443", session["SSL_PORT"]);
            Assert.Equal(@".\UPG17", session["EXIST_SQL_SERVER_NAME"]);
            Assert.Equal("Board", session["DATABASE_NAME"]);
            Assert.Equal("True", session["IS_DB_VALID"]);
            Assert.Equal("KEY-2", session["INSTALLATION_KEY"]);
            Assert.Equal("Acme", session["ORGANIZATION_NAME"]);
            // Key verification is expected to report Failed here even though the key and
            // organization were read.
            Assert.Equal("Failed", session["INSTALLATION_KEY_VERIFIED"]);

            // As a virtual directory the site does not end the search, and its own bindings count.
            File.WriteAllText(ApplicationHost, File.ReadAllText(ApplicationHost).Replace("\"/WebService\"", "\"/EIOBoard/WebService\""));
            session = TestHost.Run("InitializingParameters", "IS_UPGRADE=True", "IS_LATEST_INSTALLER=True", "SQL_SERVER_VERSION=2019", "APPDIR=" + appDir).Session;
            Assert.Equal("rdoVirtualDirectory", session["WEB_SITE_LOCATION"]);
            Assert.Equal("8080", session["TCP_PORT"]);
        }

        [Fact]
        public void InitializingParametersReportsAMissingDatabaseInRetryMsg()
        {
            string appDir = UpgradeSite("app17b", "UPG17B", false);
            // The site's folder given as the default path without its leading character is still
            // the new site at the default path.
            File.WriteAllText(ApplicationHost, File.ReadAllText(ApplicationHost).Replace("\"" + appDir + @"\EIOBoard\WebService", "\"" + appDir.Substring(1) + @"\EIOBoard\WebService"));

            var run = TestHost.Run("InitializingParameters", "IS_UPGRADE=True", "IS_LATEST_INSTALLER=True", "SQL_SERVER_VERSION=2019", "APPDIR=" + appDir);

            // Without Board.mdf the message lands in RETRY_MSG, SITE_NAME stays "{}", and the same
            // text reaches a dialog.
            Assert.Equal("EIOBoard Database is not found", run.Session["RETRY_MSG"]);
            Assert.Equal("{}", run.Session["SITE_NAME"]);
            Assert.Contains(TestHost.Dialogs, d => d.Contains("EIOBoard Database is not found"));
        }

        /// <summary>
        /// An installed site under APPDIR (its web.config naming database Board) in IIS as a new
        /// site before another site, and a running SQL Server instance, with database Board when
        /// asked; answers APPDIR.
        /// </summary>
        private static string UpgradeSite(string folder, string instance, bool withDatabase)
        {
            string appDir = Path.Combine(TestHost.StandInHome, folder);
            Directory.CreateDirectory(Path.Combine(appDir, "EIOBoard", "WebService"));
            // The connection names the instance and the Board database, which
            // InitializingParameters reads back as EXIST_SQL_SERVER_NAME and DATABASE_NAME.
            File.WriteAllText(Path.Combine(appDir, "EIOBoard", "web.config"), "<configuration><appSettings><add key=\"SQLConnection\" value=\"Server=.\\" + instance + ";Database=Board;User ID=sa;Password=Pa55word\" /></appSettings></configuration>");
            // Board Site comes first, with its root at appDir and a WebService application under
            // EIOBoard. Other has different ports, so the asserted ports prove they came from the
            // matched site.
            WriteIis("<add name=\"DefaultAppPool\" />", "<site name=\"Board Site\" id=\"3\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + appDir + "\" /></application>"
                + "<application path=\"/WebService\"><virtualDirectory path=\"/\" physicalPath=\"" + appDir + @"\EIOBoard\WebService"" /></application>"
                + "<bindings><binding protocol=\"http\" bindingInformation=\"*:8080:\" /><binding protocol=\"https\" bindingInformation=\"*:8443:\" /></bindings></site>"
                + "<site name=\"Other\" id=\"4\"><bindings><binding protocol=\"http\" bindingInformation=\"*:9090:\" /><binding protocol=\"https\" bindingInformation=\"*:9443:\" /></bindings></site>");

            // Each instance is a folder sqlserver/local/<instance> holding server.xml and a Data
            // folder.
            string dir = Path.Combine(TestHost.StandInHome, "sqlserver", "local", instance);
            Directory.CreateDirectory(Path.Combine(dir, "Data"));
            string database = string.Empty;
            if (withDatabase)
            {
                // An empty .mdf is enough: server.xml is what lists the database, pointing to this
                // file.
                File.WriteAllBytes(Path.Combine(dir, "Data", "Board.mdf"), new byte[0]);
                database = "<database name=\"Board\" file=\"" + Path.Combine(dir, "Data", "Board.mdf") + "\" />";
            }
            // running="true" and the sa login with password Pa55word match the connection string
            // written at 498.
            File.WriteAllText(Path.Combine(dir, "server.xml"), "<server version=\"15.0.2000.5\" platform=\"NT x64\" collation=\"SQL_Latin1_General_CP1_CI_AS\" serviceAccount=\"NT Service\\MSSQL$" + instance + "\" running=\"true\"><login name=\"sa\" password=\"Pa55word\" />" + database + "</server>");
            return appDir;
        }
    }
}
