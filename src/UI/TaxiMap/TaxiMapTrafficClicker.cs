/*
 * Shows the taxi map's traffic info panel for one aircraft while the pointer is over this element,
 * and hides it when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.TaxiMap
{
    public class TaxiMapTrafficClicker : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        TaxiMapPanel taxiMap;
        Aircraft aircraft;

        [field: SerializeField]
        public RectTransform ThisRect { get; private set; }

        /// <summary>
        /// Must run before any pointer event arrives; until it does, taxiMap is null.
        /// </summary>
        public void Sync(TaxiMapPanel taxiMap, Aircraft aircraft)
        {
            this.taxiMap = taxiMap;
            this.aircraft = aircraft;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            taxiMap.ShowTrafficInfoPanel(aircraft);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            taxiMap.HideTrafficInfoPanel();
        }
    }
}
