using UnityEngine;

public class LoadingIconRotation : MonoBehaviour
{
    public float rotationSpeed = -180f; // Vitesse de rotation en degré par secondes.
    private void Update()
    {
        // Scaled by deltaTime, so the speed holds at any frame rate: -180 is half a turn per
        // second.
        this.gameObject.transform.Rotate(0, 0, this.rotationSpeed * Time.deltaTime,Space.Self);
    }
}
