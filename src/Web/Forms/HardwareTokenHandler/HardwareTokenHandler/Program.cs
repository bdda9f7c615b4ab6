/*
 * Entry point started with one custom-scheme URI argument, which it decodes into seven
 * caret-separated values for the main form. A named mutex stops a second instance from running. A
 * wrong argument count, an existing instance or an empty parse result all exit silently, while
 * exceptions from parsing or from running the form are shown in an error box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace HardwareTokenHandler
{
    static class Program
    {
        private const string Delimiter = "^";
        private const string Protocol = "weltador-dss://";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Exactly one argument is expected, the full URI.
            if (args.Length != 1)
            {
                Environment.Exit(0);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
  
            bool result;
            // result is false when another process already holds this named mutex, and the new
            // instance then exits.
            var mutex = new Mutex(true, "778DEA90C75D4CB2BB5DD8A996BD7C01", out result);

            if (!result)
            {
                Environment.Exit(0);
            }

            try
            {
                string[] pars = ParseArgs(args[0]);

                if (pars.Length != 0)
                {
                    // The trailing slash is added because HttpManager appends its endpoint paths
                    // directly to the host.
                    string host = pars[0].EndsWith("/") ? pars[0] : pars[0] + "/";
                    string guid = pars[1];
                    string fileName = pars[2];
                    string filePath = pars[3];
                    string fileData = pars[4];
                    string jsonData = pars[5];
                    string username = pars[6];

                    Application.Run(new FormMain(host, guid, fileName, filePath, fileData, jsonData, username));
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Application Error: " + Util.FormatExceptionMessage(ex) + 
                    " Contact the system administrator for a resolution.", Util.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Strips the scheme prefix and the final character, base64-decodes the rest as UTF-8 and
        /// splits on "^"; e.g. the scheme followed by "YV5i/" becomes "YV5i", which decodes to
        /// "a^b" and splits into ["a", "b"].
        /// </summary>
        private static string[] ParseArgs(string arg)
        {
            var argWithoutProtocol = arg.Substring(Protocol.Length);
            var encodedArg = argWithoutProtocol.Remove(argWithoutProtocol.Length - 1);
            var decodedArg = Encoding.UTF8.GetString(Convert.FromBase64String(encodedArg));

            return decodedArg.Split(Delimiter.ToCharArray());
        }
    }
}
