/*
 * Reports whether zero, one or several YubiKeys are attached, and returns the first device found
 * whenever at least one is present.
 */
using System.Linq;
using Yubico.YubiKey;

namespace HardwareTokenHandler
{
    public class YubiKeyManager
    {
        public static YubiKeyConnectionState GetYubiKey(out IYubiKeyDevice device)
        {
            var yubiKeys = YubiKeyDevice.FindAll();
            var count = yubiKeys.Count();

            if (count == 0)
            {
                device = null;
                return YubiKeyConnectionState.None;
            }

            // With several keys attached, the first enumerated device is still returned along with
            // Multiple.
            device = yubiKeys.First();

            if (count != 1)
            {
                return YubiKeyConnectionState.Multiple;
            }

            return YubiKeyConnectionState.One;
        }
    }
}
