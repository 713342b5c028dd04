using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
	/// <summary>
	/// One store entry; it forwards its selection to the StorePanel that populated it.
	/// </summary>
	public class ProductItem : MonoBehaviour
	{
		[SerializeField] private TextMeshProUGUI productName;
		[SerializeField] private TextMeshProUGUI productPrice;
		[SerializeField] private Image productImage;
		[SerializeField] private GameObject ownedCheck;
		[SerializeField] private SessionInformationAsset sessionAsset;
		
		[Space]
		[SerializeField] private Toggle selectionToggle;

		private bool initialized;
		private StorePanel storePanel;
		private ProductData thisProduct;

		/// <summary>
		/// Populates a product item with its data
		/// </summary>
		/// <param name="storePanel"> reference to the StorePanel for toggle callbacks </param>
		/// <param name="productData"> reference to the current product data </param>
		/// <param name="productHolder"> toggle group holding the products </param>
		public void SyncProduct(StorePanel storePanel, ProductData productData, ToggleGroup productHolder)
		{
			// Assign data
			this.storePanel = storePanel;
			thisProduct = productData;
			selectionToggle.group = productHolder;
			
			productName.text  = productData.name;
			// price is stored as a string, so "$" is prepended as text, not formatted as a number.
			productPrice.text = "$" + productData.price;
			productImage.sprite = productData.image;
			// Set before the ownership lookup so a toggle fired from here on still reaches the
			// panel.
			initialized = true;

			var hasProxyProduct = !string.IsNullOrEmpty(productData.ownedProxyProductId);
			var ownsProduct = sessionAsset.ReturnProductOwned(productData.productId);
			// Owning the proxy product also marks this product as owned; an empty proxy id skips
			// that lookup.
			var ownsProxyProduct = hasProxyProduct && sessionAsset.ReturnProductOwned(productData.ownedProxyProductId);
			ownedCheck.SetActive(ownsProduct || ownsProxyProduct);
		}

		/// <summary>
		/// Store callback after selecting item
		/// </summary>
		/// <param name="selected"> bool: true if selected, false if deselected </param>
		public void OnProductSelected(bool selected)
		{
			if (!selected)
			{
				return;
			}

			// Toggle callbacks can fire before SyncProduct runs, when storePanel and thisProduct
			// are still unset.
			if (!initialized)
			{
				return;
			}
			
			storePanel.OnSelectProduct(thisProduct);
		}
	}
}
