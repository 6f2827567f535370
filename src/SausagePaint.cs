using UnityEngine;

// Paints a sausage's cooking onto the material of its renderer: floats _Cook0.._Cook3 (0 raw,
// 1 cooked, 2 burnt), index 2 * end + side. End 0 is the end lying at the entity's cell, end 1 the
// one at cell + direction; side is the long side as Entity counts it (0 down while rot is 0).
public class SausagePaint : MonoBehaviour
{
    int painted = -1;

    // Returns true when the painted sides changed.
    public bool Cook(int cookdata, bool pivot)
    {
        // Half A lies at the far end while pivot is set, so the halves swap ends.
        int ends = pivot ? ((cookdata >> 4) & 15) | ((cookdata & 15) << 4) : cookdata & 255;
        if (ends == painted) return false;
        painted = ends;
        Material m = GetComponent<Renderer>().material;
        for (int i = 0; i < 4; i++) {
            m.SetFloat("_Cook" + i, (ends >> (2 * i)) & 3);
        }
        return true;
    }
}
