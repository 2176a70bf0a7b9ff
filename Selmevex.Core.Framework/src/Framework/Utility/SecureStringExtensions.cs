using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Plain text of a SecureString, for the places (a connection string, a server login) that need it.
    /// </summary>
    public static class SecureStringExtensions
    {
        public static string ConvertToUnsecureString(this SecureString securePassword)
        {
            if (securePassword == null)
            {
                throw new ArgumentNullException(nameof(securePassword));
            }
            IntPtr unmanaged = IntPtr.Zero;
            try
            {
                unmanaged = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanaged);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanaged);
            }
        }

        /// <summary>A read-only secure copy of the text (an empty one for null).</summary>
        public static SecureString ConvertToSecureString(this string text)
        {
            var secure = new SecureString();
            foreach (char c in text ?? string.Empty)
            {
                secure.AppendChar(c);
            }

            secure.MakeReadOnly();
            return secure;
        }
    }
}
