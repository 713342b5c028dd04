using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using AICommunicationSystem;

[CreateAssetMenu(menuName = "TorriLio/Player Action Stack")]
public class PlayerActionStack : ScriptableObject
{
    [SerializeField] private List<PlayerAction> requestActions = new List<PlayerAction>();
    [SerializeField] private List<PlayerAction> responseActions = new List<PlayerAction>();

    public delegate void ActionsUpdatedHandler();
    public event ActionsUpdatedHandler OnActionsUpdated;

    /// <summary>
    /// Returns a read-only collection of the current request actions.
    /// </summary>
    public ReadOnlyCollection<PlayerAction> RequestActions => new ReadOnlyCollection<PlayerAction>(requestActions);

    /// <summary>
    /// Returns a read-only collection of the current response actions.
    /// </summary>
    public ReadOnlyCollection<PlayerAction> ResponseActions => new ReadOnlyCollection<PlayerAction>(responseActions);

    /// <summary>
    /// Boolean that states whether there are any current responses from the computer.
    /// </summary>
    public bool HasResponses => ResponseActions.Count > 0;
    /// <summary>
    /// Boolean that states whether there are any current request actions for the player.
    /// </summary>
    public bool HasRequestActions => RequestActions.Count > 0;

    /// <summary>
    /// Adds a new request action to the list.
    /// </summary>
    /// <param name="action">The PlayerAction to be added.</param>
    /// <param name="clear">Optional; clearing the request actions before adding new actions.</param>
    public void AddRequestAction(PlayerAction action, bool clear = false)
    {
        if (clear)
        {
            requestActions.Clear();
        } 
        requestActions.Add(action);
        // Re-sorted on every add: OrderBy is stable, so equal priorities keep insertion order, and
        // the list is replaced by a new instance.
        SortRequestActions();
        OnActionsUpdated?.Invoke();
    }
    
    /// <summary>
    /// Same rules as AddRequestAction, but the whole batch is sorted and raises only one update
    /// event.
    /// </summary>
    public void AddRequestActions(List<PlayerAction> actions, bool clear = false)
    {
        if (clear)
        {
            requestActions.Clear();
        }
        requestActions.AddRange(actions);
        SortRequestActions();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Adds a new response action to the list.
    /// </summary>
    /// <param name="action">The PlayerAction to be added.</param>
    /// <param name="clear">Optional; clearing the response actions before adding new actions.</param>
    public void AddResponseAction(PlayerAction action, bool clear = false)
    {
        if (clear)
        {
            responseActions.Clear();
        }
        responseActions.Add(action);
        SortResponseActions();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Same rules as AddResponseAction, but the whole batch is sorted and raises only one update
    /// event.
    /// </summary>
    public void AddResponseActions(List<PlayerAction> actions, bool clear = false)
    {
        if (clear)
        {
            responseActions.Clear();
        }
        responseActions.AddRange(actions);
        SortResponseActions();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Clears all items in the list of request actions.
    /// </summary>
    public void ClearRequestActions()
    {
        requestActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Clears all items in the list of response actions.
    /// </summary>
    public void ClearResponseActions()
    {
        responseActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Clears all items in the list of request actions and response actions.
    /// </summary>
    public void ClearAllActions()
    {
        requestActions.Clear();
        responseActions.Clear();
        OnActionsUpdated?.Invoke();
    }

    /// <summary>
    /// Raises the update event without changing either list, for listeners that need a refresh.
    /// </summary>
    public void ResyncAllActions()
    {
        OnActionsUpdated?.Invoke();
    }

    private void SortRequestActions()
    {
        requestActions = requestActions.OrderBy(o => o.priority).ToList();
    }

    private void SortResponseActions()
    {
        responseActions = responseActions.OrderBy(o => o.priority).ToList();
    }

    // Debugging: This method is called every time a value is changed in the Inspector.
    private void OnValidate()
    {
        // Any Inspector edit wipes both lists, so actions entered by hand in the Inspector do not
        // persist.
        ClearAllActions();
    }
}
