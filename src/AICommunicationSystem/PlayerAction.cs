namespace AICommunicationSystem
{
    /// <summary>
    /// Base class for everything the player can say to the controller. Subclasses set their fields
    /// in the constructor, then call RegenerateAction to build the transmission and keyword
    /// evaluators.
    /// </summary>
    [System.Serializable]
    public class PlayerAction
    {
        protected Aircraft aircraft;
        protected CommonData commonData;

        public string actionName;

        /// <summary>
        /// Default priority when a subclass sets none. Here subclasses set values from 1 to 20.
        /// </summary>
        public int priority = 5;

        /// <summary>
        /// False hides the action from the menu, so it can be triggered only by matched speech.
        /// </summary>
        public bool showAction = true;

        public bool sayAgainAction = false;

        public bool autoRespondAnnounceAction = false;

        public bool cacheTranscription = false;
        public bool clearFailedEvaluators = false;
        /// <summary>
        /// When true, any one evaluator finding its keywords is enough to pass.
        /// </summary>
        public bool passIfAnyEvaluatorsFound = false;
        public ScriptGenerator pushScriptOnSuccess;
        public ScriptGenerator pushScriptOnFailure;

        public ParseEntry parseEntry = new ParseEntry();
        public Transmission transmission = new Transmission();

        public string actionLlmHint = string.Empty;

        public virtual void OnSubMenuExpand()
        {
        }

        public bool isSubMenuExpander;

        /// <summary>
        /// Suffix shown on actions whose <see cref="isSubMenuExpander"/> is true, so the player can see a sub-menu is available.
        /// </summary>
        public const string subMenuGlyph = "..";

        public bool showSubMenuGlyph = true;

        /// <summary>
        /// The display label shown in lists and menu buttons. Expander actions (<see cref="isSubMenuExpander"/>)
        /// get <see cref="subMenuGlyph"/> appended.
        /// </summary>
        public string DisplayName => isSubMenuExpander && showSubMenuGlyph ? actionName + subMenuGlyph : actionName;

        public bool isExclusiveSubMenu;

        public PlayerAction(Aircraft aircraft, CommonData commonData)
        {
            this.aircraft = aircraft;
            this.commonData = commonData;
        }

        /// <summary>
        /// The base returns null, so a subclass that does not override this produces no request.
        /// </summary>
        public virtual AtcRequestBase ReturnRequest()
        {
            return null;
        }

        /// <summary>
        /// Subclasses rebuild the transmission and evaluators here when aircraft state changes.
        /// </summary>
        public virtual void RegenerateAction()
        {

        }
    }
}
