/*
 * Shows the user, document name and path, takes a YubiKey PIN, and on Sign checks that exactly one
 * YubiKey is inserted. It then builds the signed XML with SigningManager, sends it to the host
 * with HttpManager.PostDataAsync, and closes the form. The PIN in the text box reaches the key
 * only through KeyCollector, which the signing library calls when it needs the PIN. Missing PIN,
 * missing or extra keys, a wrong PIN and other errors all leave the form open with Sign enabled,
 * so the user can correct the problem and press Sign again.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Yubico.YubiKey;

namespace HardwareTokenHandler
{
    public class FormMain : Form
    {
        /// <summary>
        /// Kept only so the Sign handler can pass them on; the form never changes them.
        /// </summary>
        private readonly string _host;
        private readonly string _guid;
        private readonly string _fileName;
        private readonly string _fileData;
        private readonly string _jsonData;
        private readonly string _username;

        /// <summary>
        /// The PIN is masked, and KeyCollector reads it from here at the moment the key asks for
        /// it.
        /// </summary>
        private readonly TextBox _textBoxPin = new TextBox { UseSystemPasswordChar = true, Width = 200 };
        private readonly Label _labelStatus = new Label { AutoSize = true, ForeColor = Color.DarkRed };
        private readonly Button _buttonSign = new Button { Text = "Sign" };

        public FormMain(string host, string guid, string fileName, string filePath, string fileData, string jsonData, string username)
        {
            _host = host;
            _guid = guid;
            _fileName = fileName;
            _fileData = fileData;
            _jsonData = jsonData;
            _username = username;

            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            layout.Controls.Add(new Label { AutoSize = true, Text = "User: " + username });
            layout.Controls.Add(new Label { AutoSize = true, Text = "Document: " + fileName });
            layout.Controls.Add(new Label { AutoSize = true, Text = "Path: " + filePath });
            layout.Controls.Add(new Label { AutoSize = true, Text = "YubiKey PIN:" });
            layout.Controls.Add(_textBoxPin);
            layout.Controls.Add(_labelStatus);
            layout.Controls.Add(_buttonSign);
            layout.Controls.Add(buttonCancel);
            Controls.Add(layout);

            Text = Util.ApplicationName;
            ClientSize = new Size(420, 260);
            // Enter presses Sign and Escape presses Cancel.
            AcceptButton = _buttonSign;
            CancelButton = buttonCancel;
            _buttonSign.Click += ButtonSign_Click;
        }

        /// <summary>
        /// This is async void because it is an event handler; every exception is caught inside, so
        /// none escapes to the message loop.
        /// </summary>
        private async void ButtonSign_Click(object sender, EventArgs e)
        {
            // An empty PIN is rejected before any device is opened.
            if (_textBoxPin.Text.Length == 0)
            {
                _labelStatus.Text = "PIN Required: Enter the PIN of your YubiKey.";
                return;
            }

            // Disabled so a second click cannot start another signing while the post is awaited;
            // the finally block turns it back on.
            _buttonSign.Enabled = false;
            try
            {
                // Only None and Multiple stop here; any other state goes on to sign with the
                // device that was found.
                switch (YubiKeyManager.GetYubiKey(out IYubiKeyDevice device))
                {
                    case YubiKeyConnectionState.None:
                        _labelStatus.Text = "No YubiKey Found: Insert your YubiKey and press Sign again.";
                        return;
                    case YubiKeyConnectionState.Multiple:
                        _labelStatus.Text = "Multiple YubiKeys Found: Leave only one YubiKey inserted and press Sign again.";
                        return;
                }

                // Clears the previous message first; KeyCollector may set a new wrong-PIN message
                // while Sign runs.
                _labelStatus.Text = string.Empty;
                // Sign runs synchronously on the UI thread, so KeyCollector can read the text box
                // and set the label directly.
                string signedXml = new SigningManager(device, null, KeyCollector).Sign(_guid, _fileName, _fileData, _jsonData);

                if (await HttpManager.PostDataAsync(_host, _username, _guid, _fileName, signedXml))
                {
                    MessageBox.Show("Document Signed: " + _fileName + " was signed.", Util.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                // The form closes whether or not the post reported success; only success shows the
                // confirmation box.
                Close();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show("Signing Error: " + Util.FormatExceptionMessage(ex) +
                    " Contact the system administrator for a resolution.", Util.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after the early returns and after the silent catch of
                // OperationCanceledException that follows a wrong PIN. Because of this, the "Wrong
                // PIN" status stays visible and Sign can be pressed again.
                _buttonSign.Enabled = true;
            }
        }

        /// <summary>
        /// Any request other than PIN verification is accepted without giving a value. On a retry
        /// it shows the remaining attempts and returns false to cancel, instead of sending the same
        /// text again and using up another attempt.
        /// </summary>
        private bool KeyCollector(KeyEntryData keyEntryData)
        {
            if (keyEntryData.Request != KeyEntryRequest.VerifyPivPin)
            {
                return true;
            }

            if (keyEntryData.IsRetry)
            {
                _labelStatus.Text = "Wrong PIN: " + keyEntryData.RetriesRemaining + " attempts left.";
                return false;
            }

            // The PIN is sent as the UTF-8 bytes of the text box.
            keyEntryData.SubmitValue(Encoding.UTF8.GetBytes(_textBoxPin.Text));
            return true;
        }
    }
}
