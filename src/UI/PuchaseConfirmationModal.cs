/*
 * Fills the purchase confirmation modal with the image and name of the product found by id, and
 * closes the modal instead when the id is unknown.
 */
using TMPro;
using UnityEngine;
using Michsky.MUIP;
using UnityEngine.UI;

namespace UI
{
    public class PuchaseConfirmationModal : MonoBehaviour
    {
        [SerializeField] private ModalWindowManager modalWindow;
        [SerializeField] private ProductDataAsset productData;
        [SerializeField] private Image productImage;
        [SerializeField] private TextMeshProUGUI puchaseDescription;
        
        public void OnOpenModal(string productId)
        {
            var product = productData.ReturnProductDataFromId(productId);
            if (product == null)
            {
                modalWindow.Close();
                return;
            }
            
            productImage.sprite = product.image;
            // Resizes the image to the new sprite's native size, then asks the modal window to
            // update its UI.
            productImage.SetNativeSize();
            modalWindow.UpdateUI();
            
            var title = product.name;
            puchaseDescription.text = $"You've purchased {title}!";
        }
    }
}
