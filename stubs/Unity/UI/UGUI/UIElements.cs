// Stand-in for UnityEngine.UIElements: src only imports the namespace, which holds its base element so that it exists.
namespace UnityEngine.UIElements
{
    public class VisualElement
    {
    }
}
