namespace UI
{
    /// <summary>
    /// A panel of the main interface that is told when it is opened.
    /// </summary>
    public interface IMainUIPanel
    {
        void OnPanelOpened();
    }
}
