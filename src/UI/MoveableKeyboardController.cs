/*
 * A typed-request panel whose visibility goes through the isKeyboardVisible setter. Showing the
 * panel activates the content, picks a random sample placeholder and refreshes the send button;
 * Update then fades the canvas and deactivates the content once it is fully faded out. The send
 * button is interactable only while the speech state is MicReady and, if a tuned controller
 * exists, while that controller is evaluating. This is rechecked on speech-state events and every
 * frame while the panel is visible. The controller and callsign buttons append names with joining
 * punctuation and move the caret to the end.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Michsky.MUIP;
using Speech;

namespace UI{
    public class MoveableKeyboardController : MonoBehaviour{

        #region References
        [SerializeField] private Button sendButton;
        [SerializeField] private CustomInputField messageInput;
        [SerializeField] private TextMeshProUGUI placeholderText;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private GameObject content;
        [SerializeField] private CommonData commonData;
        [SerializeField] private ButtonManager controllerButton;
        #endregion

        #region Events

        [Space]
        [SerializeField] private StringEvent onPlayerTextActionSubmitted;

        #endregion

        [SerializeField] private SpeechStateAsset speechState;

        /// <summary>
        /// The fade value, moved by Update toward 1 when visible and 0 when hidden; at 2 per second
        /// a full fade takes half a second.
        /// </summary>
        private float alpha;



        private List<string> samplePreviewTexts = new(){
            "What are the active runways at this airport?",
            "What is the weather at my destination?",
            "How busy is the airport today?",
            "What is the distance to the second fix in my flightplan?",
            "What is the total distance of my flight plan?",
            "What runway am I currently assigned?",
        };

        private bool _isKeyboardVisible = false;
        /// <summary>
        /// Remembers the last interactable state given to the controller button, so Update calls
        /// Interactable only when it changes.
        /// </summary>
        private bool isControllerButtonActive = true;
        private bool isKeyboardVisible{
            get{
                return this._isKeyboardVisible;
            }
            set{
                this._isKeyboardVisible = value;

                this.canvasGroup.alpha = 0;

                if(value){
                    // Content is activated only here; deactivation waits until Update has finished
                    // fading out.
                    this.content.SetActive(value);
                    // Random.Range with integers excludes the upper bound, so the index is always
                    // within the list.
                    this.placeholderText.text = "Type Request Here (eg \"" + this.samplePreviewTexts[UnityEngine.Random.Range(0, 
                        this.samplePreviewTexts.Count)] + "\")";

                    OnRefreshSendButtonState(this.speechState.State);
                }
            }
        }

        private bool _isSendButtonReady = false;
        
        private bool isSendButtonReady{
            get{
                return this._isSendButtonReady;
            }
            set{
                this._isSendButtonReady = value;
                // Storing the flag and setting the button together keeps OnSendButton's guard in
                // step with what the user can click.
                this.sendButton.interactable = value;
            }
        }

        #region Button Handling

        public void OnSendButton(){
            
            if(!this.isKeyboardVisible){
                return;
            }

            if(!this.isSendButtonReady){
                return;
            }

            if(string.IsNullOrEmpty(this.messageInput.inputText.text)){
                return;
            }

            // Pre-Process

            string finalText = this.messageInput.inputText.text;
            // Only the first character is uppercased, for example "what runway" becomes "What
            // runway". The empty check above keeps index 0 valid.
            finalText = char.ToUpper(finalText[0]) + finalText.Substring(1); 

            // Send

            this.onPlayerTextActionSubmitted.Invoke(finalText);

            // UI Refresh

            this.messageInput.inputText.text = "";
            // After clearing the text, UpdateState lets the input field refresh its own display to
            // match.
            this.messageInput.UpdateState();
        }

        public void OnSetKeyboardState(bool state){
            this.isKeyboardVisible = state; 
        }

        public void OnControllerButton(){
            
            if(!this.commonData.PlayerData.playerAircraft){
                return;
            }

            if(!this.commonData.PlayerData.playerAircraft.TunedControllerAI){
                // No controller
                return;
            }

            // Joining rules: into an empty box the name is written followed by ", "; after text
            // ending in '?' it is joined with a space; otherwise it is joined with ", ".
            char lastChar = this.messageInput.inputText.text.Length > 0 ? this.messageInput.inputText.text[this.messageInput.inputText.text.Length - 1] : ' ';
            bool textBoxIsEmpty = this.messageInput.inputText.text.Length == 0;
            string joiner = textBoxIsEmpty ? "" : lastChar == '?' ? " " : ", ";
            string ender = textBoxIsEmpty ? ", " : "";

            string controllerName = this.commonData.PlayerData.playerAircraft.TunedControllerAI.CommDetails.commName;

            this.messageInput.inputText.text += joiner + controllerName + ender;
            SetCaretEnd();
        }

        public void OnUserCallsignButton(){
            
            if(!this.commonData.PlayerData.playerAircraft){
                return;
            }

            char lastChar = this.messageInput.inputText.text.Length > 0 ? this.messageInput.inputText.text[this.messageInput.inputText.text.Length - 1] : ' ';
            bool textBoxIsEmpty = this.messageInput.inputText.text.Length == 0;
            string joiner = textBoxIsEmpty ? "" : lastChar == '?' ? " " : ", ";
            // Unlike the controller button, a callsign added to existing text ends with a full
            // stop, so "Request taxi" becomes "Request taxi, <callsign>.".
            string ender = textBoxIsEmpty ? ", " : ".";

            string callsign = this.commonData.PlayerData.playerAircraft.AircraftData.CallsignText;

            this.messageInput.inputText.text += joiner + callsign + ender;
            SetCaretEnd();
        }


        /// <summary>
        /// Without an aircraft or a tuned controller, MicReady alone makes the button ready; with a
        /// controller, its state must also be Evaluating.
        /// </summary>
        private void OnRefreshSendButtonState(SpeechInputState state){
            
            // Is mic ready for input?
            this.isSendButtonReady = state == SpeechInputState.MicReady;

            if(!this.isSendButtonReady){
                return;
            }

            if(!this.commonData.PlayerData.playerAircraft){
                return;
            }

            if(!this.commonData.PlayerData.playerAircraft.TunedControllerAI){
                // No controller
                return;
            }

            if(this.commonData.PlayerData.playerAircraft.TunedControllerAI.State != AICommunicationSystem.ControllerAI.AIState.Evaluating){
                this.isSendButtonReady = false;
            }

        }

        /// <summary>
        /// The input is focused and the caret, anchor and focus are all set to the text length, so
        /// nothing is selected and typing continues at the end.
        /// </summary>
        private void SetCaretEnd(){
            // Focus the input field
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(messageInput.gameObject);

            // Set the caret position to the end of the text
            int textLength = this.messageInput.inputText.text.Length;
            this.messageInput.inputText.caretPosition = textLength;
            this.messageInput.inputText.selectionAnchorPosition = textLength;
            this.messageInput.inputText.selectionFocusPosition = textLength;
        }

        #endregion


        private void Start(){
            // The field starts false, so the setter's content activation does not run here; the
            // content is switched off directly.
            this.isKeyboardVisible = false;
            this.content.SetActive(false);
        }

        private void Update(){
            if(this.isKeyboardVisible){
                // This is polled every frame while visible because controller state changes raise
                // no speech-state event.
                OnRefreshSendButtonState(this.speechState.State);
                // This only seems to be necessary on keyboard open; but there's no event that conicdes with this after comm-reflection.
                if(this.commonData.PlayerData.playerAircraft){
                    if(this.commonData.PlayerData.playerAircraft.TunedControllerAI && !this.isControllerButtonActive){
                        this.controllerButton.Interactable(true);
                        this.isControllerButtonActive = true;
                    }
                    
                    else if(!this.commonData.PlayerData.playerAircraft.TunedControllerAI && this.isControllerButtonActive){
                        this.controllerButton.Interactable(false);
                        this.isControllerButtonActive = false;
                    }
                }
            } 

            // These early returns skip the fade once the value already matches the target.
            if(!this.isKeyboardVisible && this.alpha == 0){
                return;
            }

            if(this.isKeyboardVisible && this.alpha == 1){
                return;
            }

            int boolint = this.isKeyboardVisible ? 1 : 0;   

            this.alpha = Mathf.MoveTowards(this.alpha, boolint, Time.deltaTime * 2);
            this.canvasGroup.alpha = this.alpha;

            // Content is deactivated only when fully faded out, so the fade-out stays visible to
            // its end.
            if(boolint == 0 && this.alpha == 0){
                this.content.SetActive(false);
            }
        }

        private void OnEnable(){
            this.speechState.OnSpeechStateChange += OnRefreshSendButtonState;
        }

        private void OnDisable(){
            this.speechState.OnSpeechStateChange -= OnRefreshSendButtonState;
        }

    }

}
