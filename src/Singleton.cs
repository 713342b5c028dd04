using UnityEngine;

/// <summary>
/// A component of which one instance is active at a time, reached through <see cref="main"/>.
/// The most recently enabled instance is the main one; disabling it clears the reference.
/// Subclasses that override OnEnable/OnDisable call the base method.
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    public static T main { get; private set; }

    /// <summary>True while an enabled instance exists.</summary>
    public static bool exists => main != null;

    protected virtual void OnEnable()
    {
        if (main != null && main != this)
        {
            Debug.LogWarning($"[Singleton] A second {typeof(T).Name} was enabled on {name}; it replaces the one on {main.name}.");
        }
        main = (T)this;
    }

    protected virtual void OnDisable()
    {
        if (main == this)
        {
            main = null;
        }
    }
}
