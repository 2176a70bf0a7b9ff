using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ACSConfig
{
    /// <summary>
    /// A connection string as the configuration files hold it, edited key by key: the server, database,
    /// login and authentication keys are read and written under any of their usual spellings, and every
    /// other key (the provider's "Connection Type", a port) is kept as it was, in its place.
    /// </summary>
    public class DatabaseConnectionString
    {
        static readonly string[] ServerKeys = { "Server", "Data Source", "Host", "Address", "Addr", "Network Address" };
        static readonly string[] DatabaseKeys = { "Database", "Initial Catalog", "DB" };
        static readonly string[] UserKeys = { "User Id", "UID", "User", "Username", "User Name", "UserId" };
        static readonly string[] PasswordKeys = { "Password", "PWD", "PSW" };
        static readonly string[] IntegratedSecurityKeys = { "Integrated Security", "Trusted_Connection" };

        readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public DatabaseConnectionString(string connectionString)
        {
            foreach (string part in Split(connectionString ?? string.Empty))
            {
                int equals = part.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                pairs.Add(new KeyValuePair<string, string>(part.Substring(0, equals).Trim(), Unquote(part.Substring(equals + 1).Trim())));
            }
        }

        public string Server
        {
            get { return Get(ServerKeys); }
            set { Set(ServerKeys, value); }
        }

        public string Database
        {
            get { return Get(DatabaseKeys); }
            set { Set(DatabaseKeys, value); }
        }

        public string User
        {
            get { return Get(UserKeys); }
            set { Set(UserKeys, value); }
        }

        public string Password
        {
            get { return Get(PasswordKeys); }
            set { Set(PasswordKeys, value); }
        }

        /// <summary>
        /// Windows authentication: "Integrated Security" true or SSPI. Setting it removes the login and
        /// password, which the database then takes from the process's account.
        /// </summary>
        public bool UseWindowsAuthentication
        {
            get
            {
                string value = Get(IntegratedSecurityKeys);
                return value != null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("sspi", StringComparison.OrdinalIgnoreCase));
            }
            set
            {
                Set(IntegratedSecurityKeys, value ? "True" : null);
                if (value)
                {
                    User = null;
                    Password = null;
                }
            }
        }

        public override string ToString()
        {
            return string.Join(";", pairs.Select(p => p.Key + "=" + Quote(p.Value)));
        }

        string Get(string[] keys)
        {
            foreach (var pair in pairs)
            {
                if (keys.Any(k => k.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the first spelling found in its place and drops the others; a null value removes the
        /// key; a key not yet there is added under the first spelling of the list.
        /// </summary>
        void Set(string[] keys, string value)
        {
            int index = pairs.FindIndex(p => keys.Any(k => k.Equals(p.Key, StringComparison.OrdinalIgnoreCase)));
            string key = index >= 0 ? pairs[index].Key : keys[0];
            pairs.RemoveAll(p => keys.Any(k => k.Equals(p.Key, StringComparison.OrdinalIgnoreCase)));
            if (value == null)
            {
                return;
            }
            var pair = new KeyValuePair<string, string>(key, value);
            if (index >= 0)
            {
                pairs.Insert(index, pair);
            }
            else
            {
                pairs.Add(pair);
            }
        }

        /// <summary>
        /// Splits at the semicolons that are not inside a quoted value.
        /// </summary>
        static IEnumerable<string> Split(string text)
        {
            var current = new StringBuilder();
            char quote = '\0';
            foreach (char c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == ';')
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0)
            {
                yield return current.ToString();
            }
        }

        static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2).Replace(new string(value[0], 2), new string(value[0], 1));
            }
            return value;
        }

        /// <summary>
        /// A value with a semicolon, a quote or outer spaces is written in double quotes.
        /// </summary>
        static string Quote(string value)
        {
            if (value.IndexOfAny(new[] { ';', '"', '\'' }) < 0 && value.Trim() == value)
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
