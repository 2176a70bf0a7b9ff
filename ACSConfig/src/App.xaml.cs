/*
 * Runs as either a console tool or a configuration window, depending on whether the process
 * received arguments. With arguments, the first one picks help, certificate encryption,
 * certificate decryption or a set of database commands, and the process exits with that run's
 * code. Without arguments, a non-administrator instance relaunches itself elevated and exits, so
 * only an elevated instance reaches the window. Encryption and decryption look up one certificate
 * by subject distinguished name, first in the current user's personal store and then the
 * machine's, and use RSA with OAEP SHA-256 padding. Any failure in console mode prints the message
 * and usage text and yields exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Connectors;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace ACSConfig
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Console mode never requests elevation and never opens the window, because
            // Environment.Exit ends the process with the returned code: 0 on success, 1 on
            // failure.
            if (e.Args.Length > 0)
            {
                Environment.Exit(HandleArgsSilently(e.Args));
            }
            else if (!IsRunningAsAdministrator)
            {
                // Relaunches this same executable; no arguments need forwarding because this
                // branch only runs when there are none.
                System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                // The "runas" verb makes Windows start the new process elevated, which shows the
                // elevation prompt.
                processInfo.Verb = "runas";
                try
                {
                    System.Diagnostics.Process.Start(processInfo);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Declining the elevation prompt lands here; the process still exits below.
                }
                // The unelevated instance exits whether or not the elevated start succeeded, so
                // the window is only ever shown by an administrator instance.
                Environment.Exit(0);
            }

            // Reached only with no arguments and an administrator token.
            base.OnStartup(e);
        }

        /// <summary>
        /// The mode is chosen from the first argument only, compared without regard to case, so
        /// "-encrypt" and "-decrypt" take effect only in first position. In the database branch the
        /// flags combine: "-listconfig -testdb" lists the configuration and then tests the
        /// connection in one run.
        /// </summary>
        private int HandleArgsSilently(string[] args)
        {
            try
            {
                if (args[0].ToLowerInvariant() == "-help")
                {
                    PrintUsageInfo();
                    return 0;
                }
                else if (args[0].ToLowerInvariant() == "-encrypt")
                {
                    // This opion needs to encrypt the password passed on the -encrypt parameter with a certificate that has a cert subject name passed on the -certSubjectName parameter
                    // Need to get the byte[] back from the EncryptString and turn it into a base64 encoded string
                    byte[] encodedPass = EncryptString(args);
                    // Base64 makes the cipher bytes printable, and the decrypt mode reverses it
                    // with Convert.FromBase64String before decrypting.
                    Console.Out.WriteLine(Convert.ToBase64String(encodedPass));
                }
                else if (args[0].ToLowerInvariant() == "-decrypt")
                {
                    // This opion needs to decrypt the password passed on the -decrypt parameter with a certificate that has a cert subject name passed on the -certSubjectName parameter
                    // Need to get the byte[] back from the DecryptString and write it as a UTF-8 string
                    byte[] decryptPass = DecryptString(args);
                    Console.Out.WriteLine(Encoding.UTF8.GetString(decryptPass));
                } 
                else
                {
                    // ParseArgs ignores tokens it does not recognise, so a misspelt flag silently
                    // does nothing rather than failing.
                    ParseArgs(args, out string dbServer, out string dbName, out string appUser, out string appPassword, 
                                    out string adminUser, out string adminPassword, out bool updateDb, out bool testDb, out bool listConfig, 
                                    out string forceInstallPath, out bool fakeDb, out bool useWindowsAuthentication);

                    // Listing happens before any change below, so it shows the configuration as it
                    // stood before this run; it is a static call and needs no connector.
                    if (listConfig)
                    {
                        string currentConfig = AcsConfigTools.ListDatabaseConfiguration(forceInstallPath);
                        Console.Out.WriteLine(currentConfig);
                    }

                    // With -fakedb the tools get a connector that only prints the SQL it receives,
                    // so commands can be exercised without a database.
                    AcsConfigTools configTools = GetAcsConfigTools(fakeDb);

                    // A server name selects the full configuration write, which also takes the app
                    // password; "-apppassword" alone only replaces the password. For example
                    // "-apppassword x" calls SetDatabasePassword, while "-dbserver s -dbname d
                    // -apppassword x" calls SetDatabaseConfiguration.
                    if (dbServer != null)
                    {
                        configTools.SetDatabaseConfiguration(dbServer, dbName, appUser, appPassword, useWindowsAuthentication, out string message, forceInstallPath);
                        Console.Out.WriteLine(message);
                    } 
                    else if (appPassword != null)
                    {
                        string message = configTools.SetDatabasePassword(appPassword, forceInstallPath);
                        Console.Out.WriteLine(message);
                    }

                    // Update runs after any configuration write and the test runs last, so one
                    // invocation can configure, create or update the database, and then check the
                    // result.
                    if (updateDb)
                    {
                        configTools.UpdateDatabase(adminUser, adminPassword, out string message, forceInstallPath);
                        Console.Out.WriteLine(message);
                    }

                    if (testDb)
                    {
                        configTools.TestDatabase(out string message, forceInstallPath);
                        Console.Out.WriteLine(message);
                    }
                }                
            }
            catch (Exception ex)
            {
                // The message goes to standard error and the usage text to standard output,
                // followed by exit code 1.
                Console.Error.WriteLine(ex.Message);
                Console.Out.WriteLine("");
                Console.Out.WriteLine("");
                PrintUsageInfo();
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// The server manager is passed as a factory delegate rather than an instance, so each call
        /// of the delegate builds a new manager of the chosen kind.
        /// </summary>
        private static AcsConfigTools GetAcsConfigTools(bool fakeDb)
        {
            IDatabaseConnector connector;
            Func<IServerManager> getServerManager;
            if (fakeDb)
            {
                connector = new FakeCoreDatabaseConnector();
                getServerManager = () => new FakeServerManager();
            }
            else
            {
                connector = new CoreDatabaseConnector();
                getServerManager = () => new AcsConfigServerManager();
            }

            return new AcsConfigTools(connector, getServerManager);
        }

        private static void PrintUsageInfo()
        {
            Console.Out.WriteLine("Usage information:");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- List current configuration ---");
            Console.Out.WriteLine("    Lists the current configuration settings.");
            Console.Out.WriteLine("     Syntax:  acsconfig.exe -listconfig");
            Console.Out.WriteLine("    Example:  acsconfig.exe -listconfig");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- Set database password ---");
            Console.Out.WriteLine("    Changes the database password that Selmevex Core Server uses to access the SQL Server database (this is only applicable when using SQL Authentication).");
            Console.Out.WriteLine("     Syntax:  acsconfig.exe -apppassword <application password>");
            Console.Out.WriteLine("    Example:  acsconfig.exe -apppassword \"newpassword\"");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- Set database configuration ---");
            Console.Out.WriteLine("    Sets up the database connection in the config files.");
            Console.Out.WriteLine("     Syntax:   acsconfig.exe -dbserver <SQL Server Instance Name> -dbname <database name> [-appuser <application user> -apppassword <application password>]|[-usewindowsauthentication]");
            Console.Out.WriteLine("    Example:   acsconfig.exe -dbserver \"servername\\SQLExpress\" -dbname \"SelmevexCore\" -appuser \"SelmevexCoreUser\" -apppassword \"password\"");
            Console.Out.WriteLine("    Example:   acsconfig.exe -dbserver \"servername\\SQLExpress\" -dbname \"SelmevexCore\" -usewindowsauthentication");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- Update the database ---");
            Console.Out.WriteLine("    Creates or updates the database according to the configured database settings. You need to have the database settings configured before doing this.");
            Console.Out.WriteLine("     Syntax:   acsconfig.exe -updatedb -adminuser <user with create/update db access> -adminpassword <admin user password>");
            Console.Out.WriteLine("    Example:   acsconfig.exe -updatedb -adminuser \"SelmevexCoreAdmin\" -adminpassword \"password\"");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- Test the database connection ---");
            Console.Out.WriteLine("    Attempts connection to the database according to the configured database settings.");
            Console.Out.WriteLine("     Syntax:   acsconfig.exe -testdb");
            Console.Out.WriteLine("    Example:   acsconfig.exe -testdb");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("");

            Console.Out.WriteLine("--- Encrypt password with x.509 certificate ---");
            Console.Out.WriteLine("    Outputs the password after encrypting with the x.509 certificate of the specified subject");
            Console.Out.WriteLine("     Syntax:   acsconfig.exe -encrypt \"[password]\" -certSubjectName \"[certSubject]\"");
            // The subject string must match exactly because the lookup searches by subject
            // distinguished name.
            Console.Out.WriteLine("         [certSubject] format:   the field of the subject should have no spaces around the equal sign and, in the case of multiple fields, should be delimited with a comma and space");
            Console.Out.WriteLine("    Example:   acsconfig.exe -encrypt \"examplepassword\" -certSubjectName \"CN=ExampleCN\"");
            Console.Out.WriteLine("    Example:   acsconfig.exe -encrypt \"examplepassword\" -certSubjectName \"CN=ExampleCN, OU=ExampleOU, O=ExampleO, L=ExampleL, S=ExampleS, C=ExampleC\"");
            Console.Out.WriteLine("");
            Console.Out.WriteLine("--- Decrypt password with x.509 certificate ---");
            Console.Out.WriteLine("    Outputs the original password after decrypting with the x.509 certificate of the specified subject");
            Console.Out.WriteLine("     Syntax:   acsconfig.exe -decrypt \"[encryptedPassword]\" -certSubjectName \"[certSubject]\"");
            Console.Out.WriteLine("         [certSubject] format:   the field of the subject should have no spaces around the equal sign and, in the case of multiple fields, should be delimited with a comma and space");
            Console.Out.WriteLine("    Example:   acsconfig.exe -decrypt \"examplepassword\" -certSubjectName \"CN=ExampleCN\"");
            Console.Out.WriteLine("");
        }

        /// <summary>
        /// Every output is reset first so callers can test for null or false to see which flags
        /// were given. Flags that take a value consume the next argument through ++i; a repeated
        /// flag overwrites the earlier value. A value flag in last position makes args[++i] go out
        /// of range, and that exception is rethrown below with a parsing prefix.
        /// </summary>
        private static void ParseArgs(string[] args, out string dbServer, out string dbName, out string appUser, out string appPassword, out string adminUser, out string adminPassword, out bool updateDb, out bool testDb, out bool listConfig, out string forceInstallPath, out bool fakeDb, out bool useWindowsAuthentication)
        {
            dbServer = null;
            dbName = null;
            appUser = null;
            appPassword = null;
            adminUser = null;
            adminPassword = null;
            updateDb = false;
            testDb = false;
            fakeDb = false;
            listConfig = false;
            forceInstallPath = null;
            useWindowsAuthentication = false;

            int i = 0;
            try
            {
                for (; i < args.Length; i++)
                {
                    // Tokens are lowercased, so "-DBServer" and "-dbserver" are treated alike.
                    switch (args[i].ToLower())
                    {
                        case "-dbserver": { dbServer = args[++i]; break; }
                        case "-dbname": { dbName = args[++i]; break; }
                        case "-appuser": { appUser = args[++i]; break; }
                        case "-usewindowsauthentication": { useWindowsAuthentication = true; break; }
                        case "-apppassword": { appPassword = args[++i]; break; }
                        case "-adminuser": { adminUser = args[++i]; break; }
                        case "-adminpassword": { adminPassword = args[++i]; break; }
                        case "-updatedb": { updateDb = true; break; }
                        case "-testdb": { testDb = true; break; }
                        case "-listconfig": { listConfig = true; break; }
                        case "-forceinstallpath": { forceInstallPath = args[++i]; break; }
                        case "-fakedb": { fakeDb = true; break; }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps the failure so the printed message says it came from argument parsing.
                throw new Exception("An exception occurred when parsing arguments:  " + ex.Message);
            }
        }

        /// <summary>
        /// Scans every argument for the text and the subject name, so "-certSubjectName" may appear
        /// anywhere after "-encrypt". The text is UTF-8 encoded and only the certificate's public
        /// key is used, so encrypting needs no private key.
        /// </summary>
        private static byte[] EncryptString(string[] args)
        {
            byte[] toEncrypt = null;
            string certSubjectName = null;

            int i = 0;
            try
            {
                for (; i < args.Length; i++)
                {
                    switch (args[i].ToLower())
                    {
                        case "-encrypt": { toEncrypt = Encoding.UTF8.GetBytes(args[++i]); break; }
                        case "-certsubjectname": { certSubjectName = args[++i]; break; }
                    }
                }

                // The machine store is searched only when the user store gives null, that is when
                // it has no match or more than one.
                X509Certificate2 clientCertificate = GetClientCertificate(StoreLocation.CurrentUser, certSubjectName) ?? GetClientCertificate(StoreLocation.LocalMachine, certSubjectName);

                if (clientCertificate is null)
                {
                    throw new Exception($"Certificate not found with subject {certSubjectName}");
                }

                using (RSA publicKey = clientCertificate.GetRSAPublicKey())
                {
                    // OAEP with SHA-256 limits the input to the key size minus 66 bytes: a
                    // 2048-bit key (256 bytes) accepts at most 256 − 2·32 − 2 = 190 bytes of UTF-8
                    // text, and longer input throws, which is wrapped below.
                    return publicKey.Encrypt(toEncrypt, RSAEncryptionPadding.OaepSHA256);
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including a missing certificate, reaches the caller with
                // this prefix.
                throw new Exception("An exception occurred when encrypting string:  " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors EncryptString: the value after "-decrypt" must be the Base64 text printed by the
        /// encrypt mode, and the same certificate must have its private key available. There is no
        /// wrapper here, so errors reach the caller's handler with their own message.
        /// </summary>
        private static byte[] DecryptString(string[] args)
        {
            string certSubjectName = null;
            string decryptThis = null;

            int i = 0;
            for (; i < args.Length; i++)
            {
                switch (args[i].ToLower())
                {
                    case "-decrypt": { decryptThis = args[++i]; break; }
                    case "-certsubjectname": { certSubjectName = args[++i]; break; }
                }
            }

            X509Certificate2 clientCertificate = GetClientCertificate(StoreLocation.CurrentUser, certSubjectName) ?? GetClientCertificate(StoreLocation.LocalMachine, certSubjectName);

            if (clientCertificate is null)
            {
                throw new Exception($"Certificate not found with subject {certSubjectName}");
            }

            byte[] plainBytes = null;
            using (RSA privateKey = clientCertificate.GetRSAPrivateKey())
            {
                plainBytes = Convert.FromBase64String(decryptThis);
                // Padding must match the encrypt side; OAEP SHA-256 is used on both.
                return privateKey.Decrypt(plainBytes, RSAEncryptionPadding.OaepSHA256);
            }
        }

        /// <summary>
        /// Opens the personal ("My") store of the given location read-only and requires exactly one
        /// match; zero or several matches return null so the caller can try another store or report
        /// the subject. The finally block closes the store on every path, including exceptions.
        /// </summary>
        private static X509Certificate2 GetClientCertificate(StoreLocation storeLocation, string certSubjectName)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, storeLocation);
                store.Open(OpenFlags.ReadOnly);

                // The third argument keeps only certificates that pass chain validation, so an
                // expired or untrusted certificate counts as not found.
                X509Certificate2Collection cert = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certSubjectName, true);
                if (cert.Count != 1)
                {
                    return null;
                }

                return cert[0];
            }
            finally
            {
                store?.Close();
            }
        }

        /// <summary>
        /// Checks whether the current token is in the local Administrators group; under User
        /// Account Control an unelevated administrator's filtered token reports false, which
        /// triggers the relaunch in OnStartup.
        /// </summary>
        static bool IsRunningAsAdministrator
        {
            get
            {
                var wi = WindowsIdentity.GetCurrent();
                var wp = new WindowsPrincipal(wi);

                return wp.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
