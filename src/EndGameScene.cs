using UnityEngine;
using Rewired;

public class EndGameScene : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// Short delay so the button press that opened this scene does not skip it immediately.
		if (Time.timeSinceLevelLoad > 0.2f) {
			if (ReInput.players.GetPlayer(0).GetButtonDown("Escape") ||
                ReInput.players.GetPlayer(0).GetButtonDown("action"))
            {
				AutoFade.LoadLevel ("TheEndScene", 0.5f);
			}
		}
	}
}
