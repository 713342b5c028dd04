using UnityEngine;

using UnityEngine.UI;
using TMPro;

/// <summary>
/// This is the script used to control the minimize state and pagination between MOTD messages.
/// </summary>
public class MessageOfTheDayBox : MonoBehaviour
{
    [SerializeField] private bool startMinimized = true;
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private float verticalOffsetMax = 170f;
    [SerializeField] private float minimizeSpeed = 5f;

    // references loaded pages of the MOTD objects
    int messageIndex;
    bool isMinimized;
    private bool isEnabled;

    // Property for enabled state with canvas group management
    private bool IsEnabled
    {
        get => isEnabled;
        set
        {
            isEnabled = value;
            canvasGroup.alpha = isEnabled ? 1f : 0f;
            canvasGroup.interactable = isEnabled;
            canvasGroup.blocksRaycasts = isEnabled;
        }
    }

    // button objects
    [SerializeField] private TextMeshProUGUI headerText;
    [SerializeField] private TextMeshProUGUI messageText;
    [SerializeField] private TextMeshProUGUI countText;
    [SerializeField] private GameObject upArrow;
    [SerializeField] private GameObject downArrow;
    [SerializeField] private Button scrollArrowLeft;
    [SerializeField] private Button scrollArrowRight;
    [SerializeField] private SessionInformationAsset sessionAsset;

    /// <summary>This sets the visibility of the MOTD box.</summary>
    public void OnInitialize()
    {
        // Rechecked on every call; with no messages the box stays hidden and the later steps are
        // skipped.
        IsEnabled = MOTD.MOTDHandler.MessagesOfTheDay.Count > 0;

        // if we haven't got a MOTD to show, get out.
        if (!IsEnabled)
            return;

        // Minimized when it starts collapsed; Update then keeps sliding it toward that height.
        isMinimized = startMinimized;

        // optional start collapsed
        if (startMinimized)
            rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, -verticalOffsetMax);
        else
            rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, 0);

        RefreshMessageBox();
    }

    /// <summary>Pages to the next MOTD message.</summary>
    public void TryScrollRight()
    {
        // Held at the last message, so pressing past the end only redraws.
        if (messageIndex < MOTD.MOTDHandler.MessagesOfTheDay.Count - 1)
        {
            messageIndex++;
        }

        RefreshMessageBox();
    }

    /// <summary>Pages to the previous MOTD message.</summary>
    public void TryScrollLeft()
    {
        if (messageIndex > 0)
        {
            messageIndex--;
        }

        RefreshMessageBox();
    }

    // minimize the MOTD box
    public void ToggleMinimize()
    {
        isMinimized = !isMinimized;
        RefreshMessageBox();
    }

    // sets the universal MOTD's data in the UI box
    private void RefreshMessageBox()
    {
        if (MOTD.MOTDHandler.MessagesOfTheDay.Count == 0) return;

        // skip entries that failed to load
        if (MOTD.MOTDHandler.MessagesOfTheDay[messageIndex] == null)
            return;

        MOTD.MOTDObject currentObject = MOTD.MOTDHandler.MessagesOfTheDay[messageIndex];
        headerText.text = currentObject.Header;
        messageText.text = currentObject.Message;

        countText.text = $"{(messageIndex + 1)}/{MOTD.MOTDHandler.MessagesOfTheDay.Count}";

        // Disable collective pagination left interactions when we are at the beginning of the set
        scrollArrowLeft.interactable = messageIndex > 0;

        // Disable collective pagination right interactions when we are at the end of the set
        scrollArrowRight.interactable = messageIndex < MOTD.MOTDHandler.MessagesOfTheDay.Count - 1;

        // Toggle collective arrows that are seen for the box maximizing and minimizing
        upArrow.SetActive(isMinimized);
        downArrow.SetActive(!isMinimized);
    }

    private void OnEnable()
    {
        // Hide the message box on each enable until OnInitialize decides to show it
        IsEnabled = false;
    }

    // basic minimize lerping
    private void Update()
    {
        if (!isEnabled) return;

        float currentX = rectTransform.anchoredPosition.x;
        float floatHeight = isMinimized ? -verticalOffsetMax : 0f;

        // Lerping by deltaTime × speed eases toward the target without quite reaching it, with
        // each frame moving 5/60 of the remaining gap at 60 fps.
        rectTransform.anchoredPosition = Vector2.Lerp(new Vector2(currentX, rectTransform.anchoredPosition.y), new Vector2(currentX, floatHeight), Time.deltaTime * minimizeSpeed);
    }
}
