/*
 * Holds references to the widgets of one script list entry that FilesLister fills in.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScriptPrefabRefs : MonoBehaviour
{
    public TextMeshProUGUI label;
    public Button open;
    public Button delete;
    public Image script;
    public ShowToolTipOnHovering tooltip;
}
