using UnityEngine;

//Transmission values defined in the semantic data asset.
[CreateAssetMenu(menuName = "TorriLio/Data/Speaking Value")]
public class TransmissionValue : ScriptableObject
{
    /// <summary>
    /// Called with the new type only; a change of channel alone is not passed along.
    /// </summary>
    public delegate void ValueChangedHandler(TransmissionType value);

    //Event raised when the value changes.
    public event ValueChangedHandler OnValueChanged;

    //Audible states for each transmission channel (frequency com1 vs com2). Audibitly states also are gated by the cockpit
    //radio controls toggle. If the cockpit radio controls toggle is off, we treat ALL transmission types as audible.
    [SerializeField]
    private PlayerData playerData;

    [SerializeField]
    private BoolValue cockpitRadioControls;

    public enum TransmissionType
    {
        Traffic,
        Atc,
        Atis,
        Awos,
        Asos,
        Awis,
        Awib
    }

    //The value of the transmission.
    [field: SerializeField]
    public TransmissionType Value { get; private set; }
    /// <summary>
    /// Not serialized, so it is Com1 until SetValue runs.
    /// </summary>
    public SpeechEngine.RadioChannel Channel { get; private set; }

    //Determines if the transimission is audible to the player based on the playerdata. Used to skip playback of background chatter if radio controls are toggled on.
    public bool Audible
    {
        get
        {
            // With the radio toggle off or references unset, every transmission is played.
            if (playerData == null || cockpitRadioControls == null || !cockpitRadioControls.Value)
                return true; // if controls not hooked up, never mute

            // Any channel other than Com2 uses the COM1 switches; it must be both on and set to
            // receive.
            return Channel == SpeechEngine.RadioChannel.Com2 ? (playerData.comm2On && playerData.comm2Receive) : (playerData.comm1On && playerData.comm1Receive);
        }
    }

    //Methods to control the channel and type.
    public void SetValue(TransmissionType value, SpeechEngine.RadioChannel channel = SpeechEngine.RadioChannel.Com1)
    {
        Value = value;
        Channel = channel;

        // Invoked on every set, even if the value is the same.
        OnValueChanged?.Invoke(value);
    }
}
