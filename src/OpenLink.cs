/*
 * Opens the configured url in the system's default browser when called.
 */
using UnityEngine;

public class OpenLink : MonoBehaviour
{
    public string url = "https://basic-ic10.example/docs";

    public void OpenURL()
    {
        Application.OpenURL(url);
    }
}
