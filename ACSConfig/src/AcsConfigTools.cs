using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Connectors;

namespace ACSConfig
{
    /// <summary>
    /// The configuration jobs of the tool, shared by the command line and the wizard. The settings live
    /// in the configuration files under the install path (the folder of this tool unless
    /// -forceinstallpath names another): every web.config and program .exe.config there that holds the
    /// connection string CoreDBConnection, which the web services and the automation daemon read. The
    /// database jobs run through the given connector, the web server's settings through the given
    /// server manager.
    /// </summary>
    public class AcsConfigTools
    {
        public const string ConnectionStringName = "CoreDBConnection";

        /// <summary>
        /// The web services' applications under the default web site.
        /// </summary>
        public static readonly string[] WebApplications = { "Automation", "CadTransformer", "coreservice" };

        /// <summary>
        /// The tables of the automation schema (Schema/selmevex.sql).
        /// </summary>
        public static readonly string[] SchemaTables = { "recipes", "temp_recipes", "runs", "servers", "log_entries" };

        /// <summary>
        /// The collation of the database the connection is on (the database is PostgreSQL here).
        /// </summary>
        const string CollationSql = "select datcollate from pg_database where datname = current_database()";

        readonly IDatabaseConnector connector;
        readonly Func<IServerManager> getServerManager;

        public AcsConfigTools(IDatabaseConnector connector, Func<IServerManager> getServerManager)
        {
            this.connector = connector;
            this.getServerManager = getServerManager;
        }

        /// <summary>
        /// The forced install path, or the folder this tool runs from.
        /// </summary>
        public static string GetInstallPath(string forceInstallPath)
        {
            if (string.IsNullOrEmpty(forceInstallPath))
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
            if (!Directory.Exists(forceInstallPath))
            {
                throw new DirectoryNotFoundException($"The install path {forceInstallPath} does not exist.");
            }
            return Path.GetFullPath(forceInstallPath);
        }

        /// <summary>
        /// The configuration files under the install path that hold the connection string, by path.
        /// </summary>
        public static List<string> FindConfigurationFiles(string forceInstallPath)
        {
            return Directory.EnumerateFiles(GetInstallPath(forceInstallPath), "*.config", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f).Equals("web.config", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase))
                .Where(f => ReadConnectionString(f) != null)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The connection string of the first configuration file (all files are written alike).
        /// </summary>
        public static DatabaseConnectionString ReadDatabaseConfiguration(string forceInstallPath)
        {
            string file = FindConfigurationFiles(forceInstallPath).FirstOrDefault();
            if (file == null)
            {
                throw new InvalidOperationException(NoConfigurationMessage(forceInstallPath));
            }
            return new DatabaseConnectionString(ReadConnectionString(file));
        }

