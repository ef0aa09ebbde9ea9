namespace BrivoZa;

/// <summary>
/// launcher.json beside the exe. LoadRemoteConfig may replace RageSetup at run time.
/// </summary>
public class Config
{
    public string ServerName { get; set; } = "Velbero RP";
    public string Server { get; set; } = "127.0.0.1";
    /// <summary>Game port, used in rage://v/connect.</summary>
    public int Port { get; set; } = 22005;
    /// <summary>Port of the server's HTTP API (/status, /news, /launcher/...).</summary>
    public int StatusPort { get; set; } = 22080;
    public string RageSetup { get; set; } = "https://cdn.rage.mp/public/files/RAGEMultiplayer_Setup.exe";
    /// <summary>Button label → url.</summary>
    public Dictionary<string, string> Links { get; set; } = new();
    /// <summary>Pool name → size, written to pool_overrides_v.default.xml.</summary>
    public Dictionary<string, int> Pools { get; set; } = new();
    /// <summary>How long after the start the pools are kept in place.</summary>
    public int PoolGuardSeconds { get; set; } = 180;
}
