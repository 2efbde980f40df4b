/*
 * Confirmation popup for deleting a script folder, used through static methods. The first instance
 * to start wires its buttons and hides itself; ShowDeletePopup stores the folder path and the
 * panel in static fields and shows the popup, and Confirm deletes that folder recursively, toggles
 * the panel and hides the popup again.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace jalledex.basicIC10Compiler.UI
{
    public class DeleteConfirmPopupAndAction : MonoBehaviour
    {
        [System.NonSerialized] private static DeleteConfirmPopupAndAction _Instance = null;        

        public Button confirm;
        public Button cancel;

        [System.NonSerialized] private static string pathToDelete = "";
        [System.NonSerialized] private static PanelOpenClose panelToCloseOnOpen;

        // Start is called before the first frame update
        void Start()
        {
            // Later instances are left unwired and stay visible.
            if (_Instance == null)
            {
                _Instance = this;
                confirm.onClick.AddListener(OnClickConfirmDelete);
                cancel.onClick.AddListener(OnClickCancel);
                this.gameObject.SetActive(false);
            }
        }

        public static void ShowDeletePopup(string _pathToDelete, PanelOpenClose _panelToCloseOnOpen)
        {
            if (_Instance == null)
            {
                Debug.LogError("No 'DeleteConfirmPopupAndAction' instance set!");
                return;
            }

            // An empty path is refused before the popup opens.
            if (_pathToDelete == "")
            {
                Debug.LogError("Path has not been set!");
                return;
            }
            _Instance.gameObject.SetActive(true);
            panelToCloseOnOpen = _panelToCloseOnOpen;
            pathToDelete = _pathToDelete;
        }

        public static void OnClickConfirmDelete()
        {
            Directory.Delete(pathToDelete, true);
            panelToCloseOnOpen.TogglePanel(true);
            _Instance.gameObject.SetActive(false);
        }
        public static void OnClickCancel()
        {
            // The stored path remains until the next ShowDeletePopup replaces it.
            _Instance.gameObject.SetActive(false);
        }
    }
}
