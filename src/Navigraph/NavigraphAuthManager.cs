/*
 * Links an account through the OAuth device authorization flow and gives callers access tokens.
 * BeginLink starts RunDeviceFlowAsync. It creates a PKCE verifier, asks NavigraphWorkerClient for
 * a device code, publishes the user code and verification URI, then polls until tokens arrive, the
 * request is refused, or the deadline passes. ApplyTokens keeps the access token and its expiry in
 * memory and saves any new refresh token through NavigraphTokenStore, which OnEnable reads back at
 * startup. GetAccessTokenAsync reuses the cached access token or refreshes it under a one-slot
 * semaphore, and a rejected refresh token leads to Unlink. State is assigned only inside SetState,
 * which raises OnStateChanged only on a real change.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Navigraph
{
    /// <summary>
    /// Navigraph account linking via OAuth 2.0 Device Authorization Grant (PKCE).
    ///
    /// Flow: BeginDeviceAuthAsync → user_code shown / verification URL opened → poll token endpoint
    /// until access_token + refresh_token arrive. The refresh token is persisted through
    /// NavigraphTokenStore; access tokens are kept in memory and refreshed on demand.
    /// </summary>
    public class NavigraphAuthManager : Singleton<NavigraphAuthManager>
    {
        // Scope requested when linking.
        private const string defaultScopes = "offline_access fmsdata";
        /// <summary>
        /// A cached access token counts as stale this many seconds before its recorded expiry, so
        /// one with 45 seconds left is refreshed rather than returned.
        /// </summary>
        private const int refreshLeadSeconds = 60;

        /// <summary>
        /// Inspector-assigned asset. Holds only the non-secret link state.
        /// </summary>
        [SerializeField] private NavigraphSessionAsset sessionAsset;

        [SerializeField] private CommonData commonData;

        // In-memory token cache; the refresh token is persisted via NavigraphTokenStore.
        private string accessToken = string.Empty;
        /// <summary>
        /// Whether this is empty is what the class treats as linked or not: IsLinked, CancelLink,
        /// FailLink and GetAccessTokenAsync all test it.
        /// </summary>
        private string refreshToken = string.Empty;
        /// <summary>
        /// MinValue makes every freshness check fail, so the first GetAccessTokenAsync after
        /// startup always refreshes.
        /// </summary>
        private DateTime accessTokenExpiresAtUtc = DateTime.MinValue;

        /// <summary>
        /// One source per device flow. BeginLink replaces it, and CancelLink, Unlink and OnDisable
        /// cancel it; RunDeviceFlowAsync sees the cancellation as OperationCanceledException.
        /// </summary>
        private CancellationTokenSource linkCts;
        /// <summary>
        /// DoRefreshLocked is only called while this is held, with an initial and maximum count of
        /// one.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1); // serializes token refreshes
        /// <summary>
        /// These three are reset at the start of each device flow and only feed log lines.
        /// </summary>
        private int pollAttempt;
        private string lastPollResult = "(no poll yet)"; // latest device-flow token-poll outcome
        private DateTime linkStartUtc = DateTime.MinValue;

        /// <summary>True once the startup validation coroutine has started. Idempotent guard.</summary>
        private bool startupValidationStarted;

        // ---------------------------------------------------------------- public surface

        public NavigraphLinkState State { get; private set; } = NavigraphLinkState.Idle;
        /// <summary>Derived from actual session state (refresh token presence), NOT from the asset.</summary>
        public bool IsLinked => State == NavigraphLinkState.Linked && !string.IsNullOrEmpty(refreshToken);
        public string LastError { get; private set; } = string.Empty;
        /// <summary>
        /// Read from the inspector asset rather than from the session; empty when no asset is
        /// assigned.
        /// </summary>
        public string SubscriptionTier => (sessionAsset != null) ? sessionAsset.NavigraphSubscriptionTier : string.Empty;

        // Visible during WaitingForUser so the user can open the URL + enter the code manually.
        public string PendingUserCode { get; private set; } = string.Empty;
        public string PendingVerificationUri { get; private set; } = string.Empty;
        /// <summary>
        /// Seconds reported with the device code; 0 whenever no flow is pending.
        /// </summary>
        public int PendingExpiresIn { get; private set; } = 0;

        /// <summary>When true, opens verification URL automatically via Application.OpenURL.</summary>
        [SerializeField] private bool autoOpenVerificationUrl = true;

        public event Action OnLinked;
        public event Action OnUnlinked;
        /// <summary>
        /// Raised once per flow, after State has moved to WaitingForUser.
        /// </summary>
        public event Action<string, string, int> OnDeviceCodeIssued; // userCode, verificationUri, expiresIn
        public event Action<string> OnLinkFailed;
        public event Action<NavigraphLinkState> OnStateChanged;

        // ---------------------------------------------------------------- lifecycle

        protected override void OnEnable()
        {
            base.OnEnable();
            // Load persisted refresh token; the access token is refreshed on demand.
            // If restored, kick off a deferred launch-time validation.
            if (NavigraphTokenStore.TryLoad(out string loaded) && !string.IsNullOrEmpty(loaded))
            {
                // A stored refresh token makes the manager Linked at once, with no network check;
                // the coroutine below confirms it later.
                refreshToken = loaded;
                // Empty strings mark the asset linked without any account details.
                if (sessionAsset != null) sessionAsset.SetLinked(string.Empty, string.Empty, string.Empty);
                SetState(NavigraphLinkState.Linked);
                StartCoroutine(ValidateAfterLoginCoroutine());
            }
            else
            {
                // No stored token. Make sure asset reflects unlinked state.
                if (sessionAsset != null) sessionAsset.ClearLinked();
            }
        }

        protected override void OnDisable()
        {
            // Disposing and nulling here means BeginLink never calls Cancel on a disposed source.
            // Any exception during teardown is swallowed.
            try { linkCts?.Cancel(); linkCts?.Dispose(); linkCts = null; } catch { /* best effort */ }
            base.OnDisable();
        }

        // ---------------------------------------------------------------- public API

        /// <summary>Begin the device authorization flow. Safe no-op if already in progress.</summary>
        public void BeginLink(string scope = null)
        {
            // Only Discovering and WaitingForUser block a new flow. A Linked, Idle or Failed
            // manager may start one, so an already linked user can re-link.
            if (State == NavigraphLinkState.Discovering || State == NavigraphLinkState.WaitingForUser)
            {
                EventLogger.Log("[NavigraphAuthManager] BeginLink called while already linking.");
                return;
            }

            // The previous source is cancelled before replacement so a stale polling loop stops.
            // The returned task is discarded, so RunDeviceFlowAsync must handle its own
            // exceptions.
            linkCts?.Cancel();
            linkCts?.Dispose();
            linkCts = new CancellationTokenSource();
            _ = RunDeviceFlowAsync(scope ?? defaultScopes, linkCts.Token);
        }

        /// <summary>Cancel an in-progress device flow without damaging an existing linked session.</summary>
        public void CancelLink()
        {
            try { linkCts?.Cancel(); } catch { /* ignore */ }
            if (State == NavigraphLinkState.Discovering || State == NavigraphLinkState.WaitingForUser)
            {
                // RunDeviceFlowAsync's cancellation handler leaves State alone, so this is where a
                // cancelled flow returns to Linked (refresh token present) or Idle.
                SetState(!string.IsNullOrEmpty(refreshToken) ? NavigraphLinkState.Linked : NavigraphLinkState.Idle);
            }
            ClearPendingDeviceCode();
        }

        /// <summary>Explicit disconnect: clear tokens from memory, the token store, and asset.</summary>
        public void Unlink()
        {
            // Also reached from DoRefreshLocked when the refresh token is rejected, which happens
            // while refreshGate is held.
            try { linkCts?.Cancel(); } catch { /* ignore */ }
            accessToken = string.Empty;
            refreshToken = string.Empty;
            accessTokenExpiresAtUtc = DateTime.MinValue;
            NavigraphTokenStore.Clear();
            if (sessionAsset != null) sessionAsset.ClearLinked();
            ClearPendingDeviceCode();
            SetState(NavigraphLinkState.Idle);
            OnUnlinked?.Invoke();
        }

        /// <summary>
        /// Returns a valid access token, refreshing ahead of expiry. Thread-safe so parallel
        /// airport syncs don't double-refresh.
        /// </summary>
        public async Task<string> GetAccessTokenAsync()
        {
            // Callers must catch this; ValidateLinkAsync checks the token itself first and returns
            // false instead.
            if (string.IsNullOrEmpty(refreshToken))
                throw new InvalidOperationException("Navigraph account is not linked.");

            // Lock-free fast path. With expiry at 12:00:00 and now 11:59:30, now plus 60 s is
            // 12:00:30, which is not earlier than expiry, so the code falls through to refresh.
            if (!string.IsNullOrEmpty(accessToken) &&
                accessTokenExpiresAtUtc > DateTime.UtcNow.AddSeconds(refreshLeadSeconds))
            {
                return accessToken;
            }

            await refreshGate.WaitAsync();
            try
            {
                // Checked again inside the gate so that only the first of several waiting callers
                // refreshes; the rest pick up its result.
                if (!string.IsNullOrEmpty(accessToken) &&
                    accessTokenExpiresAtUtc > DateTime.UtcNow.AddSeconds(refreshLeadSeconds))
                {
                    return accessToken; // another caller refreshed while we waited
                }
                // DoRefreshLocked either updates accessToken through ApplyTokens or throws, and
                // the finally block releases the gate in both cases.
                await DoRefreshLocked();
                return accessToken;
            }
            finally
            {
                refreshGate.Release();
            }
        }

        /// <summary>
        /// Waits up to 180s for a session token, then validates the stored link.
        /// Runs once per app session via startupValidationStarted.
        /// </summary>
        private IEnumerator ValidateAfterLoginCoroutine()
        {
            // OnEnable can run again after a disable; this flag lets only the first call go on to
            // validation.
            if (startupValidationStarted) yield break;
            startupValidationStarted = true;

            float deadline = Time.realtimeSinceStartup + 180f;
            // Polls once a second until MetarHandler.GetToken returns something or 180 s of real
            // time have passed.
            while (string.IsNullOrEmpty(MetarHandler.GetToken()) && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSeconds(1f);
            }

            // Validation is skipped without a session token; the next GetAccessTokenAsync will
            // still refresh on demand.
            if (string.IsNullOrEmpty(MetarHandler.GetToken()))
            {
                EventLogger.Log("[NavigraphAuthManager] No TorriLio session after 180s; deferring Navigraph validation to first use.");
                yield break;
            }

            // Short delay before validating.
            yield return new WaitForSeconds(1f);
            // Discarded task; ValidateLinkAsync catches its own exceptions.
            _ = ValidateLinkAsync();
        }

        /// <summary>Try to refresh the token once on app load to confirm the link is still valid.</summary>
        public async Task<bool> ValidateLinkAsync()
        {
            if (string.IsNullOrEmpty(refreshToken))
            {
                SetState(NavigraphLinkState.Idle);
                return false;
            }
            Debug.Log("[NavigraphAuthManager] Validating stored Navigraph link…");
            try
            {
                await GetAccessTokenAsync();
                Debug.Log("[NavigraphAuthManager] Navigraph link validated.");
                // OnLinked is raised only on a transition, so the startup path, which already set
                // Linked in OnEnable, does not raise it twice.
                if (State != NavigraphLinkState.Linked)
                {
                    SetState(NavigraphLinkState.Linked);
                    OnLinked?.Invoke();
                }
                return true;
            }
            catch (Exception ex)
            {
                // A transient error keeps the link; a hard auth rejection has already unlinked.
                if (IsLinked)
                {
                    EventLogger.Log("[NavigraphAuthManager] Link validation hit a transient error (" + ex.Message + "); keeping link, will retry on next use.");
                }
                else
                {
                    EventLogger.Log("[NavigraphAuthManager] Stored Navigraph link is no longer valid - user must re-link.", true);
                }
                // A rejected refresh token has already gone through Unlink, so IsLinked is false.
                // A transient failure returns true even though no token was obtained.
                return IsLinked;
            }
        }

        // ---------------------------------------------------------------- device flow

        private async Task RunDeviceFlowAsync(string scope, CancellationToken ct)
        {
            linkStartUtc = DateTime.UtcNow;
            pollAttempt = 0;
            lastPollResult = "(no poll yet)";
            Debug.Log("[NavigraphAuthManager] BeginLink → scope=\"" + scope + "\"");
            try
            {
                SetState(NavigraphLinkState.Discovering);
                LastError = string.Empty;

                // PKCE: 32 random bytes → base64url verifier; S256 challenge = base64url(sha256(verifier)).
                // Generated fresh per device flow, kept only in memory.
                string codeVerifier = GeneratePkceVerifier();
                // A 32-byte verifier always encodes to 43 base64url characters, and so does its
                // SHA-256 challenge, so Substring(0, 12) stays in range.
                string codeChallenge = ComputePkceChallenge(codeVerifier);
                Debug.Log("[NavigraphAuthManager] PKCE generated. challenge=" + codeChallenge.Substring(0, 12) + "…");

                var deviceAuth = await NavigraphWorkerClient.BeginDeviceAuthAsync(codeChallenge);
                // BeginDeviceAuthAsync does not take the token, so cancellation is checked right
                // after it returns.
                ct.ThrowIfCancellationRequested();

                if (deviceAuth == null || string.IsNullOrEmpty(deviceAuth.device_code))
                {
                    FailLink("Failed to start device authorization.");
                    return;
                }

                PendingUserCode = deviceAuth.user_code ?? string.Empty;
                // The complete URI is preferred when present; otherwise the plain verification URI
                // is used, and the user types the code.
                PendingVerificationUri = string.IsNullOrEmpty(deviceAuth.verification_uri_complete) ? (deviceAuth.verification_uri ?? string.Empty) : deviceAuth.verification_uri_complete;
                PendingExpiresIn = deviceAuth.expires_in;
                Debug.Log("[NavigraphAuthManager] Device authorization issued. " +
                    $"user_code={PendingUserCode}, verification_uri={PendingVerificationUri}, " +
                    $"expires_in={deviceAuth.expires_in}s, interval={deviceAuth.interval}s. " +
                    $"OPEN THE URL AND ENTER THE USER CODE TO AUTHORIZE.");

                SetState(NavigraphLinkState.WaitingForUser);
                OnDeviceCodeIssued?.Invoke(PendingUserCode, PendingVerificationUri, PendingExpiresIn);

                if (autoOpenVerificationUrl && !string.IsNullOrEmpty(PendingVerificationUri))
                {
                    Debug.Log("[NavigraphAuthManager] Auto-opening verification URL in browser.");
                    Application.OpenURL(PendingVerificationUri);
                }

                // Without a positive server value, polling defaults to every 5 s for at most 1800
                // s.
                int intervalSeconds = deviceAuth.interval > 0 ? deviceAuth.interval : 5;
                var overallDeadline = DateTime.UtcNow.AddSeconds(deviceAuth.expires_in > 0 ? deviceAuth.expires_in : 1800);

                while (DateTime.UtcNow < overallDeadline)
                {
                    ct.ThrowIfCancellationRequested();
                    // A cancelled delay throws TaskCanceledException, an
                    // OperationCanceledException, which reaches the cancellation handler below.
                    await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct);

                    pollAttempt++;
                    int secondsSinceStart = (int)(DateTime.UtcNow - linkStartUtc).TotalSeconds;
                    Debug.Log($"[NavigraphAuthManager] Poll #{pollAttempt} (t+{secondsSinceStart}s, interval={intervalSeconds}s) → /connect/token");

                    NavigraphWorkerClient.TokenResponse token = null;
                    try
                    {
                        // Only NavigraphWorkerException is handled per poll; any other exception
                        // ends the flow through the outer catch as an unexpected error.
                        token = await NavigraphWorkerClient.PollTokenAsync(deviceAuth.device_code, codeVerifier, scope);
                    }
                    catch (NavigraphWorkerException ex)
                    {
                        lastPollResult = $"#{pollAttempt}: HTTP {ex.HttpStatus} oauth_error={ex.OAuthError ?? "(none)"} msg={ex.Message}";
                        Debug.Log($"[NavigraphAuthManager] Poll #{pollAttempt} → {lastPollResult}");

                        switch (ex.OAuthError)
                        {
                            case "authorization_pending":
                                continue;
                            case "slow_down":
                                // The increase holds for the rest of this flow: two slow_down
                                // replies move 5 s to 10 s, then 15 s.
                                intervalSeconds += 5;
                                Debug.Log($"[NavigraphAuthManager] slow_down received - new interval={intervalSeconds}s");
                                continue;
                            case "access_denied":
                                FailLink("Authorization was denied.");
                                return;
                            case "expired_token":
                                FailLink("The link request timed out. Please try again.");
                                return;
                            default:
                                FailLink(!string.IsNullOrEmpty(ex.Message) ? ex.Message : "Authorization failed.");
                                return;
                        }
                    }

                    // A response without an access token and without an exception just loops to
                    // the next poll until the deadline.
                    if (token != null && !string.IsNullOrEmpty(token.access_token))
                    {
                        lastPollResult = $"#{pollAttempt}: SUCCESS — access_token acquired, expires_in={token.expires_in}s";
                        Debug.Log("[NavigraphAuthManager] " + lastPollResult);
                        ApplyTokens(token);
                        if (sessionAsset != null) sessionAsset.SetLinked(string.Empty, string.Empty, string.Empty);

                        ClearPendingDeviceCode();
                        SetState(NavigraphLinkState.Linked);
                        OnLinked?.Invoke();
                        // Discarded task; it currently completes at once.
                        _ = TryRefreshUserInfoAsync();
                        return;
                    }
                }

                // Reached only when the loop ends because the deadline passed.
                FailLink("The link request timed out. Please try again.");
            }
            catch (OperationCanceledException)
            {
                Debug.Log("[NavigraphAuthManager] Device flow cancelled by user.");
                ClearPendingDeviceCode();
            }
            catch (Exception ex)
            {
                FailLink("Unexpected error: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------- token refresh

        private async Task DoRefreshLocked()
        {
            // Callers hold refreshGate; the throw reaches GetAccessTokenAsync, which releases it.
            if (string.IsNullOrEmpty(refreshToken))
                throw new InvalidOperationException("Cannot refresh - no refresh token.");

            NavigraphWorkerClient.TokenResponse token;
            try
            {
                token = await NavigraphWorkerClient.RefreshAsync(refreshToken);
            }
            catch (NavigraphWorkerException ex)
            {
                // Only hard auth rejection unlinks automatically. Everything else keeps the link state intact.
                if (ex.OAuthError == "invalid_grant" || ex.OAuthError == "invalid_token")
                {
                    EventLogger.Log("[NavigraphAuthManager] Refresh token rejected by Navigraph (" + ex.OAuthError + "). Unlinking.", true);
                    Unlink();
                }
                else
                {
                    EventLogger.LogThrottled("navigraph_refresh_transient",
                        $"[NavigraphAuthManager] Refresh failed transiently (HTTP {ex.HttpStatus} oauth_error={ex.OAuthError ?? "(none)"}). Keeping link state; next poll will retry.", 60d);
                }
                throw;
            }

            // Throwing here leaves the old access token and expiry unchanged.
            if (token == null || string.IsNullOrEmpty(token.access_token))
                throw new InvalidOperationException("Refresh returned an empty token.");

            ApplyTokens(token);
        }

        private void ApplyTokens(NavigraphWorkerClient.TokenResponse token)
        {
            accessToken = token.access_token;
            // A missing or zero expires_in is taken as one hour.
            accessTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(token.expires_in > 0 ? token.expires_in : 3600);

            // Without a new refresh token, the old one stays in memory and in the store.
            if (!string.IsNullOrEmpty(token.refresh_token))
            {
                refreshToken = token.refresh_token;
                NavigraphTokenStore.Save(refreshToken);
            }
        }

        /// <summary>
        /// Placeholder for fetching the Navigraph username and tier; currently completes immediately.
        /// </summary>
        private async Task TryRefreshUserInfoAsync()
        {
            await Task.CompletedTask;
        }

        // ---------------------------------------------------------------- PKCE + helpers

        private static string GeneratePkceVerifier()
        {
            byte[] bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // The encoded verifier uses only A–Z, a–z, 0–9, '-' and '_', so ASCII in
            // ComputePkceChallenge encodes it losslessly.
            return Base64UrlEncode(bytes);
        }

        private static string ComputePkceChallenge(string verifier)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(System.Text.Encoding.ASCII.GetBytes(verifier));
                return Base64UrlEncode(hash);
            }
        }

        private static string Base64UrlEncode(byte[] data)
        {
            // Standard base64 turned URL-safe: "ab+/cw==" becomes "ab-_cw".
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private void SetState(NavigraphLinkState next)
        {
            // The early return keeps listeners from seeing repeated events for the same state.
            if (State == next) return;
            var previous = State;
            State = next;
            Debug.Log($"[NavigraphAuthManager] State: {previous} → {next}");
            OnStateChanged?.Invoke(next);
        }

        private void FailLink(string message)
        {
            LastError = message ?? string.Empty;
            ClearPendingDeviceCode();
            // With a refresh token still held, a failed re-link falls back to Linked, so the
            // working session survives; otherwise the state is Failed.
            SetState(string.IsNullOrEmpty(refreshToken) ? NavigraphLinkState.Failed : NavigraphLinkState.Linked);
            OnLinkFailed?.Invoke(LastError);
        }

        private void ClearPendingDeviceCode()
        {
            PendingUserCode = string.Empty;
            PendingVerificationUri = string.Empty;
            PendingExpiresIn = 0;
        }
    }
}
