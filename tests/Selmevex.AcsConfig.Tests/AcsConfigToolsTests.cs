/*
 * Drives the acsconfig command-line jobs through AcsConfigTools, either over the real database
 * connector and web server manager or over fakes that print what they would do. Each test builds a
 * throwaway InstallFolder holding a daemon config and a web.config. Jobs write connection settings
 * into both files, and ReadDatabaseConfiguration reads them back. WithApplicationHost points
 * APPLICATIONHOST_CONFIG at a temporary web server configuration and returns its contents after
 * the job, while CaptureConsole collects what the fakes print. Both touch process-wide state, so
 * test parallelization is off for the whole assembly.
 */
using System;
using System.IO;
using System.Xml.Linq;
using ACSConfig;
using Microsoft.Web.Administration;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selmevex.AcsConfig.Tests
{
    /// <summary>
    /// The command-line jobs of acsconfig as App.OnStartup runs them: AcsConfigTools over the real
    /// connector and web server (CoreDatabaseConnector, AcsConfigServerManager) or over the -fakedb ones.
    /// </summary>
    public class AcsConfigToolsTests
    {
        /// <summary>
        /// A fresh tool set on every call, with the server manager handed over as a factory
        /// delegate rather than as an instance.
        /// </summary>
        static AcsConfigTools RealTools()
        {
            return new AcsConfigTools(new CoreDatabaseConnector(), () => new AcsConfigServerManager());
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores the previous writer in finally, so a
        /// throwing action cannot leave the console redirected for later tests.
        /// </summary>
        static string CaptureConsole(Action action)
        {
            TextWriter previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        /// <summary>
        /// Writes the given configuration to a temp file and sets APPLICATIONHOST_CONFIG to it
        /// while the action runs. The file is read back before the finally block clears the
        /// variable and deletes the file, so the returned text is what the action left behind.
        /// </summary>
        static string WithApplicationHost(string content, Action action)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", file);
            try
            {
                action();
                return File.ReadAllText(file);
            }
            finally
            {
                Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", null);
                File.Delete(file);
            }
        }

        [Fact]
        public void ListConfigShowsEachConfigurationFile()
        {
            using (var install = new InstallFolder())
            {
                string listing = AcsConfigTools.ListDatabaseConfiguration(install.Path);

                // Each of the two configuration files appears in the listing together with its
                // server and user.
                Assert.Contains("Configuration file:  " + install.DaemonConfig, listing);
                Assert.Contains("Configuration file:  " + install.WebConfig, listing);
                Assert.Contains("Database server:   127.0.0.1", listing);
                Assert.Contains("Application user:  selmevex", listing);
                // The listing shows the user but must not show the password the template holds.
                Assert.DoesNotContain("Password=selmevex", listing);
            }
        }

        [Fact]
        public void DbServerWritesEveryConfigurationFileAndTheWebServicesAuthentication()
        {
            using (var install = new InstallFolder())
            {
                string host = WithApplicationHost(
                    "<applicationHost><site id=\"1\" name=\"Default Web Site\"><application path=\"/coreservice\" physicalPath=\"" + install.Path + "\" /></site></applicationHost>",
                    () =>
                    {
                        // The password contains a semicolon, the connection string's separator, so
                        // the expected string below checks that it is written quoted.
                        Assert.True(RealTools().SetDatabaseConfiguration("db.example", "automation", "appuser", "secret;1", false, out string message, install.Path));
                        // The application under /coreservice named in the host content is switched
                        // to anonymous authentication, and the message says so.
                        Assert.Contains("http://localhost/coreservice use anonymous authentication", message);
                    });

                // The daemon config and the web.config must each hold the same rewritten
                // connection string.
                foreach (string file in new[] { install.DaemonConfig, install.WebConfig })
                {
                    var settings = AcsConfigTools.ReadDatabaseConfiguration(install.Path);
                    Assert.Equal("db.example", settings.Server);
                    Assert.Equal("automation", settings.Database);
                    Assert.Equal("appuser", settings.User);
                    Assert.Equal("secret;1", settings.Password);
                    // The provider and the port stay as they were; the rest of the file too.
                    Assert.Equal("Connection Type=SqlServerOnPostgres.PgConnection, SqlServerOnPostgres;Host=db.example;Port=5432;Database=automation;Username=appuser;Password=\"secret;1\"",
                        (string)XDocument.Load(file).Root.Element("connectionStrings").Element("add").Attribute("connectionString"));
                }
                // The appSettings that InstallFolder added to web.config survive the rewrite.
                Assert.Contains("Selmevex.Logging.Directory", File.ReadAllText(install.WebConfig));
                // The job adds a section element to the host file that turns Windows
                // authentication off at the location of the coreservice application.
                XElement section = XDocument.Parse(host).Root.Element("section");
                Assert.Equal("system.webServer/security/authentication/windowsAuthentication", (string)section.Attribute("name"));
                Assert.Equal("Default Web Site/coreservice", (string)section.Attribute("location"));
                Assert.Equal("false", (string)section.Attribute("enabled"));
            }
        }

        [Fact]
        public void PasswordRulesUnderSqlAndWindowsAuthentication()
        {
            using (var install = new InstallFolder())
            {
                // -appuser without -apppassword keeps the password the files hold; -apppassword alone changes it.
                RealTools().SetDatabaseConfiguration("127.0.0.1", "selmevex", "other", null, false, out string message, install.Path);
                // selmevex is the password the template holds, so reading it here shows that a
                // null password left the old one in place.
                Assert.Equal("selmevex", AcsConfigTools.ReadDatabaseConfiguration(install.Path).Password);
                RealTools().SetDatabasePassword("changed", install.Path);
                Assert.Equal("changed", AcsConfigTools.ReadDatabaseConfiguration(install.Path).Password);

                // Windows Authentication drops the login; a password no longer applies.
                RealTools().SetDatabaseConfiguration("127.0.0.1", "selmevex", null, null, true, out message, install.Path);
                DatabaseConnectionString settings = AcsConfigTools.ReadDatabaseConfiguration(install.Path);
                Assert.True(settings.UseWindowsAuthentication);
                Assert.Null(settings.User);
                Assert.Null(settings.Password);
                // With no SQL login left there is nothing to attach a password to, so
                // SetDatabasePassword throws instead of writing.
                Assert.Throws<InvalidOperationException>(() => RealTools().SetDatabasePassword("again", install.Path));
            }
        }

        [Fact]
        public void DbServerWithoutDbNameIsRefused()
        {
            using (var install = new InstallFolder())
            {
                string before = File.ReadAllText(install.DaemonConfig);

                // A null database name is refused with this exact message.
                var refused = Assert.Throws<ArgumentException>(() => RealTools().SetDatabaseConfiguration("127.0.0.1", null, "selmevex", "selmevex", false, out string message, install.Path));
                Assert.Equal("Please specify the database name.", refused.Message);
                // SQL authentication with no login is refused as well.
                refused = Assert.Throws<ArgumentException>(() => RealTools().SetDatabaseConfiguration("127.0.0.1", "selmevex", null, null, false, out string message, install.Path));
                Assert.Equal("Please specify the database login you wish to run the application.", refused.Message);
                // Neither refusal may touch the files: the daemon config is byte for byte what it
                // was before.
                Assert.Equal(before, File.ReadAllText(install.DaemonConfig));
            }
        }

        [Fact]
        public void UpdateDbAndTestDbOnTheLocalDatabase()
        {
            using (var install = new InstallFolder())
            {
                // One tool instance is reused for the update, both tests and the password change,
                // all against the database the template points at.
                AcsConfigTools tools = RealTools();

                // Runs the update with the given administrator login; the message reports the
                // database's collation.
                tools.UpdateDatabase("selmevex", "selmevex", out string updated, install.Path);
                Assert.Contains("The database selmevex on 127.0.0.1 (collation ", updated);
                Assert.True(tools.TestDatabase(out string tested, install.Path), tested);
                Assert.Contains("the tables recipes, temp_recipes, runs, servers, log_entries can be read", tested);

                // After a wrong password is stored, the next test returns false with an
                // explanatory message rather than throwing.
                tools.SetDatabasePassword("wrong", install.Path);
                Assert.False(tools.TestDatabase(out tested, install.Path));
                Assert.Contains("The database test failed", tested);
                // Updating without an administrator login is refused.
                Assert.Throws<ArgumentException>(() => tools.UpdateDatabase(null, null, out updated, install.Path));
            }
        }

        [Fact]
        public void FakeDbPrintsTheSqlAndWebServerChanges()
        {
            using (var install = new InstallFolder())
            {
                // The fake connector and server manager print each call instead of touching a
                // database or web server.
                var tools = new AcsConfigTools(new FakeCoreDatabaseConnector(), () => new FakeServerManager());
                // Declared outside the lambda so the out results can be read after CaptureConsole
                // returns; it ends up holding UpdateDatabase's message.
                string message = null;

                string printed = CaptureConsole(() =>
                {
                    tools.SetDatabaseConfiguration("127.0.0.1", "selmevex", null, null, true, out message, install.Path);
                    tools.UpdateDatabase("admin", "pw", out message, install.Path);
                });

                // The virtual directory change, the collation query and the schema script all
                // appear in the printed output, and the fake's collation ends up in the message.
                Assert.Contains("ConfigureVirtualDirectory:  virtualDirectory='Automation' useWindowsAuthentication='True'", printed);
                Assert.Contains("Query:  sql='select datcollate from pg_database", printed);
                Assert.Contains("NonQuery:  sql='-- The automation database: recipes", printed);
                Assert.Contains("(collation SQL_Latin1_General_CP1_CI_AS)", message);
            }
        }

        [Fact]
        public void SslFlagsOfTheDefaultWebSite()
        {
            // Host configuration in which the Default Web Site's access section sets sslFlags.
            WithApplicationHost(
                "<applicationHost><site id=\"1\" name=\"Default Web Site\" /><section name=\"system.webServer/security/access\" location=\"Default Web Site\" sslFlags=\"40\" /></applicationHost>",
                () =>
                {
                    using (var manager = new AcsConfigServerManager())
                    {
                        // The manager reads that flag as SSL being required, and then refuses to
                        // configure the virtual directory.
                        Assert.True(manager.IsSslRequired());
                        Assert.Throws<InvalidOperationException>(() => manager.ConfigureVirtualDirectory("Automation", true));
                    }
                });
        }
    }
}
