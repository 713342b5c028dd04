using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using MOTD;
using UnityEngine;

//A scriptable object that holds the session information for the player.
//
//Contains the session key, standard units, max standard units, user name, user email, and version class.
[CreateAssetMenu(menuName = "TorriLio/Data/Session Information Asset")]
public class SessionInformationAsset : ScriptableObject
{
    //Header values.
    [field: Header("Standard Units")]

    //The remaining standard units.
    [field: SerializeField]
    public long StandardUnits { get; private set; }

    //The max standard units.
    [field: SerializeField]
    public long StandardUnitsMax { get; private set; }

    //The user's session id.
    [field: SerializeField]
    public string SessionId { get; private set; } = string.Empty;

    //The user's name. 
    [field: SerializeField]
    public string UserName { get; private set; } = string.Empty;

    //The user's email.
    [field: SerializeField]
    public string UserEmail { get; private set; } = string.Empty;

    /// <summary>
    /// Empty means no account is linked; HasLinkedDiscord tests only this id, not the name.
    /// </summary>
    [field: SerializeField]
    public string UserDiscordId { get; private set; } = string.Empty;

    [field: SerializeField]
    public string UserDiscordName { get; private set; } = string.Empty;

    /// <summary>
    /// Raised from SetUnitsRemaining, and only while the user owns a TALTAREX product.
    /// </summary>
    [Space]
    [SerializeField]
    private VoidEvent onLowTransmissionTime;

    [SerializeField]
    private VoidEvent onNoTransmissionTime; 

    //The version class.
    [field: Header("Application Versions")]
    [field: SerializeField]
    public string SwitchToVersionClass { get; private set; } = string.Empty;

    [Space]

    //A list of product ids that the user owns.
    [SerializeField]
    private System.Collections.Generic.List<string> productsOwnedIds = new System.Collections.Generic.List<string>();

    [Space]

    //A list of strings that represent products that have new downloaded content.
    [SerializeField]
    private System.Collections.Generic.List<string> productConfirmations = new System.Collections.Generic.List<string>();

    //The standard unit value before the last set status. Used to detect low / out of standard unit events.
    private long lastStandardUnits = -1;

    //Email validation regex pattern.
    public const string emailValidationRegexPattern = "^(?!None$)(?!\\s*$)[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}$";

    //The user's set product data asset.
    [SerializeField]
    private UI.ProductDataAsset productAsset;

    //Queries.
    public bool IsEmailValid => !string.IsNullOrEmpty(UserEmail) && Regex.IsMatch(UserEmail, emailValidationRegexPattern);
    public bool HasLinkedDiscord => !string.IsNullOrEmpty(UserDiscordId);
    public bool IsLoggedIn => !string.IsNullOrEmpty(SessionId);
    /// <summary>
    /// Zero and negative balances both count as no time left.
    /// </summary>
    public bool HasNoTimeRemaining => StandardUnits <= 0;
    /// <summary>
    /// A non-empty version class is the signal to switch; ConsumeAndClearSessionVersionClass reads
    /// and resets it in one step.
    /// </summary>
    public bool InvokeSwitchToNewVersion => !string.IsNullOrEmpty(SwitchToVersionClass);

    [SerializeField]
    public bool HasTaltarexProduct => productsOwnedIds.Contains("taltarex_base") || productsOwnedIds.Contains("taltarex_support");

    [SerializeField]
    public bool HasSupportPack => productsOwnedIds.Contains("taltarex_support") || productsOwnedIds.Contains("taltarex_upgrade");

    [SerializeField]
    public bool HasUnviewedProductConfirmations => productConfirmations.Count > 0;

    /// <summary>
    /// Wraps the live list, so later changes show through, but callers cannot modify it.
    /// </summary>
    public ReadOnlyCollection<string> ProductOwnedIds => new ReadOnlyCollection<string>(productsOwnedIds);
    public ReadOnlyCollection<string> ProductConfirmations => new ReadOnlyCollection<string>(productConfirmations);

