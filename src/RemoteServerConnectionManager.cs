using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Keeps the signed-in session in step with the account service: the products the account owns
/// and the purchase confirmations still to show, and the session JWT the other services are
/// called with. Ownership is only ever what the service last answered; a failed request leaves
/// the session's lists as they were.
/// </summary>
public class RemoteServerConnectionManager : Singleton<RemoteServerConnectionManager>
{
    public class TokenRefreshResponse
    {
        public string jwt_token;
    }

    public class ProductsResponse
    {
        public List<string> owned_products;
        public List<string> product_confirmations;
    }

    [SerializeField] private SessionInformationAsset sessionAsset;

    private const string productsUrl = "https://lm.service.example/lm/api/v1/user_products";
    private const string productViewedUrl = "https://lm.service.example/lm/api/v1/product_viewed";
    private const string logoutUrl = "https://lm.service.example/lm/api/v1/logout";
    private const string tokenRefreshUrl = "https://api.example/lm/api/v1/token_refresh";

    /// <summary>Seconds between session checks (JWT refresh, then products) while signed in.</summary>
    private const float monitorInterval = 300f;
    /// <summary>After a redemption the products are asked for this often, this many times at most.</summary>
    private const float productCheckInterval = 10f;
    private const int productCheckAttempts = 30;
    private const int requestTimeoutSeconds = 15;

    private Coroutine monitorRoutine;
    private Coroutine productCheckRoutine;

    /// <summary>
    /// Called when a session id is set. Starts (or restarts) the periodic session check.
    /// </summary>
    public void OnStartMonitoring()
    {
        if (monitorRoutine != null)
            StopCoroutine(monitorRoutine);
        monitorRoutine = StartCoroutine(MonitorSessionAsync());
    }

    /// <summary>
    /// Called when the session id is cleared. Stops the session check and any product checking.
    /// </summary>
    public void OnStopMonitoring()
    {
        if (monitorRoutine != null)
        {
            StopCoroutine(monitorRoutine);
            monitorRoutine = null;
        }
        if (productCheckRoutine != null)
        {
            StopCoroutine(productCheckRoutine);
            productCheckRoutine = null;
        }
    }

    /// <summary>
    /// Ends the session on the account service and forgets the service token. The caller clears
    /// the session asset afterwards.
    /// </summary>
    public void OnLogout()
    {
        string sessionId = sessionAsset.SessionId;
        OnStopMonitoring();
        MetarHandler.UpdateToken(string.Empty);

        if (!string.IsNullOrEmpty(sessionId))
            StartCoroutine(PostLogoutAsync(sessionId));
    }

    /// <summary>
    /// After a product code was redeemed: asks for the products until the owned list or the
    /// confirmations change, so the new product shows without signing in again.
    /// </summary>
    public void StartProductChecking()
    {
        if (productCheckRoutine != null)
            StopCoroutine(productCheckRoutine);
        productCheckRoutine = StartCoroutine(CheckProductsAsync());
    }

    /// <summary>
    /// Asks the account service which products the session's account owns and which purchase
    /// confirmations are unviewed, and stores both in the session asset.
    /// </summary>
    public IEnumerator GetProductsAsync()
    {
        if (!sessionAsset.IsLoggedIn)
            yield break;

        var url = $"{productsUrl}?session_id={Uri.EscapeDataString(sessionAsset.SessionId)}";
        var request = UnityWebRequest.Get(url);
        request.timeout = requestTimeoutSeconds;
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            EventLogger.Log($"[Account] Product request failed ({request.result}, HTTP {request.responseCode})", true);
            yield break;
        }

        ProductsResponse response;
        try
        {
            response = JsonConvert.DeserializeObject<ProductsResponse>(request.downloadHandler.text);
        }
        catch (Exception e)
        {
            EventLogger.Log("[Account] Product response unreadable: " + e.Message, true);
            yield break;
        }
        if (response == null)
            yield break;

        sessionAsset.SetProductOwnedIds(response.owned_products ?? new List<string>());
        sessionAsset.SetProductConfirmations(response.product_confirmations ?? new List<string>());
    }

    /// <summary>
    /// Tells the account service the purchase confirmation of <paramref name="productId"/> was
    /// shown, and drops it from the session's unviewed list so it is not shown again.
    /// </summary>
    public IEnumerator SetProductViewed(string productId)
    {
        if (string.IsNullOrEmpty(productId))
            yield break;

        if (sessionAsset.IsLoggedIn)
        {
            string body = JsonConvert.SerializeObject(new { session_id = sessionAsset.SessionId, product_id = productId });
            var request = UnityWebRequest.Post(productViewedUrl, body, "application/json");
            request.timeout = requestTimeoutSeconds;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
                EventLogger.Log($"[Account] Marking {productId} viewed failed ({request.result}, HTTP {request.responseCode})", true);
        }

        sessionAsset.RemoveProductConfirmation(productId);
    }

    /// <summary>
    /// Exchanges the current service token for a fresh one. True when a new token was stored.
    /// </summary>
    public async Task<bool> TryRefreshTokenAsync()
    {
        if (!sessionAsset.IsLoggedIn)
            return false;

        string body = JsonConvert.SerializeObject(new { session = sessionAsset.SessionId, jwt_token = MetarHandler.GetToken() });
        var request = UnityWebRequest.Post(tokenRefreshUrl, body, "application/json");
        request.timeout = requestTimeoutSeconds;

        var operation = request.SendWebRequest();
        while (!operation.isDone)
        {
            await Task.Yield();
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            EventLogger.Log($"[Account] Token refresh failed ({request.result}, HTTP {request.responseCode})", true);
            return false;
        }

        TokenRefreshResponse response;
        try
        {
            response = JsonConvert.DeserializeObject<TokenRefreshResponse>(request.downloadHandler.text);
        }
        catch (Exception e)
        {
            EventLogger.Log("[Account] Token refresh response unreadable: " + e.Message, true);
            return false;
        }

        if (string.IsNullOrEmpty(response?.jwt_token))
            return false;

        MetarHandler.UpdateToken(response.jwt_token);
        return true;
    }

    private IEnumerator MonitorSessionAsync()
    {
        while (sessionAsset.IsLoggedIn)
        {
            yield return new WaitForSeconds(monitorInterval);
            if (!sessionAsset.IsLoggedIn)
                break;

            var refresh = TryRefreshTokenAsync();
            yield return new WaitUntil(() => refresh.IsCompleted);

            yield return GetProductsAsync();
        }
        monitorRoutine = null;
    }

    private IEnumerator CheckProductsAsync()
    {
        var ownedBefore = new HashSet<string>(sessionAsset.ProductOwnedIds);
        var confirmationsBefore = new HashSet<string>(sessionAsset.ProductConfirmations);

        for (int attempt = 0; attempt < productCheckAttempts && sessionAsset.IsLoggedIn; attempt++)
        {
            yield return GetProductsAsync();

            if (!ownedBefore.SetEquals(sessionAsset.ProductOwnedIds)
                || !confirmationsBefore.SetEquals(sessionAsset.ProductConfirmations))
                break;

            yield return new WaitForSeconds(productCheckInterval);
        }
        productCheckRoutine = null;
    }

    private IEnumerator PostLogoutAsync(string sessionId)
    {
        string body = JsonConvert.SerializeObject(new { session_id = sessionId });
        var request = UnityWebRequest.Post(logoutUrl, body, "application/json");
        request.timeout = requestTimeoutSeconds;
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
            EventLogger.Log($"[Account] Logout request failed ({request.result}, HTTP {request.responseCode})", true);
    }
}
