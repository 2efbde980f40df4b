/*
 * Asset type holding one string, creatable from the Variables/String menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "new String", menuName = "Variables/String")]
public class StringScriptableObject : ScriptableObject
{
    public string stringValue;
}
