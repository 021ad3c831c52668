using Jallezo.PanelServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Jallezo.Tests;

/// <summary>
/// Starts the panel stand-in on a free loopback port and points the app's services at it through
/// JALLEZO_PANEL_URL before they first read it.
/// </summary>
public sealed class PanelFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";
    public string VersionFile { get; } = Path.Combine(Path.GetTempPath(), "jallezo-tests", Guid.NewGuid().ToString("N") + "-version.json");
    public string StorageFolder { get; } = Path.Combine(Path.GetTempPath(), "jallezo-tests", Guid.NewGuid().ToString("N") + "-uploads");

    public async Task InitializeAsync()
    {
        await StartAsync("0");
        Environment.SetEnvironmentVariable("JALLEZO_PANEL_URL", BaseUrl + "/");
    }

    private async Task StartAsync(string port)
    {
        _app = PanelServerApp.Build(new[]
        {
            "--Port", port,
            "--VersionFile", VersionFile,
            "--StorageFolder", StorageFolder
        });

        await _app.StartAsync();
        BaseUrl = _app.Urls.First().TrimEnd('/');
    }

    /// <summary>
    /// Stops the stand-in for the length of the action, then starts it again on the same port.
    /// </summary>
    public async Task WhileDownAsync(Func<Task> action)
    {
        var port = new Uri(BaseUrl).Port.ToString();
        await DisposeAsync();

        try
        {
            await action();
        }
        finally
        {
            await StartAsync(port);
        }
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
    }
}

[CollectionDefinition("panel")]
public class PanelCollection : ICollectionFixture<PanelFixture>
{
}