    //Setters and getters.
    public void SetSessionId(string value, bool storeInPlayerPrefs)
    {
        SessionId = value;

        // With storeInPlayerPrefs false the id lasts only for this run and is not restored at
        // startup.
        if (storeInPlayerPrefs)
            PlayerPrefs.SetString("sessionId", value);

        // Monitoring is started only when the connection manager exists; otherwise only the id is
        // set.
        if (!RemoteServerConnectionManager.exists)
            return;

        RemoteServerConnectionManager.main.OnStartMonitoring();
    }

    public void ClearSessionId()
    {
        SessionId = string.Empty;
        // Logging out also clears the user name, but leaves email, Discord data, units and
        // products in place.
        SetUserName(string.Empty);

        // Removes the stored id so the next launch does not log back in.
        PlayerPrefs.DeleteKey("sessionId");

        if (!RemoteServerConnectionManager.exists)
            return;

        RemoteServerConnectionManager.main.OnStopMonitoring();
    }

    public void ClearDiscordData()
    {
        SetUserDiscordId(string.Empty);
        SetUserDiscordName(string.Empty);
    }

    public void RemoveProductConfirmation(string productId)
    {
        // A missing id is ignored; only the first matching entry is removed.
        if (!productConfirmations.Contains(productId))
            return;

        productConfirmations.Remove(productId);
    }

    public void SetUserName(string value)
    {
        UserName = value;
    }

    public void SetUserEmail(string value)
    {
        UserEmail = value;
    }

    public void SetUserDiscordId(string value)
    {
        UserDiscordId = value;
    }

    public void SetUserDiscordName(string value)
    {
        UserDiscordName = value;
    }

    public void SetMaxUnits(long value)
    {
        StandardUnitsMax = value;
    }

    public void SetUnitsRemaining(long value)
    {
        //If the user has the TALTAREX product, check if the units are low for invoking low/out of time events.
        if (HasTaltarexProduct)
        {
            //Check for low transmission time event.
            if (lastStandardUnits > 0 && value < lastStandardUnits && lastStandardUnits > 10000 && value <= 10000)
                onLowTransmissionTime.Invoke();

            //Check for no transmission time event.
            if (lastStandardUnits > 0 && value <= 0)
                onNoTransmissionTime.Invoke();
        }

        // Updated even without TALTAREX, so buying it later compares against the real last balance.
        lastStandardUnits = value;
        StandardUnits = value;
    }

    public void SetProductOwnedIds(System.Collections.Generic.List<string> productsOwnedIds)
    {
        // Keeps the caller's list instead of copying it, so later edits by the caller change
        // ownership checks here.
        this.productsOwnedIds = productsOwnedIds;
    }

    public void SetProductConfirmations(System.Collections.Generic.List<string> productConfirmations)
    {
        this.productConfirmations = productConfirmations;
    }

    public bool ReturnProductOwned(string productId)
    {
        return productsOwnedIds.Contains(productId);
    }

    public void SetSessionVersionClass(string sessionVersionClass)
    {
        SwitchToVersionClass = sessionVersionClass;
    }

    public string ConsumeAndClearSessionVersionClass()
    {
        // Reads then clears, so a version switch is handled once.
        string value = SwitchToVersionClass;

        SwitchToVersionClass = string.Empty;

        return value;
    }

    //Other functions.
    public void ClearAllData()
    {
        SessionId = string.Empty;
        UserName = string.Empty;
        UserEmail = string.Empty;
        UserDiscordId = string.Empty;
        UserDiscordName = string.Empty;
        StandardUnits = 0;
        StandardUnitsMax = 0;
        productsOwnedIds.Clear();
        productConfirmations.Clear();
        SwitchToVersionClass = string.Empty;
        // Also clears the messages of the day, which are not stored in this asset.
        MOTDHandler.ClearMessagesOfTheDay();
    }
}
