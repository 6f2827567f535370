/*
 * Hides the cursor and fades to the title screen five seconds later.
 */
using UnityEngine;

public class Presents : MonoBehaviour {

	private void Start () {
		Cursor.visible = false;
		Invoke ("Action", 5f);
	}
	
	public void Action () {
		AutoFade.LoadLevel("TitleScreen", 0.5f);
	}
}
