/*
 * Lists saved games in six stacked panels, largest key first, with the selection in the middle
 * panel, and loads the chosen game. OnEnable orders the keys of saves, which must already be
 * filled, and draws the panels. Update moves the selection, pausing during each scale tween. On
 * action, the save's key is stored in the static targettimestamp before the fade to the
 * exploration scene.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SaveSelect : MonoBehaviour {

	/// <summary>
	/// Static so the chosen key outlives the scene change; it starts at -1.
	/// </summary>
	public static long targettimestamp = -1;

	public GameObject loadgameplayer;
	public Animation loadgameplayermodel;

	public Dictionary<long, SaveGame.SaveDat> saves;
	public List<long> keys;
	public GameObject[] panels;
	public TextMesh[] sausagecounts;
	public TextMesh[] dates;

	public Game game;

	int index = 0;
	void OnEnable() {
		keys = saves.Keys.ToList();
		Debug.Log("SAVES " + saves.Count + " - KEYS " + keys.Count);
		// Sorting then reversing puts the largest timestamp at index 0.
		keys.Sort();
		keys.Reverse();
		UpdateBoxes();
	}

	void UpdateBoxes(int direction = 0) {
		Debug.Log("updateboxes");
		for (int i = 0; i < 6; i++) {
			// Panel i shows key index + i - 2, so panel 2 holds the selection. At index 0, panels
			// 0 and 1 map to -2 and -1 and are hidden.
			int key = i+index-2;
			if (key < 0 || key>= keys.Count) {
				Debug.Log("hiding index" + key + "," +  keys.Count);
				panels[i].SetActive(false);
			} else {
				Debug.Log("displaying" + key);
				panels[i].SetActive(true);
				var timestamp = keys[key];
				var dat = saves[timestamp];
				var gamestate = dat.gamestate;

				sausagecounts[i].text = gamestate.sausagescooked.ToString("000");
				// The dates panel shows the display name of the island stored as lastSolved, not a
				// date.
				var title = game.gamestate.metagame.islands[dat.lastSolved].displayname;
				dates[i].text = title;
			}
		}

		iTween.ScaleFrom(panels[2], 0.8f*Vector3.one, tweentime);
		// Up passes 1, so panel 3, now holding the previous selection, pops in; down passes -1 for
		// panel 1.
		if (direction == -1) {
			iTween.ScaleFrom(panels[1], 0.7f*Vector3.one, tweentime);
		}
		if (direction == 1) {
			iTween.ScaleFrom(panels[3], 0.7f*Vector3.one, tweentime);
		}

		// Update blocks up and down until this countdown ends.
		tweening = tweentime;
	}

	float tweening = 0f;
	public float tweentime = 0.15f;

	public AudioClip sfx_changeselect;
	public AudioClip sfx_action;
	public AudioClip sfx_close;

	public AudioSource asource;

	public EscMenuContainer escmenu;

	bool loading = false;
	void LoadLevel () {
		targettimestamp = keys[index];

		loading = true;

		loadgameplayer.SetActive(false);
		panels[0].SetActive(false);
		panels[1].SetActive(false);
		iTween.ShakePosition(panels[2], 0.1f*Vector3.one, 0.3f);
		panels[3].SetActive(false);
		panels[4].SetActive(false);
		panels[5].SetActive(false);
		AutoFade.LoadLevel("WorldExplore", 0.5f);
		Invoke("DisablePanel", 0.3f);
	}

	public void DisablePanel() {
		gameObject.SetActive(false);
	}

	void Update () {
		if (loading || escmenu.leaving) {
			return;
		}
		if (tweening > 0) {
			tweening -=Time.deltaTime;
		} else {
			if (Rewired.ReInput.players.GetPlayer(0).GetButton("up") || JoyInput.Up()) {
				if (index > 0) {
					index--;
					UpdateBoxes(1);
					asource.PlayOneShot(sfx_changeselect, 0.5f);
					iTween.ShakeRotation(loadgameplayermodel.gameObject, 2f*Vector3.one, 0.2f);
				}
			}
			if (Rewired.ReInput.players.GetPlayer(0).GetButton("down") || JoyInput.Down()) {
				if (index < keys.Count-1) {
					index++;
					UpdateBoxes(-1);
					asource.PlayOneShot(sfx_changeselect, 0.5f);
					iTween.ShakeRotation(loadgameplayermodel.gameObject, 2f*Vector3.one, 0.2f);
				}
			}
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("action")) {
			Rumbler.OnSelect();
			LoadLevel();
			asource.PlayOneShot(sfx_action, 0.5f);
		}
		if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("Escape") || Rewired.ReInput.players.GetPlayer(0).GetButtonDown("undo")) {
			escmenu.OpenMenu();
			escmenu.selection = 1;
			escmenu.SelectionChanged(0);
		}
	}
}