        public static string ListDatabaseConfiguration(string forceInstallPath)
        {
            var text = new StringBuilder();
            text.AppendLine("Install path:  " + GetInstallPath(forceInstallPath));
            List<string> files = FindConfigurationFiles(forceInstallPath);
            if (files.Count == 0)
            {
                text.AppendLine(NoConfigurationMessage(forceInstallPath));
            }
            foreach (string file in files)
            {
                var settings = new DatabaseConnectionString(ReadConnectionString(file));
                text.AppendLine("Configuration file:  " + file);
                text.AppendLine("    Database server:   " + settings.Server);
                text.AppendLine("    Database name:     " + settings.Database);
                if (settings.UseWindowsAuthentication)
                {
                    text.AppendLine("    Authentication:    Windows Authentication");
                }
                else
                {
                    text.AppendLine("    Authentication:    SQL Authentication");
                    text.AppendLine("    Application user:  " + settings.User);
                    text.AppendLine("    Password:          " + (string.IsNullOrEmpty(settings.Password) ? "(none)" : "********"));
                }
            }
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes the server, database and login into every configuration file, and sets the web
        /// services' authentication on the web server to match. Refuses (throws) a missing server or
        /// database name, and a missing login under SQL Authentication; a null password keeps the one
        /// the files hold. False, with the reason, when a file could not be written.
        /// </summary>
        public bool SetDatabaseConfiguration(string dbServer, string dbName, string appUser, string appPassword, bool useWindowsAuthentication, out string message, string forceInstallPath)
        {
            if (string.IsNullOrEmpty(dbServer))
            {
                throw new ArgumentException("Please specify the database server.");
            }
            if (string.IsNullOrEmpty(dbName))
            {
                throw new ArgumentException("Please specify the database name.");
            }
            if (!useWindowsAuthentication && string.IsNullOrEmpty(appUser))
            {
                throw new ArgumentException("Please specify the database login you wish to run the application.");
            }

            List<string> files = FindConfigurationFiles(forceInstallPath);
            if (files.Count == 0)
            {
                throw new InvalidOperationException(NoConfigurationMessage(forceInstallPath));
            }

            var failed = new List<string>();
            foreach (string file in files)
            {
                try
                {
                    var settings = new DatabaseConnectionString(ReadConnectionString(file));
                    settings.Server = dbServer;
                    settings.Database = dbName;
                    settings.UseWindowsAuthentication = useWindowsAuthentication;
                    if (!useWindowsAuthentication)
                    {
                        settings.User = appUser;
                        if (appPassword != null)
                        {
                            settings.Password = appPassword;
                        }
                    }
                    WriteConnectionString(file, settings.ToString());
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException)
                {
                    failed.Add(file + ": " + ex.Message);
                }
            }

            string webServices = ConfigureWebServices(useWindowsAuthentication);
            if (failed.Count > 0)
            {
                message = "The database configuration could not be written to " + string.Join("; ", failed);
                return false;
            }
            message = $"The database configuration (server {dbServer}, database {dbName}, {AuthenticationName(useWindowsAuthentication, appUser)}) was written to {string.Join(", ", files)}. {webServices}";
            return true;
        }

        /// <summary>
        /// Changes the password of the application login in every configuration file (SQL
        /// Authentication only).
        /// </summary>
        public string SetDatabasePassword(string appPassword, string forceInstallPath)
        {
            List<string> files = FindConfigurationFiles(forceInstallPath);
            if (files.Count == 0)
            {
                throw new InvalidOperationException(NoConfigurationMessage(forceInstallPath));
            }
            foreach (string file in files)
            {
                var settings = new DatabaseConnectionString(ReadConnectionString(file));
                if (settings.UseWindowsAuthentication)
                {
                    throw new InvalidOperationException($"{file} uses Windows Authentication; the database password applies to SQL Authentication only.");
                }
            }
            foreach (string file in files)
            {
                var settings = new DatabaseConnectionString(ReadConnectionString(file));
                settings.Password = appPassword;
                WriteConnectionString(file, settings.ToString());
            }
            return "The database password was changed in " + string.Join(", ", files) + ".";
        }

        /// <summary>
        /// Creates or updates the automation schema (Schema/selmevex.sql, which leaves what exists as it
        /// is) in the configured database, logged in as the given administrator, and lets a different
        /// application login read and write its tables. Throws when it cannot.
        /// </summary>
        public void UpdateDatabase(string adminUser, string adminPassword, out string message, string forceInstallPath)
        {
            if (string.IsNullOrEmpty(adminUser))
            {
                throw new ArgumentException("Please specify the database login you wish to create or update the database.");
            }

            DatabaseConnectionString configured = ReadDatabaseConfiguration(forceInstallPath);
            var admin = new DatabaseConnectionString(configured.ToString());
            admin.UseWindowsAuthentication = false;
            admin.User = adminUser;
            admin.Password = adminPassword ?? string.Empty;

            string schema = File.ReadAllText(SchemaPath);
            string collation = null;
            WithConnection(admin.ToString(), () =>
            {
                ArrayList rows = connector.Query(CollationSql, new Hashtable());
                collation = rows.Count > 0 ? Convert.ToString(((Hashtable)rows[0])[0]) : null;
                connector.NonQuery(schema, new Hashtable());
                if (!configured.UseWindowsAuthentication && !string.IsNullOrEmpty(configured.User) && !configured.User.Equals(adminUser, StringComparison.OrdinalIgnoreCase))
                {
                    connector.NonQuery($"grant select, insert, update, delete on {string.Join(", ", SchemaTables)} to {QuoteName(configured.User)}", new Hashtable());
                }
            });

            message = $"The database {configured.Database} on {configured.Server} (collation {collation}) was created or updated with the schema {Path.GetFileName(SchemaPath)} ({string.Join(", ", SchemaTables)}).";
        }

        /// <summary>
        /// Connects with the configured settings and reads each table of the schema. False, with the
        /// reason, when the connection or a table fails.
        /// </summary>
        public bool TestDatabase(out string message, string forceInstallPath)
        {
            DatabaseConnectionString configured = ReadDatabaseConfiguration(forceInstallPath);
            string who = AuthenticationName(configured.UseWindowsAuthentication, configured.User);
            try
            {
                WithConnection(configured.ToString(), () =>
                {
                    connector.Query(CollationSql, new Hashtable());
                    foreach (string table in SchemaTables)
                    {
                        connector.Query($"select count(*) from {table}", new Hashtable());
                    }
                });
            }
            catch (Exception ex)
            {
                message = $"The database test failed (server {configured.Server}, database {configured.Database}, {who}): {ex.Message}";
                return false;
            }
            message = $"The database test succeeded (server {configured.Server}, database {configured.Database}, {who}): the tables {string.Join(", ", SchemaTables)} can be read.";
            return true;
        }

        /// <summary>
        /// The schema the automation database is made of, copied next to its assembly (where it was
        /// loaded from, not a shadow copy).
        /// </summary>
        public static string SchemaPath
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(CoreDatabaseConnector).Assembly.CodeBase).LocalPath), "Schema", "selmevex.sql"); }
        }

        /// <summary>
        /// Sets Windows or anonymous authentication on each web service application the default web
        /// site has, and says which and how they are reached.
        /// </summary>
        string ConfigureWebServices(bool useWindowsAuthentication)
        {
            using (IServerManager serverManager = getServerManager())
            {
                Site site = serverManager.GetDefaultWebSite();
                var configured = new List<string>();
                if (site != null)
                {
                    foreach (string application in WebApplications)
                    {
                        if (site.Applications["/" + application] != null)
                        {
                            serverManager.ConfigureVirtualDirectory(application, useWindowsAuthentication);
                            configured.Add(application);
                        }
                    }
                }
                if (configured.Count == 0)
                {
                    return "The default web site has none of the web services " + string.Join(", ", WebApplications) + "; the web server was left as it was.";
                }
                serverManager.CommitChanges();
                string scheme = serverManager.IsSslRequired() ? "https" : "http";
                return $"The web services {string.Join(", ", configured.Select(a => scheme + "://localhost/" + a))} use {(useWindowsAuthentication ? "Windows" : "anonymous")} authentication.";
            }
        }

        static void WithConnection(string connectionString, Action action)
        {
            string previous = ConnectionManager.ConnectionString;
            ConnectionManager.ConnectionString = connectionString;
            try
            {
                action();
            }
            finally
            {
                ConnectionManager.ConnectionString = previous;
            }
        }

        static string AuthenticationName(bool useWindowsAuthentication, string user)
        {
            return useWindowsAuthentication ? "Windows Authentication" : "SQL Authentication as " + user;
        }

        static string QuoteName(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        static string NoConfigurationMessage(string forceInstallPath)
        {
            return $"No configuration file with the connection string {ConnectionStringName} was found under {GetInstallPath(forceInstallPath)}.";
        }

        static XElement FindConnectionElement(XDocument document)
        {
            return document.Root?.Element("connectionStrings")?.Elements("add")
                .FirstOrDefault(e => (string)e.Attribute("name") == ConnectionStringName);
        }

        static string ReadConnectionString(string file)
        {
            try
            {
                return (string)FindConnectionElement(XDocument.Load(file))?.Attribute("connectionString");
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        static void WriteConnectionString(string file, string connectionString)
        {
            XDocument document = XDocument.Load(file, LoadOptions.PreserveWhitespace);
            FindConnectionElement(document).SetAttributeValue("connectionString", connectionString);
            document.Save(file, SaveOptions.DisableFormatting);
        }
    }
}
