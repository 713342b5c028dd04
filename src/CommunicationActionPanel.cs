using System.Collections.ObjectModel;
using System.Linq;
using UI;
using UnityEngine;

using UnityEngine.UI;

/// <summary>
/// COMMUNICATION HANDLER
/// Displays the player's available communication actions in the panel.
/// It also sends toolbar events for updates to the player's suggested actions.
/// </summary>
public class CommunicationActionPanel : MonoBehaviour
{
    [SerializeField] private PlayerActionStack actionStack;
    [SerializeField] private CommunicationAction actionDisplayPrefab;
    [SerializeField] private RectTransform actionDisplayHolder;
    [SerializeField] private Scrollbar actionScrollbar;
    [SerializeField] CommonData commonData;

    private const float defaultDelayPerIndex = 0.15f;

    // updates action panel with supplied actions
    private void SetCommunicationActions()
    {
        ClearCommunicationActions();

        // if cockpit comms line are off, show message that the radio is off
        if (commonData.CockpitRadioControls.Value)
        {
            // Checked only when cockpit radio controls are enabled; otherwise actions show even
            // with the radio switched off.
            if (!commonData.PlayerData.comm1On || !commonData.PlayerData.comm1Receive)
            {
                Instantiate(actionDisplayPrefab, actionDisplayHolder).Sync(null, CommunicationAction.ActionType.RadioOff, 0, 0);
                actionScrollbar.value = 1;
                // The toolbar is sent an empty list so no action stays available while the radio
                // is off.
                Singleton<ToolbarServer>.main.UpdateActions(new());
                return;
            }
        }

        // pending responses take priority over request actions
        bool addedActions = false;
        if (actionStack.HasResponses)
        {
            // display response options
            addedActions = PopulateActions(actionStack.ResponseActions);
        }
        else if (actionStack.HasRequestActions)
        {
            // display request options
            addedActions = PopulateActions(actionStack.RequestActions);
        }

        // nothing to display: show one status bubble so the player knows why the panel is empty
        if (!addedActions)
        {
            var controller = commonData.PlayerData.playerAircraft;
            AICommunicationSystem.ControllerAI currentPilot = controller != null ? controller.TunedControllerAI : null;
            // A controller that is only monitoring wins over the out-of-range and no-traffic
            // messages.
            bool pilotIsMonitoring = currentPilot != null && currentPilot.IsMonitorOnlyFor(controller);
            // Comm1 tuned to a frequency with no controller in range
            bool tunedOutOfRange = currentPilot == null && controller != null && controller.TunedFrequencyOutOfRange;
            CommunicationAction.ActionType displayAction = pilotIsMonitoring
                ? CommunicationAction.ActionType.MonitorOnly
                : tunedOutOfRange
                    ? CommunicationAction.ActionType.OutOfRange
                    : CommunicationAction.ActionType.NoActions;
            Instantiate(actionDisplayPrefab, actionDisplayHolder).Sync(null, displayAction, 0, 0);
        }

        // show full scroll if new actions are populated
        actionScrollbar.value = 1;

        // update server side live actions
        Singleton<ToolbarServer>.main.UpdateActions(actionStack.HasResponses ? actionStack.ResponseActions.ToList() : actionStack.RequestActions.ToList());
    }

    // builds proper display from passed actions
    private bool PopulateActions(ReadOnlyCollection<AICommunicationSystem.PlayerAction> actionStack)
    {
        bool addedActions = false;

        int totalActionCount = 0;

        foreach (var action in actionStack)
        {
            if (action.showAction)
            {
                totalActionCount++;
            }
        }

        const float maxTotalDelay = defaultDelayPerIndex * 5f;

        // Example: 10 actions give 0.75 / 10 = 0.075 s between them; 30 actions are held at the
        // 0.03 s floor.
        float delayPerIndex = totalActionCount <= 5
            ? defaultDelayPerIndex
            : Mathf.Max(0.03f, maxTotalDelay / totalActionCount);

        int actionCount = 0;
        foreach (var action in actionStack)
        {
            if (action.showAction)
            {
                addedActions = true;
                // The index counts shown actions only, so the stagger has no gaps for hidden ones.
                Instantiate(actionDisplayPrefab, actionDisplayHolder).Sync(action, CommunicationAction.ActionType.PlayerRequest, actionCount, delayPerIndex);
                actionCount++;
            }
        }

        return addedActions;
    }

    // used to clear the panel when a new action is being displayed
    private void ClearCommunicationActions()
    {
        // update scrollbar to bottom
        actionScrollbar.value = 1;

        // clear action objects
        foreach (Transform transform in actionDisplayHolder)
        {
            // Destroy takes effect at the end of the frame, so the old children still sit under
            // the holder while the new ones are added.
            Destroy(transform.gameObject);
        }
    }

    private void Start()
    {
        SetCommunicationActions();
    }

    private void OnEnable()
    {
        // Subscribed in OnEnable and removed in OnDisable so a disabled panel never rebuilds.
        actionStack.OnActionsUpdated += SetCommunicationActions;
    }

    private void OnDisable()
    {
        actionStack.OnActionsUpdated -= SetCommunicationActions;
    }
}
