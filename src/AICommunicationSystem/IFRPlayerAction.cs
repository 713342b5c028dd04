/*
 * A PlayerAction that adds nothing and keeps every base default.
 */
namespace AICommunicationSystem
{
    public class IFRPlayerAction : PlayerAction
    {
        public IFRPlayerAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {

        }
    }
}
