/*
 * Enumerates three connection states: Multiple, None and One.
 */
namespace HardwareTokenHandler;

public enum YubiKeyConnectionState
{
    Multiple,
    None,
    One
}
