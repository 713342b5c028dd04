using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    /// <summary>
    /// Lists the store's products each time it opens and shows the details of the selected one.
    /// Ownership comes only from the session asset, which the account service fills.
    /// </summary>
    public class StorePanel : MonoBehaviour, IMainUIPanel
    {
        [SerializeField] private ProductItem productItemPrefab;
        [SerializeField] private Transform productHolder;
        [SerializeField] private ToggleGroup toggleGroup;
        [SerializeField] private ProductDataAsset productAsset;
        [SerializeField] private SessionInformationAsset sessionAsset;

        [Space]
        [SerializeField] private TextMeshProUGUI selectedName;
        [SerializeField] private TextMeshProUGUI selectedPrice;
        [SerializeField] private Image selectedImage;
        [SerializeField] private TypewriterEffect selectedDescription;
        [SerializeField] private GameObject selectedOwnedCheck;

        /// <summary>
        /// Called when panel is opened
        /// </summary>
        public void OnPanelOpened()
        {
            ClearSelection();
            StartCoroutine(RefreshProductsAsync());
        }

        /// <summary>
        /// Called by a product item when it is selected
        /// </summary>
        /// <param name="productData"> the selected product </param>
        public void OnSelectProduct(ProductData productData)
        {
            selectedName.text = productData.name;
            selectedPrice.text = "$" + productData.price;
            selectedImage.sprite = productData.image;
            selectedImage.enabled = productData.image != null;
            selectedDescription.SyncText(productData.description);

            // Same rule as the list entry: the product or its proxy must be owned on the account.
            var ownsProduct = sessionAsset.ReturnProductOwned(productData.productId);
            var ownsProxyProduct = !string.IsNullOrEmpty(productData.ownedProxyProductId) &&
                                   sessionAsset.ReturnProductOwned(productData.ownedProxyProductId);
            selectedOwnedCheck.SetActive(ownsProduct || ownsProxyProduct);
        }

        private IEnumerator RefreshProductsAsync()
        {
            // Owned products are asked of the account service again, so a purchase made since
            // sign-in shows; without the connection manager the session's current list is used.
            if (RemoteServerConnectionManager.exists)
            {
                yield return RemoteServerConnectionManager.main.GetProductsAsync();
            }

            // Destroy takes effect at the end of the frame, so the old items stay in the holder
            // during this frame.
            foreach (Transform t in productHolder)
            {
                Destroy(t.gameObject);
            }

            foreach (var product in productAsset.Products)
            {
                var newItem = Instantiate(productItemPrefab, productHolder);
                newItem.SyncProduct(this, product, toggleGroup);
            }
        }

        private void ClearSelection()
        {
            selectedName.text = string.Empty;
            selectedPrice.text = string.Empty;
            selectedImage.sprite = null;
            selectedImage.enabled = false;
            selectedDescription.SyncText(string.Empty);
            selectedOwnedCheck.SetActive(false);
        }
    }
}
