/*
 * A PlayerAction that adds nothing and keeps every base default.
 */
namespace AICommunicationSystem
{
    public class VFRPlayerAction : PlayerAction
    {
        public VFRPlayerAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {

        }
    }
}
