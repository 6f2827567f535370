/*
 * Each frame, looks up the object named "player" and, while record is set, orbits this object
 * around it with time slowed to a tenth, UI hidden and the map editor off, capturing one
 * supersized screenshot per frame into a folder named after the level and environment. When record
 * is cleared, or turns itself off after the orbit, the per-recording state resets and camera
 * tracking, UI and normal time come back.
 */
using UnityEngine;
using System.IO;

public class RotateFilm : MonoBehaviour {
    public Game game;
    public bool record;
    int index;
    public string loadedlevel = string.Empty;
    public GameObject target;
    public Vector3 offset;
    public bool takescreenshots = true;

    public GameObject[] UIToHide;

    public EnvironmentManager env;

    void Start () {

    }

    void Update () {
        target = GameObject.Find("player");
        if (target == null) {
            return;
        }

        if (record == false) {
            index = 0;
            loadedlevel = string.Empty;
            // While not recording, this, the UI and the time scale are restored again on every
            // frame.
            Camera.main.GetComponent<CameraTrack>().enabled = true;
            foreach (GameObject thing in UIToHide)
                thing.SetActive(true);

            Time.timeScale = 1f;
        } else {
            Time.timeScale = 0.1f;
            foreach (GameObject thing in UIToHide)
                thing.SetActive(false);
            game.GetComponent<MapEditor>().enabled = false;

            // loadedlevel is empty only on the first recording frame, so the folder is wiped and
            // recreated once per recording; Directory.Delete throws when the folder does not
            // exist, which the empty catch ignores.
            if (record && loadedlevel == string.Empty) {
                // For example, level "bay" with environment data named "night" gives "bay_night",
                // and with no environment gives "bay_".
                loadedlevel = game.GetComponent<LoaderSaver>().levelname + "_" + (env == null ? string.Empty : env.dat.name);
                Debug.Log(loadedlevel);
                try {
                    Directory.Delete("pans/" + loadedlevel, true);
                } catch {
                }
                Directory.CreateDirectory("pans/" + loadedlevel);
            }

            index++;
            // index is 1 on the first frame, so shots 0001 to 0399 are taken at 1 to 399 degrees,
            // a little more than one full turn.
            if (index == 10 * 40) {
                record = false;
                index = 0;
                loadedlevel = string.Empty;
                return;
            }
            transform.position = target.transform.position + (Quaternion.AngleAxis(index, Vector3.up) * offset);
            transform.LookAt(target.transform.position, Vector3.up);

            if (takescreenshots) {
                ScreenCapture.CaptureScreenshot("pans/" + loadedlevel + "/" + index.ToString("0000") + ".png", 3);
                Debug.Log(index);
            }
        }

    }
}
