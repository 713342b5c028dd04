// Stand-in for UnityEngine.ScriptableObject: data assets with Awake/OnEnable on creation.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created. The script class needs to derive from ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            LifeCycle.ScriptableObjectCreated(so);
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
