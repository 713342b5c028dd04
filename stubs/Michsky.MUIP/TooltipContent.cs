// Stand-in for Michsky.MUIP.TooltipContent (the text a Michsky UI kit tooltip shows for its object): holds the description.
using UnityEngine;

namespace Michsky.MUIP
{
    public class TooltipContent : MonoBehaviour
    {
        [TextArea] public string description;
    }
}
