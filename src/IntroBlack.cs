/*
 * Hides the cursor, reapplies the current display resolution when fullscreen, and loads
 * PresentsTextAnim half a second after start.
 */
using UnityEngine;

public class IntroBlack : MonoBehaviour {

	public void ChangeScene () {
		Application.LoadLevel("PresentsTextAnim");
	}

	void Start () {
        if (Screen.fullScreen) {
            var res = Screen.currentResolution;
            Screen.SetResolution(res.width,
                Screen.currentResolution.height,
                Screen.fullScreen,
                Screen.currentResolution.refreshRate);
            
        }

        this.Invoke ("ChangeScene", 0.5f);
		Cursor.visible = false;
	}
	
	// Update is called once per frame
	void Update () {
		// Reset every frame so the cursor stays hidden.
		Cursor.visible = false;
	}
}
