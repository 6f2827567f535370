using UnityEngine;

public class FootprintFader : MonoBehaviour {

    Color initcolor;
    float inittime;

	// Use this for initialization
	void Start () {
        // Reading .material makes a per-renderer copy, so each footprint fades on its own.
        initcolor = GetComponent<Renderer>().material.GetColor("_TintColor");
	}
	
	// Update is called once per frame
	void Update () {
        inittime += Time.deltaTime;
        // Alpha falls linearly from the start value to zero over 1.5 s; at 0.75 s an alpha of 0.8
        // becomes 0.4.
        float a = Mathf.Clamp(initcolor.a * (1f-inittime/1.5f),0,1);
        GetComponent<Renderer>().material.SetColor("_TintColor", new Color(initcolor.r, initcolor.g, initcolor.b, a));
	}
}
