using UnityEngine;

namespace AICommunicationSystem
{
    public abstract class TaskRequisite : ScriptableObject
    {
        // since many assets are attached to the interface, you can use this element to deliver requirements on a certain AI property
        // i.e. on ground, on frequency, has request, etc
        public abstract bool ReturnRequisiteSuccess(Aircraft aircraft);
    }
}
