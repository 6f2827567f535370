/*
 * Every frame, a coroutine snaps this object onto a 60-unit grid cell near the camera, with the
 * camera position shifted 6 units along z, at a fixed elevation.
 */
using UnityEngine;
using System.Collections;

public class SeaCenter : MonoBehaviour {

    public float distance = 10f;
    public float elevation = -2.408858f;

    Transform camt;

	// Use this for initialization
	void Start () {
        camt = Camera.main.transform;
        StartCoroutine(WaterRecalc());
    }

    IEnumerator WaterRecalc() {
        Transform t = transform;
        while (true) {
            Vector3 pos = camt.position;
            pos.z += 6;
            float pxf = pos.x, pzf = pos.z;

            int d = 60;

            int px = (int)(pxf / d), pz = (int)(pzf / d);
            // The cast truncates toward zero, so negative positions are moved one cell down; for
            // example, x of -30 gives 0, then -1, placing the object at -60.
            if (pxf < 0)
                px--;
            if (pzf < 0)
                pz--;

            t.position = d * px * Vector3.right + d * pz * Vector3.forward + elevation * Vector3.up;

            yield return null;
        }
    }
}
