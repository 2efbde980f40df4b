/*
 * Shows the tooltip on pointer enter only while isActive is set, and hides it on every exit.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ShowToolTipOnHovering : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{    

    public bool isActive = false;
    public GameObject toolTip;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (isActive) toolTip.SetActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        toolTip.SetActive(false);
    }
}
