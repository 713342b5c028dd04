/*
 * Shared asset holding an ordered array of model-matching priorities. SetValue replaces the array
 * and raises OnValueChanged with it.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "TorriLio/Data/Model Priority Value")]
public class ModelPriorityValue : ScriptableObject
{
    public enum ModelMatchingPriorityService
    {
        FSLTL = 0,
        AIG   = 1,
        FSTraffic = 2,
        BravoATG = 3,
    }
    public delegate void ValueChangedHandler(int[] modelPriorities);
    public event ValueChangedHandler OnValueChanged;
    
    /// <summary>
    /// The default 0, 1, 2, 3 lists the ModelMatchingPriorityService values in declaration order.
    /// </summary>
    [field: SerializeField]
    public int[] ModelPriorities { get; private set;} = { 0, 1, 2, 3 };  
    
    public void SetValue(int[] modelPriorities)
    {
        ModelPriorities = modelPriorities;
        OnValueChanged?.Invoke(modelPriorities);
    }
}
