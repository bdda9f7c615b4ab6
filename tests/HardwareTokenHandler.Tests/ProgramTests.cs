using System;
using System.Reflection;
using System.Text;
using Xunit;

namespace HardwareTokenHandler.Tests
{
    public class ProgramTests
    {
        private static string[] ParsArgs(string link)
        {
            var parsArgs = typeof(FormMain).Assembly.GetType("HardwareTokenHandler.Program").GetMethod("ParsArgs", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (string[])parsArgs.Invoke(null, new object[] { link });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void LinkGivesTheSevenFields()
        {
            string text = "http://localhost:8765/^6f1c^Contract 7^C:\\Docs\\Contract 7.pdf^pdfDigest==^jsonDigest==^jdoe";
            string link = "weltador-dss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "/";

            Assert.Equal(text.Split('^'), ParsArgs(link));
        }

        [Fact]
        public void LinkThatIsNotBase64Throws()
        {
            Assert.Throws<FormatException>(() => ParsArgs("weltador-dss://not base64!/"));
        }
    }
}
