using UnityEngine;

// Keeps to the target's place and facing.
public class PlayerFollowSausage : MonoBehaviour
{
    public GameObject target;

    void Update()
    {
        if (target == null) return;
        transform.position = target.transform.position;
        transform.rotation = target.transform.rotation;
    }
}
