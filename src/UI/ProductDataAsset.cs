/*
 * Holds a list of products set up in the inspector and looks entries up by productId with a linear
 * scan, returning the first exact match.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace UI
{
    [System.Serializable]
    public class ProductData
    {
        public string productId;

        [Space]
        public string name;
        public string price;
        public Sprite image;
    
        [Multiline(5)]
        public string description;

        /// <summary>
        /// ProductItem treats a product as owned when the session owns either its productId or this
        /// id, and it skips this id when it is empty.
        /// </summary>
        [Space]
        public string ownedProxyProductId;
    }
    
    [CreateAssetMenu(menuName = "TorriLio/Product Data Asset")]
    public class ProductDataAsset : ScriptableObject
    {
        [SerializeField] private List<ProductData> products = new ();
        /// <summary>
        /// Each access wraps the list in a new read-only view. The view reflects the list rather
        /// than copying it, and callers cannot add or remove items through it.
        /// </summary>
        public ReadOnlyCollection<ProductData> Products => new (products);

        public int ReturnProductIndexFromProductId(string productId)
        {
            for (var i = 0; i < products.Count; i++)
            {
                if (products[i].productId != productId)
                {
                    continue;
                }

                return i;
            }

            // Returns -1 when no entry has this id. When ids are duplicated, the lowest index
            // wins.
            return -1;
        }
        
        public ProductData ReturnProductDataFromId(string productId)
        {
            foreach (var t in products)
            {
                if (t.productId != productId)
                {
                    continue;
                }

                return t;
            }

            // Returns null when the id is absent, so callers must check the result, as
            // PuchaseConfirmationModal does.
            return null;
        }
    }
}
