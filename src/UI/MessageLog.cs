/*
 * Fills one chat bubble: it sets the text, colours the background and speech arrow by whether the
 * message is addressed to the player, and shows the CPDLC icon for CPDLC messages.
 */
using UnityEngine;

namespace UI{
    public class MessageLog : MonoBehaviour{

        #region UX Data
        [SerializeField] private Color playerMessageColor;
        [SerializeField] private Color trafficMessageColor;
        #endregion

        #region References
        [SerializeField] private TMPro.TextMeshProUGUI text;
        [SerializeField] private UnityEngine.UI.Image background;
        [SerializeField] private UnityEngine.UI.Image speechArrow;
        [SerializeField] private UnityEngine.UI.Image icon;
        #endregion
        [SerializeField] private Sprite cpdlcIcon;

        #region Life Cycle
        public void Sync(string message, bool isCpdlc, bool toPlayer){
            this.text.text = message;
            this.background.color = toPlayer ? playerMessageColor : trafficMessageColor;
            this.speechArrow.color = toPlayer ? playerMessageColor : trafficMessageColor;

            // When isCpdlc is false the sprite is not touched, so the icon keeps whatever sprite
            // it already had.
            if(isCpdlc)
                icon.sprite = cpdlcIcon;

        }
        #endregion

    }

}
