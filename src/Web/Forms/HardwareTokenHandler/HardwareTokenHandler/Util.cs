/*
 * Shared helpers: the caption name, the assembly version, exception messages that end with a
 * period, and unpadded base64url text.
 */
using System;
using System.Reflection;
using System.Text;

namespace HardwareTokenHandler
{
    public static class Util
    {
        public const string ApplicationName = "Hardware Token Handler";

        public static string AssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static string FormatExceptionMessage(Exception ex)
        {
            string message = ex.Message.Trim();
            // "Timeout" becomes "Timeout."; "Done." is left unchanged.
            return message.EndsWith(".") ? message : message + ".";
        }

        public static string ToBase64UrlEncodedString(this string value)
        {
            // "ab?" encodes to "YWI/" and becomes "YWI_"; padding '=' is removed.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
