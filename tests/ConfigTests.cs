/*
 * Checks that the launcher.json copied beside the test binaries and a sample /news payload
 * deserialize into Config and NewsItem. The JSON keys are lower case, so binding depends on
 * PropertyNameCaseInsensitive.
 */
using System.Text.Json;
using BrivoZa;
using Xunit;

namespace VelberoRP.Tests;

public class ConfigTests
{
    // те же настройки, что у MainWindow.LoadConfig и LoadNews
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    [Fact]
    public void ShippedLauncherJson_BindsBesideTheExe()
    {
        // The null-forgiving operator is used because Deserialize returns null only for a JSON
        // literal null.
        var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")), Options)!;

        Assert.Equal("Velbero RP", cfg.ServerName);
        Assert.Equal("127.0.0.1", cfg.Server);
        Assert.Equal(22005, cfg.Port);
        Assert.Equal(22080, cfg.StatusPort);
        Assert.StartsWith("https://", cfg.RageSetup);
        Assert.NotEmpty(cfg.Pools);
        Assert.True(cfg.PoolGuardSeconds > 0);
    }

    [Fact]
    public void ServerNews_BindsIntoNewsItems()
    {
        // Without the case-insensitive option, "date", "title" and "text" would not bind, and all
        // three properties would keep their "" defaults.
        var items = JsonSerializer.Deserialize<List<NewsItem>>("""[{"date": "2026-12-01", "title": "Открытие", "text": "Сервер открыт"}]""", Options)!;

        Assert.Equal(("2026-12-01", "Открытие", "Сервер открыт"), (items[0].Date, items[0].Title, items[0].Text));
    }
}
