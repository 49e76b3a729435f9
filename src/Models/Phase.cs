namespace RemarkableSync.Models;

/// <summary>
/// The app's stage, from booting through pairing and setup to Ready or Fatal.
/// </summary>
public enum Phase
{
    Booting,
    Installing,
    NeedsPairing,
    Pairing,
    NeedsSetup,
    Ready,
    Fatal,
}
