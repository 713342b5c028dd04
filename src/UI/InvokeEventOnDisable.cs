/*
 * Invokes the assigned UnityEvent each time this component or its object is disabled.
 */
using UnityEngine;
using UnityEngine.Events;

namespace UI
{
    public class InvokeEventOnDisable : MonoBehaviour
    {
        public UnityEvent invokeOnDisable;

        private void OnDisable()
        {
            invokeOnDisable.Invoke();
        }
    }
}
