// Stand-in for LLMUnity.LLM (the component that runs a local language model): no model runs here; src only holds a reference to it.
using UnityEngine;

namespace LLMUnity
{
    public class LLM : MonoBehaviour
    {
    }
}
