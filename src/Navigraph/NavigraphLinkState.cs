namespace Navigraph
{
    public enum NavigraphLinkState
    {
        Idle,
        Discovering,
        WaitingForUser,
        Linked,
        Unlinked,
        Failed,
    }
}
