using UnityEngine;

public class EscToQuit : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        // Ignores Escape for the first 0.2 s after a level loads.
        if (Time.timeSinceLevelLoad > 0.2f)
        {
            if (Input.GetButtonDown("Escape"))
            {
                Application.Quit();
            }
        }
	}
}
