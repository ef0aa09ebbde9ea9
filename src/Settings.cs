namespace BrivoZa;

/// <summary>
/// The user's settings, kept in settings.json under %LocalAppData%\VelberoRP.
/// </summary>
public class Settings
{
    public bool MinimizeAfter { get; set; }
}
