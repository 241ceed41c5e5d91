// Stand-in for the host's credential helpers (namespace GARRETRA.EG.DataAccess.Credentials):
// reading data set references with passwords, password tags and SecureString helpers, written
// from their callers in src/.
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace GARRETRA.EG.DataAccess.Credentials
{
    public enum DataSetPasswords
    {
        Read,
        Write,
        Alter
    }

    public class CredentialException : Exception
    {
        public CredentialException(string message) : base(message)
        {
        }
    }

    public static class CodeCredentialFilter
    {
        private static readonly Regex s_DataSet = new Regex(@"^\s*([^.\s]+)\.(.+?)\s*(\(\s*PW\s*=\s*([^)\s]*)\s*\))?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads "libref.member" with an optional "(PW=password)" after the member.
        /// </summary>
        public static void ParseDataSet(string dataSet, out string libref, out string member, out SecureString password)
        {
            Match m = s_DataSet.Match(dataSet);
            if (!m.Success)
            {
                throw new ArgumentException("Not a data set reference: " + dataSet, "dataSet");
            }
            libref = m.Groups[1].Value;
            member = m.Groups[2].Value;
            password = new SecureString();
            foreach (char c in m.Groups[4].Value)
            {
                password.AppendChar(c);
            }
        }

        /// <summary>
        /// The placeholder that the host replaces with the data set's password when the code runs.
        /// </summary>
        public static string GetDataSetPasswordTag(string uniqueID, DataSetPasswords kind)
        {
            return string.Format("{{PW:{0}:{1}}}", uniqueID, kind.ToString().ToUpperInvariant());
        }
    }

    public static class SecureStringExtensions
    {
        public static bool IsNullOrEmpty(this SecureString value)
        {
            return value == null || value.Length == 0;
        }

        public static string ToManagedString(this SecureString value)
        {
            if (value == null)
            {
                return null;
            }
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
