namespace UI.TaxiMap {
    /// <summary>
    /// A panel shown over the ATC screen that blocks the screen's input while it is open.
    /// </summary>
    public interface IModalPanel
    {
        void SetActive();
        void SetInactive();
    }
}
