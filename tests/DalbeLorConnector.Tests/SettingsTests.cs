/*
 * Round-trips a Config through Save and Load using the shared connector.json, and checks that
 * App.Scrub removes host names and IP addresses from a message but leaves a clock time alone.
 */
using TallyConnector;
using TallyConnector.Relay;
using Xunit;

namespace DalbeLorConnector.Tests;

public class SettingsTests
{
    [Fact]
    public void ConfigSurvivesSaveAndLoad()
    {
        var config = new Config
        {
            TallyUrl = "http://127.0.0.1:9100",
            RelayUrlInFile = "http://127.0.0.1:9101",
            HistoryFrom = new DateOnly(2025, 4, 1),
            Companies = ["Acme Traders"],
            Login = new CustomerLogin { Serial = "123456", Email = "a@b.example" },
        };
        // LastClosing is keyed first by company and then by ledger name.
        config.LastClosing["Acme Traders"] = new() { ["Cash"] = 12.5m };
        // EnsureSetUp gives the config its OfficeId before saving, so the loaded copy can be
        // compared with it.
        config.EnsureSetUp();
        config.Save();

        var loaded = Config.Load();

        // The relay URL set through RelayUrlInFile is read back through RelayUrl.
        Assert.Equal("http://127.0.0.1:9101", loaded.RelayUrl);
        Assert.Equal(config.TallyUrl, loaded.TallyUrl);
        Assert.Equal(new DateOnly(2025, 4, 1), loaded.HistoryFrom);
        Assert.Equal(["Acme Traders"], loaded.Companies);
        Assert.Equal(12.5m, loaded.LastClosing["Acme Traders"]["Cash"]);
        Assert.Equal(config.OfficeId, loaded.OfficeId);
        Assert.Equal("123456", loaded.Login!.Serial);
    }

    [Fact]
    public void ScrubTakesOutAddressesButNotTimes()
    {
        var scrubbed = App.Scrub("Could not reach https://relay.dalbelor.example/v1/health (relay.dalbelor.example:443) or 10.1.2.3 at 10:40");

        Assert.DoesNotContain("relay.dalbelor", scrubbed);
        Assert.DoesNotContain("10.1.2.3", scrubbed);
        // "10:40" looks like the host:port form, yet it must survive scrubbing.
        Assert.EndsWith("at 10:40", scrubbed);
    }
}
