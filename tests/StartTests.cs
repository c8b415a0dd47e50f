/*
 * Lists the service types that ConfigureFlasherServices registers from the IFlasherService
 * assembly, then checks that each one resolves from a started session's container.
 */
using Microsoft.Extensions.DependencyInjection;
using WelvaNia.Services;

namespace FlasherApp.Tests;

public class StartTests
{
    [Fact]
    public async Task EveryRegisteredServiceResolvesFromTheStart()
    {
        await using var session = await AppSession.StartAsync();

        // This separate builder only lists registrations, and resolution goes through the running
        // session's container.
        var registered = MauiApp.CreateBuilder().ConfigureFlasherServices().Services.Where(d => d.ServiceType.Assembly == typeof(IFlasherService).Assembly).Select(d => d.ServiceType).ToList();
        Assert.Contains(typeof(IFlasherService), registered);
        Assert.True(registered.Count >= 8);
        foreach (var type in registered)
            Assert.NotNull(session.App.Services.GetRequiredService(type));
        Assert.Equal("CodeShooter", AppInfo.Name);
    }
}
