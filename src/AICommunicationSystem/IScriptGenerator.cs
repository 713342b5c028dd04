namespace AICommunicationSystem
{
    /// <summary>
    /// Builds the voice script, and optionally the datalink version, of one controller exchange.
    /// </summary>
    public interface IScriptGenerator
    {
        Script GenerateScript();
        CPDLCScript GenerateCpdlcScript();
        void OnScriptComplete();
    }
}
