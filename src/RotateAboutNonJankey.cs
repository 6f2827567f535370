using UnityEngine;

// Turns about its own axis by amount degrees a second. The angle is kept and applied to the
// starting pose each frame, so the turn never drifts off the axis.
public class RotateAboutNonJankey : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float amount;

    Quaternion startrotation;
    float angle;

    void Start()
    {
        startrotation = transform.localRotation;
    }

    void Update()
    {
        angle = (angle + amount * Time.deltaTime) % 360f;
        transform.localRotation = startrotation * Quaternion.AngleAxis(angle, axis);
    }
}
