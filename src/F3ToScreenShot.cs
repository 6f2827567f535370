using UnityEngine;
using System;

public class F3ToScreenShot : MonoBehaviour {

    public int magnification = 1;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
        if (Input.GetKeyDown(KeyCode.F3))
        {
            // File name is built from the long date only, so several shots on the same day
            // overwrite one another.
            ScreenCapture.CaptureScreenshot("/Users/prilelia/Desktop/"+System.DateTime.Now.ToLongDateString()+".png", magnification);
        }
	}
}
