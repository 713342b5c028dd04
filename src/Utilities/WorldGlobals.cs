namespace Utilities_Scripts
{
    /// <summary>
    /// Home of the world-space helpers that the debugging tools import; they use none of its
    /// members at present.
    /// </summary>
    public static class WorldGlobals
    {
    }
}
