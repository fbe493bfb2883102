/*
 * Checks how LicenseManager behaves when it cannot gain a licence. The cases are a local server
 * that refuses trial and activation, a configuration with no origin or keys, and stored state it
 * cannot accept. Storage lives in memory and the clock is fixed, so what the manager persists can
 * be inspected and timing does not vary.
 */
using Ixdano.Licensing;
using Ixdano.Stubs.LicenseServer;

namespace Ixdano.Tests.Licensing;

public class LicenseManagerTests
{
    /// <summary>
    /// A stored state at format version 1 with every field empty; the theory data derives its
    /// failing variants from it.
    /// </summary>
    private const string StoredState = """{"version":1,"installation":null,"receipt":null,"trialStarted":false,"authoritativeDenial":null,"serverTimeAtSync":null,"wallTimeAtSync":null,"trustedHighWater":null,"lastObservedWallTime":null}""";

    [Fact]
    public async Task RefusalsFromTheServiceKeepPaidWorkLocked()
    {
        using var server = new LicenseServerStandIn();
        var configuration = LicensingTestConfiguration.For(server.Origin);
        var storage = new LicensingMemoryStorage();
        using var manager = new LicenseManager(storage, new LicenseHttpTransport(configuration), configuration, new LicensingTestClock());
        var busy = new List<bool>();
        // Records IsBusy at each state change so the sequence of busy and idle notifications can
        // be checked.
        manager.StateChanged += (_, _) => busy.Add(manager.IsBusy);

        Assert.False(await manager.StartTrialAsync());
        Assert.StartsWith("The licence server refused trial/start for installation ", manager.ErrorMessage);
        Assert.False(await manager.ActivateAsync(" IXD-TEST-KEY\n"));
        Assert.StartsWith("The licence server refused license/activate for installation ", manager.ErrorMessage);
        Assert.False(manager.CanUsePaidFeatures);
        Assert.False(await manager.AuthorizeNewWorkAsync());
        // With the trial refused and activation refused, authorising new work fails with a prompt
        // to start the trial.
        Assert.StartsWith("Start your seven-day Windows trial", manager.ErrorMessage);

        // Seven changes alternate busy and idle across the three calls, then end with one extra
        // idle change.
        Assert.Equal([true, false, true, false, true, false, false], busy);
        Assert.Equal("Seven-day Windows trial ready to start", manager.StatusMessage);
        // The stored state holds an installation object even though both requests were refused.
        Assert.Contains("\"installation\":{", System.Text.Encoding.UTF8.GetString(storage.Data!));
    }

    [Fact]
    public async Task AnUnprovisionedBuildRefusesWithoutAsking()
    {
        // A null origin and an empty key set mark a build without licensing. StartTrialAsync
        // returns false with a not-enabled message.
        var configuration = new LicenseConfiguration(null!, "/api/", "live", new Dictionary<string, byte[]>());
        using var manager = new LicenseManager(new LicensingMemoryStorage(), new LicenseHttpTransport(configuration), configuration, new LicensingTestClock());

        Assert.False(await manager.StartTrialAsync());
        Assert.Contains("not enabled for this build", manager.ErrorMessage);
        Assert.Equal("Windows licensing is awaiting release provisioning", manager.StatusMessage);
    }

    /// <summary>
    /// The intact version 1 state loads without error. Version 2, the same JSON followed by 65,536
    /// spaces, and a cut at 40 characters must each fail.
    /// </summary>
    public static TheoryData<string, bool> StoredStates => new()
    {
        { StoredState, false },
        { StoredState.Replace("\"version\":1", "\"version\":2"), true },
        { StoredState + new string(' ', 65536), true },
        { StoredState[..40], true },
    };

    [Theory]
    [MemberData(nameof(StoredStates))]
    public async Task StoredStateThatCannotBeTrustedBlocksLicensing(string stored, bool fails)
    {
        var configuration = LicensingTestConfiguration.For(new Uri("http://127.0.0.1:9/"));
        // The constructor reads storage, so ErrorMessage is set before any call. The refusing
        // transport fails the test on any request.
        using var manager = new LicenseManager(new LicensingMemoryStorage(System.Text.Encoding.UTF8.GetBytes(stored)), new LicensingRefusingTransport(), configuration, new LicensingTestClock());

        var storageMessage = LicenseException.StorageUnavailable().Message;
        Assert.Equal(fails ? storageMessage : null, manager.ErrorMessage);
        if (!fails) return;
        Assert.Equal("Windows license unavailable — protected storage needs attention", manager.StatusMessage);
        Assert.False(await manager.StartTrialAsync());
        Assert.Equal(storageMessage, manager.ErrorMessage);
    }

    private sealed class LicensingRefusingTransport : ILicenseTransport
    {
        public Task<byte[]> PostAsync(string operation, byte[] body, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No request is expected.");
    }
}
