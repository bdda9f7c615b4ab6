/*
 * Calls the private static Program.ParseArgs through reflection. It checks that a link whose host
 * part is base64 of caret-separated text returns the seven fields in order, and that text that is
 * not base64 throws FormatException.
 */
using System;
using System.Reflection;
using System.Text;
using Xunit;

namespace HardwareTokenHandler.Tests
{
    public class ProgramTests
    {
        private static string[] ParseArgs(string link)
        {
            var parseArgs = typeof(FormMain).Assembly.GetType("HardwareTokenHandler.Program").GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (string[])parseArgs.Invoke(null, new object[] { link });
            }
            catch (TargetInvocationException ex)
            {
                // Invoke wraps exceptions in TargetInvocationException; rethrowing the inner one
                // lets Assert.Throws see FormatException.
                throw ex.InnerException;
            }
        }

        [Fact]
        public void LinkGivesTheSevenFields()
        {
            string text = "http://localhost:8765/^6f1c^Contract 7^C:\\Docs\\Contract 7.pdf^pdfDigest==^jsonDigest==^jdoe";
            // The base64 text sits between the scheme and a trailing slash.
            string link = "weltador-dss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "/";

            Assert.Equal(text.Split('^'), ParseArgs(link));
        }

        [Fact]
        public void LinkThatIsNotBase64Throws()
        {
            Assert.Throws<FormatException>(() => ParseArgs("weltador-dss://not base64!/"));
        }
    }
}
