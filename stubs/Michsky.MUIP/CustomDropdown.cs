// Stand-in for Michsky.MUIP.CustomDropdown (a dropdown of the Michsky UI kit): holds its items and selected index, raises onValueChanged on a selection.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Michsky.MUIP
{
    public class CustomDropdown : MonoBehaviour
    {
        [Serializable]
        public class Item
        {
            public string itemName = "Dropdown Item";
            public Sprite itemIcon;
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        public TextMeshProUGUI selectedText;
        public Image selectedImage;
        public List<Item> items = new List<Item>();
        public int selectedItemIndex = 0;
        public DropdownEvent onValueChanged = new DropdownEvent();

        private void Start()
        {
            SetupDropdown();
        }

        /// <summary>Adds an item; with notify the dropdown is set up again at once.</summary>
        public void CreateNewItem(string title, Sprite icon, bool notify)
        {
            items.Add(new Item { itemName = title, itemIcon = icon });
            if (notify) SetupDropdown();
        }

        /// <summary>Rebuilds the shown selection from the items; the selected index is kept.</summary>
        public void SetupDropdown()
        {
            ShowSelected();
        }

        /// <summary>Selects the item without raising any event.</summary>
        public void SetDropdownIndex(int itemIndex)
        {
            selectedItemIndex = itemIndex;
            ShowSelected();
        }

        /// <summary>Selects the item as a click on it does: shown, then onValueChanged.</summary>
        public void ChangeDropdownInfo(int itemIndex)
        {
            if (itemIndex < 0 || itemIndex >= items.Count) return;
            SetDropdownIndex(itemIndex);
            onValueChanged.Invoke(itemIndex);
        }

        private void ShowSelected()
        {
            if (selectedItemIndex < 0 || selectedItemIndex >= items.Count) return;
            if (selectedText != null) selectedText.text = items[selectedItemIndex].itemName;
            if (selectedImage != null && items[selectedItemIndex].itemIcon != null) selectedImage.sprite = items[selectedItemIndex].itemIcon;
        }
    }
}
