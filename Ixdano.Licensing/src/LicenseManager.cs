/*
 * Decides whether paid features may be used on this PC, using a signed receipt from the licensing
 * service, the claims verified from it, and a persisted state that is loaded once and saved
 * through ILicenseStorage. The trial start, activation, refresh and deactivation requests run one
 * at a time through ExecuteAsync, which sets busy, clears the error, turns exceptions into
 * errorMessage and raises StateChanged. Every receipt the service returns passes through Accept,
 * which verifies it, applies the replacement rules, saves the new state and re-anchors time.
 * Usability is judged against an effective time that advances only with the continuous clock from
 * a server-derived anchor. CheckpointClock persists high-water marks so that a restart cannot move
 * that time backwards.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixdano.Licensing;

public sealed class LicenseManager : IDisposable
{
    /// <summary>
    /// Guards the mutable state below; the public getters and every state change take it, and
    /// CanUse, Accept and Handle expect the caller to hold it already.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// One permit, so at most one licensing operation is in flight. It is awaited asynchronously
    /// and is never held inside stateLock.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);
    private readonly ILicenseStorage storage;
    private readonly ILicenseTransport transport;
    private readonly LicenseReceiptVerifier verifier;
    private readonly ILicenseClock clock;
    /// <summary>
    /// Cancelled by Dispose to end the MonitorAsync loop.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Replaced as a whole with `with` copies rather than mutated.
    /// </summary>
    private LicensePersistedState state = new();
    /// <summary>
    /// Claims from the current verified receipt; null means there is no receipt to use.
    /// </summary>
    private LicenseClaims claims;
    /// <summary>
    /// Nothing shown here ever clears this flag. Once set, CanUse is false and the operations
    /// refuse to start new requests.
    /// </summary>
    private bool storageFailed;
    private bool busy;
    private bool disposed;
    private string errorMessage;
    /// <summary>
    /// anchorTime is the trusted time in seconds at the instant anchorContinuous and anchorWall
    /// were read. EffectiveTime extends it from there.
    /// </summary>
    private double anchorTime;
    private double anchorContinuous;
    private double anchorWall;
    private double? lastRefreshAttempt;

    public event EventHandler StateChanged;
    public bool ServiceConfigured { get; }
    public bool CanUsePaidFeatures { get { lock (stateLock) return CanUse; } }
    public bool IsBusy { get { lock (stateLock) return busy; } }
    public bool TrialStarted { get { lock (stateLock) return state.TrialStarted; } }
    public string ErrorMessage { get { lock (stateLock) return errorMessage; } }
    public LicenseTier? Tier { get { lock (stateLock) return claims?.Tier; } }
    public DateTimeOffset? AccessExpiresAt { get { lock (stateLock) return Date(claims?.ExpiresAt); } }
    public DateTimeOffset? OfflineValidUntil { get { lock (stateLock) return Date(claims?.OfflineUntil); } }

    /// <summary>
    /// The checks run in priority order: storage failure, server denial, missing claims, owner,
    /// clock check, then the tier-specific wording.
    /// </summary>
    public string StatusMessage
    {
        get
        {
            lock (stateLock)
            {
                if (storageFailed) return "Windows license unavailable — protected storage needs attention";
                if (state.AuthoritativeDenial is { } denial)
                    return denial == "revoked" ? "Windows license is no longer active" : "Windows license deactivated on this PC";
                // Without claims, the message depends on provisioning first and then on whether a
                // trial was ever started. An unprovisioned build therefore never offers the trial.
                if (claims is null) return !ServiceConfigured ? "Windows licensing is awaiting release provisioning" : state.TrialStarted ? "Windows trial ended — activate a Windows license to continue" : "Seven-day Windows trial ready to start";
                if (claims.Tier == LicenseTier.Owner) return "Permanent Windows owner license";
                if (ClockNeedsRefresh) return "Connect to verify this PC's clock";
                return claims.Tier switch
                {
                    LicenseTier.Paid => CanUse ? "Purchased Windows license · this PC is activated" : "Connect to renew Windows license verification",
                    LicenseTier.Trial => CanUse ? $"Windows trial ends {Date(claims.ExpiresAt):g}" : "Your seven-day Windows trial has ended",
                    LicenseTier.Offer => EffectiveTime >= claims.ExpiresAt ? "Your Windows tester offer has ended" : CanUse ? $"Windows tester access ends {Date(claims.ExpiresAt):g}" : "Connect to renew Windows offer verification",
                    _ => "Windows license unavailable"
                };
            }
        }
    }

    /// <summary>
    /// Production wiring: DPAPI storage, the HTTP transport and the Windows clock on the live
    /// configuration, with the once-a-minute monitor turned on.
    /// </summary>
    public LicenseManager()
        : this(new DpapiLicenseStorage(), new LicenseHttpTransport(LicenseConfiguration.WindowsLive), LicenseConfiguration.WindowsLive, new WindowsLicenseClock(), monitorClock: true)
    {
    }

    public LicenseManager(
        ILicenseStorage storage,
        ILicenseTransport transport,
        LicenseConfiguration configuration,
        ILicenseClock clock,
        bool monitorClock = false)
    {
        this.storage = storage;
        this.transport = transport;
        verifier = new LicenseReceiptVerifier(configuration);
        this.clock = clock;
        // The fallback from LicenseReleaseConfiguration.Create has a null origin and no keys, so a
        // build without release settings reports false here.
        ServiceConfigured = configuration.Origin is not null && configuration.PublicKeys.Count > 0;
        try
        {
            var data = storage.Load();
            if (data is not null)
            {
                // Stored data larger than 64 KiB is rejected before it is parsed.
                if (data.Length > 65536)
                    throw LicenseException.StorageUnavailable();
                using var document = JsonDocument.Parse(data);
                // Every persisted property name must be present in the stored JSON before it is
                // deserialized, even where its value is null.
                JsonRules.RequireProperties(document.RootElement, "version", "installation", "receipt", "trialStarted", "authoritativeDenial", "serverTimeAtSync", "wallTimeAtSync", "trustedHighWater", "lastObservedWallTime");
                state = JsonSerializer.Deserialize<LicensePersistedState>(data, JsonRules.Options) ?? throw LicenseException.StorageUnavailable();
                // Any inconsistency counts as a storage failure. Examples are a version other than
                // 1, an invalid installation, a receipt without an installation, an unknown denial
                // string, or a timestamp that is negative, non-finite or above the fixed upper
                // bound.
                if (state.Version != 1 ||
                    state.Installation?.IsValid == false ||
                    (state.Receipt is not null && state.Installation is null) ||
                    state.AuthoritativeDenial is not null and not "revoked" and not "deactivated" ||
                    new[] { state.ServerTimeAtSync, state.WallTimeAtSync, state.TrustedHighWater, state.LastObservedWallTime }
                    .Any(value => value is { } number && (!double.IsFinite(number) || number < 0 || number > 7260710400)))
                    throw LicenseException.StorageUnavailable();
                // The stored receipt is verified again on every load. A verification failure
                // reaches the catch below and disables licensing for this instance.
                if (state.Receipt is { } receipt && state.Installation is { } installation)
                    claims = verifier.Verify(receipt, installation.Id);
            }
        }
        catch (Exception error)
        {
            storageFailed = true;
            errorMessage = error is LicenseException ? error.Message : LicenseException.StorageUnavailable(error).Message;
        }
        // Anchors from stored sync times plus the wall time elapsed since that sync, limited by
        // the persisted high-water mark (see ResetAnchor).
        ResetAnchor(false);
        // Runs in the background without being awaited; the shutdown token stops it.
        if (monitorClock) _ = MonitorAsync(shutdown.Token);
    }

    public Task<bool> StartTrialAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync(async () =>
        {
            // A trial request is skipped when access is already usable, and true is returned
            // without contacting the service.
            lock (stateLock) if (CanUse) return true;
            var identity = EnsureIdentity();
            var receipt = await RequestReceiptAsync($"trial/start", identity, null, null, cancellationToken).ConfigureAwait(false);
            lock (stateLock)
            {
                // trialStarted is recorded even when the service returns a trial that has already
                // expired. Afterwards StatusMessage reports the trial as ended instead of offering
                // it.
                Accept(receipt, identity, trialStarted: true);
            if (!CanUse) errorMessage = "Your seven-day Windows trial has ended. Activate a Windows license to continue.";
                return CanUse;
            }
        }, cancellationToken);

    public Task<bool> ActivateAsync(string key, CancellationToken cancellationToken = default) =>
        ExecuteAsync(async () =>
        {
            // The typed key is normalized from its UTF-8 bytes before it is sent. If parsing
            // throws, ExecuteAsync reports the error and returns false.
            key = LicenseKeyImport.Parse(Encoding.UTF8.GetBytes(key));
            var identity = EnsureIdentity();
            var receipt = await RequestReceiptAsync("license/activate", identity, key, null, cancellationToken).ConfigureAwait(false);
            lock (stateLock)
            {
                Accept(receipt, identity, trialStarted: false);
                return CanUse;
            }
        }, cancellationToken);

    /// <summary>
    /// force is not read. The refresh result is discarded, and callers read CanUsePaidFeatures
    /// instead.
    /// </summary>
    public async Task RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(async () =>
        {
            LicenseInstallation identity;
            LicenseClaims current;
            lock (stateLock)
            {
                identity = state.Installation;
                current = claims;
                // Identity and claims are read under the lock and the request is sent after
                // releasing it, so the lock is not held while waiting on the network. Without a
                // receipt nothing is sent.
                if (storageFailed || identity is null || current is null) return false;
            }
            var receipt = await RequestReceiptAsync("license/refresh", identity, null, current.ActivationID, cancellationToken).ConfigureAwait(false);
            lock (stateLock)
            {
                Accept(receipt, identity, trialStarted: false);
                return CanUse;
            }
        }, cancellationToken).ConfigureAwait(false);
        // ExecuteAsync turns failures into false once the semaphore is acquired, so this
        // checkpoint still runs after a failed refresh.
        CheckpointClock();
    }

    public Task<bool> DeactivateAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync(async () =>
        {
            LicenseInstallation identity;
            LicenseClaims current;
            lock (stateLock)
            {
                identity = state.Installation;
                current = claims;
                if (storageFailed || identity is null || current is null) return false;
            }
            var response = await transport.PostAsync("license/deactivate", Body(identity, null, current.ActivationID), cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(response);
            JsonRules.RequireProperties(document.RootElement, "deactivated");
            // Only a literal JSON true counts as confirmation. Anything else throws and leaves the
            // local receipt in place.
            if (document.RootElement.GetProperty("deactivated").ValueKind != JsonValueKind.True) throw LicenseException.InvalidReceipt();
            lock (stateLock)
            {
                claims = null;
                // The receipt is dropped and a "deactivated" denial is recorded. CanUse then stays
                // false until a later Accept clears the denial. If Save throws, it marks storage
                // as failed and ExecuteAsync reports the error.
                state = state with { Receipt = null, AuthoritativeDenial = "deactivated" };
                Save(state);
            }
            return true;
        }, cancellationToken);

    /// <summary>
    /// Refreshes, checkpoints the clock and then decides. A generic prompt is set only when nothing
    /// more specific was reported, and Notify runs after the lock is released.
    /// </summary>
    public async Task<bool> AuthorizeNewWorkAsync(CancellationToken cancellationToken = default)
    {
        await RefreshAsync(false, cancellationToken).ConfigureAwait(false);
        CheckpointClock();
        bool allowed;
        lock (stateLock)
        {
            allowed = CanUse;
            if (!allowed && errorMessage is null) errorMessage = "Start your seven-day Windows trial or activate a Windows license. Saved conversations remain available.";
        }
        Notify();
        return allowed;
    }

    /// <summary>
    /// Raises the persisted high-water marks and never lowers them. For example, a stored
    /// TrustedHighWater of 1000 with an EffectiveTime of 1060 is saved as 1060, and 1060 with an
    /// EffectiveTime of 1000 stays 1060.
    /// </summary>
    public void CheckpointClock()
    {
        lock (stateLock)
        {
            if (storageFailed || claims is null || disposed) return;
            var next = state with
            {
                TrustedHighWater = Math.Max(state.TrustedHighWater ?? 0, EffectiveTime),
                LastObservedWallTime = Math.Max(state.LastObservedWallTime ?? 0, clock.WallSeconds)
            };
            // The in-memory state changes only after Save succeeds. A failure is reported through
            // errorMessage, and Save has already set storageFailed.
            try { Save(next); state = next; }
            catch (Exception error) { Handle(error); }
        }
        Notify();
    }

    /// <summary>
    /// Creates the installation identity once and saves it before any request uses it, so later
    /// requests and restarts send the same id and secret.
    /// </summary>
    private LicenseInstallation EnsureIdentity()
    {
        lock (stateLock)
        {
            if (storageFailed) throw LicenseException.StorageUnavailable();
            if (!ServiceConfigured) throw new LicenseException("Windows licensing is not enabled for this build yet. Saved conversations remain available.");
            if (state.Installation is { } existing) return existing;
            var next = state with { Installation = LicenseInstallation.Create() };
            Save(next);
            state = next;
            return next.Installation;
        }
    }

    /// <summary>
    /// Extracts only the three receipt strings. The signature and contents are checked later by
    /// Accept through the verifier.
    /// </summary>
    private async Task<LicenseReceipt> RequestReceiptAsync(string operation, LicenseInstallation identity, string key, string activation, CancellationToken cancellationToken)
    {
        var response = await transport.PostAsync(operation, Body(identity, key, activation), cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(response);
        JsonRules.RequireProperties(document.RootElement, "receipt");
        var receipt = document.RootElement.GetProperty("receipt");
        JsonRules.RequireProperties(receipt, "keyID", "payload", "signature");
        return new LicenseReceipt(receipt.GetProperty("keyID").GetString(), receipt.GetProperty("payload").GetString(), receipt.GetProperty("signature").GetString());
    }

    private static byte[] Body(LicenseInstallation identity, string licenseKey, string activationID) =>
        JsonSerializer.SerializeToUtf8Bytes(new { installationID = identity.Id, installationSecret = identity.Secret, licenseKey, activationID }, JsonRules.Options);

    /// <summary>
    /// Called with stateLock held. All checks run before anything is changed, so a rejected receipt
    /// leaves the current state, claims and anchors untouched.
    /// </summary>
    private void Accept(LicenseReceipt receipt, LicenseInstallation identity, bool trialStarted)
    {
        var next = verifier.Verify(receipt, identity.Id);
        if (claims is { } current)
        {
            // A receipt issued earlier than the current one is refused, so an older receipt cannot
            // overwrite a newer one.
            if (next.IssuedAt < current.IssuedAt) throw LicenseException.InvalidReceipt();
            if (current.Tier == LicenseTier.Offer && next.Tier == LicenseTier.Offer && current.LicenseID == next.LicenseID && current.ExpiresAt != next.ExpiresAt) throw LicenseException.InvalidReceipt();
            // While a purchased or owner license is usable, a tester offer cannot replace it. Once
            // that license is no longer usable, an offer is accepted.
            if (CanUse && current.Tier is LicenseTier.Paid or LicenseTier.Owner && next.Tier == LicenseTier.Offer)
                throw new LicenseException("A tester offer cannot replace the active permanent Windows license.");
        }
        // A new receipt clears any denial and resets the sync point to the server's issue time and
        // the current wall clock, including TrustedHighWater.
        var nextState = state with { Receipt = receipt, TrialStarted = state.TrialStarted || trialStarted || next.Tier == LicenseTier.Trial, AuthoritativeDenial = null, ServerTimeAtSync = next.IssuedAt, WallTimeAtSync = clock.WallSeconds, LastObservedWallTime = clock.WallSeconds, TrustedHighWater = next.IssuedAt };
        Save(nextState);
        state = nextState;
        claims = next;
        // With true, no elapsed time is added, so anchorTime becomes exactly next.IssuedAt.
        ResetAnchor(true);
    }

    /// <summary>
    /// Caller must hold stateLock. Owner licenses ignore the clock and the offline window. Other
    /// tiers need a sane clock and EffectiveTime strictly below OfflineUntil: with OfflineUntil
    /// 2000, an EffectiveTime of 1999 is allowed and 2000 is not.
    /// </summary>
    private bool CanUse => !storageFailed && state.AuthoritativeDenial is null && claims is { } c && (c.Tier == LicenseTier.Owner || (!ClockNeedsRefresh && c.OfflineUntil is { } until && EffectiveTime < until));
    /// <summary>
    /// Detects clock rollback. The wall clock may sit at most 300 s behind the later of the last
    /// observed wall time and the anchor, for example 9650 against 10000 fails since 9650 &lt;
    /// 9700. The continuous clock may not fall below its anchor.
    /// </summary>
    private bool ClockNeedsRefresh => clock.WallSeconds < Math.Max(state.LastObservedWallTime ?? anchorWall, anchorWall) - 300 || clock.ContinuousSeconds < anchorContinuous;
    /// <summary>
    /// Changes to the wall clock have no effect here. With anchorTime 5000 and the continuous clock
    /// moving from 100 to 160, EffectiveTime is 5060.
    /// </summary>
    private double EffectiveTime => anchorTime + Math.Max(0, clock.ContinuousSeconds - anchorContinuous);

    /// <summary>
    /// Example without a server response: ServerTimeAtSync 1000, WallTimeAtSync 1200 and wall now
    /// 1500 give elapsed 300 and a candidate of 1300. A TrustedHighWater of 1400 wins, giving
    /// anchorTime 1400. A wall clock that moved backwards yields an elapsed time of 0.
    /// </summary>
    private void ResetAnchor(bool usingServerResponse)
    {
        var wall = clock.WallSeconds;
        var serverAtSync = state.ServerTimeAtSync ?? wall;
        var elapsed = usingServerResponse ? 0 : Math.Max(0, wall - (state.WallTimeAtSync ?? wall));
        anchorTime = Math.Max(state.TrustedHighWater ?? serverAtSync, serverAtSync + elapsed);
        anchorContinuous = clock.ContinuousSeconds;
        anchorWall = wall;
    }

    private void Save(LicensePersistedState value)
    {
        // Any storage failure disables licensing for the rest of this instance's life.
        try { storage.Save(JsonSerializer.SerializeToUtf8Bytes(value, JsonRules.Options)); }
        catch (Exception error) { storageFailed = true; throw LicenseException.StorageUnavailable(error); }
    }

    private async Task<bool> ExecuteAsync(Func<Task<bool>> operation, CancellationToken cancellationToken)
    {
        // This wait sits outside the try, so cancellation while queued throws to the caller
        // instead of returning false.
        await operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (stateLock)
            {
                // A disposed manager throws inside the try, so the caller gets false and the
                // generic error message.
                ObjectDisposedException.ThrowIf(disposed, this);
                busy = true;
                errorMessage = null;
            }
            Notify();
            return await operation().ConfigureAwait(false);
        }
        catch (Exception error) { lock (stateLock) Handle(error); return false; }
        finally
        {
            // busy is cleared and the permit released before the final Notify, so handlers see the
            // idle state.
            lock (stateLock) busy = false;
            operations.Release();
            Notify();
        }
    }

    /// <summary>
    /// Caller must hold stateLock. Cancellation gets its own wording, and unexpected errors are
    /// hidden behind a generic message.
    /// </summary>
    private void Handle(Exception error) => errorMessage = error switch
    {
        LicenseException or LicenseServiceException => error.Message,
        OperationCanceledException => "Windows licensing request canceled.",
        _ => "The Windows licensing request could not be completed. Existing valid access is retained."
    };

    /// <summary>
    /// Every minute it checkpoints, then refreshes. The refresh queues on the semaphore behind any
    /// user operation. Cancellation from shutdown ends the loop quietly.
    /// </summary>
    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                CheckpointClock();
                await RefreshAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
    }

    private static DateTimeOffset? Date(long? seconds) => seconds is { } value ? DateTimeOffset.FromUnixTimeSeconds(value) : null;

    private void Notify()
    {
        // Each handler is invoked separately and its exceptions are swallowed, so one failing
        // observer cannot block the others or break an operation.
        foreach (EventHandler observer in StateChanged?.GetInvocationList() ?? []) try { observer(this, EventArgs.Empty); } catch { }
    }

    /// <summary>
    /// A second call returns early. The final checkpoint runs before disposed is set, because
    /// CheckpointClock does nothing once disposed is true. Re-entering stateLock inside it is
    /// allowed because Monitor locks are reentrant.
    /// </summary>
    public void Dispose()
    {
        lock (stateLock)
        {
            if (disposed) return;
            CheckpointClock();
            disposed = true;
        }
        shutdown.Cancel();
        (transport as IDisposable)?.Dispose();
    }
}
