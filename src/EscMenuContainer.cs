/*
 * Drives the pause menu with three entries: continue, load and quit to the title screen. OpenMenu
 * shows the menu and records whether the text holder was visible. Update moves the selection with
 * up and down, skipping the load entry when no saves exist, and acts on confirm. CloseMenu hides
 * the menu and restores that visibility. Continue and quit first run a flicker coroutine, and
 * leaving blocks input while it runs; quit ends by fading to the title scene.
 */
using UnityEngine;
using System.Collections;
using Rewired;

public class EscMenuContainer : MonoBehaviour {

	public GameObject selector;
	public int selection;

	public bool leaving;

	public GameObject SceneContainer;
	public GameObject EscMenuGO;
	public GameObject LoadGameContainer;
	public Game game;
	public SaveSelect saveSelect;
	public TextMesh loadtext;
	public Color disabledColor;
	public GameObject console;
    public GameObject textholder;
    /// <summary>
    /// Visibility of textholder, captured by OpenMenu and put back by CloseMenu; it is false until
    /// OpenMenu first runs.
    /// </summary>
    private bool oldvisible;

    /// <summary>
    /// Indexed like selection: 0 continue, 1 load, 2 quit.
    /// </summary>
    public GameObject[] options;

    public SaveSelect saveselect;

	void OnEnable()	{
		selection = 0;
		SelectionChanged (0);

		// Saves are re-read on every enable, so Update's skip-the-load-entry check and the load
		// label's colour match the slot folder.
		saveSelect.saves = SaveGame.AllSaves ();

		if (saveSelect.saves.Count > 0) {
			loadtext.color = Color.white;
		} else {
			loadtext.color = disabledColor;
		}
	}

	public void OpenMenu() {
        oldvisible = textholder.activeSelf;
        textholder.SetActive(false);
		SceneContainer.SetActive(true);
		EscMenuGO.SetActive(true);
		LoadGameContainer.SetActive(false);
		
		selection = 0;
		SelectionChanged (0);
	}

	public void SelectionChanged(int dir) {
		Vector3 pos = selector.transform.localPosition;
		// Entries sit 6 units apart: selection 0, 1 and 2 put the selector at y 14, 8 and 2.
		pos.y = 14 - 6 * selection;
		
		Vector3 worldpos = selector.transform.parent.position + pos;
		// A real move stops any running tween and glides over 0.1 s; dir 0, used on opening, snaps
		// into place.
		if (dir != 0) {
			iTween.Stop(selector,false);
			iTween.MoveTo(selector,worldpos,0.1f);
		} else {
			selector.transform.position = worldpos;
		}

        for (int i = 0; i < options.Length; i++)
        {
            GameObject option = options[i];
            // The selected entry keeps the base scale 1.122255 and the others shrink to 90 percent
            // of it.
            option.transform.localScale = ((selection==i) ? 1f:0.9f)* 1.122255f*Vector3.one;
        }
	}

	// Update is called once per frame
	void Update () {

		// Input is ignored while a flicker coroutine runs, so a second confirm cannot start
		// another one.
		if (leaving) {
			return;
		}
		if (ReInput.players.GetPlayer(0).GetButtonDown("up")||JoyInput.Up()) {
			selection--;
            // With no saves, index 1 is skipped: from 2, up goes to 1 and then to 0. From 0, up
            // goes to -1 and wraps to 2.
            if (saveSelect.saves.Count == 0 && selection == 1)
            {
                selection = 0;
            }

			if (selection < 0) {
                selection = 2;
			}
			saveselect.asource.PlayOneShot (saveselect.sfx_changeselect, 0.5f);
			SelectionChanged (1);
		}
		if (ReInput.players.GetPlayer(0).GetButtonDown("down")||JoyInput.Down()) {
			selection++;

            // Mirror of the up case: from 0 with no saves, down lands on 1 and jumps to 2; going
            // past 2 wraps to 0.
            if (saveSelect.saves.Count == 0 && selection == 1)
            {
                selection = 2;
            }
			if (selection > 2) {
				selection = 0;
			}
			SelectionChanged (-1);
			saveselect.asource.PlayOneShot (saveselect.sfx_changeselect, 0.5f);
		}
		if (ReInput.players.GetPlayer(0).GetButtonDown("action")) {
			Rumbler.OnSelect ();
			saveselect.asource.PlayOneShot (saveselect.sfx_action, 0.5f);
			if (selection == 0) {
				leaving = true;
				StartCoroutine("FlickerContinue");
			} else if (selection == 1) {
				EscMenuGO.SetActive (false);
				LoadGameContainer.SetActive (true);
			} else {
				StartCoroutine("FlickerClose");
				leaving = true;
			}
		}

		if (ReInput.players.GetPlayer(0).GetButtonDown("Escape")||
		    ReInput.players.GetPlayer(0).GetButtonDown("undo")) {
			saveselect.asource.PlayOneShot (saveselect.sfx_close, 0.1f);
			CloseMenu();
		}
	}

    public IEnumerator FlickerContinue()
    {
        float interval = 0.03f;
        float t = 0f;
        selector.SetActive(false);
        options[1].SetActive(false);
        options[2].SetActive(false);

        while (true)
        {        
            yield return Yielders.GetSecondsFloat(interval);        
            options[0].SetActive(!options[0].activeSelf);
            t += interval;
            // Toggles happen at 0.03, 0.06, 0.09 and 0.12 s, so the entry blinks four times before
            // the loop ends.
            if (t > 0.1f)
            {
                break;
            }
        }
        // Every entry and the selector are restored so the menu looks normal the next time it
        // opens.
        options[0].SetActive(true);
        options[1].SetActive(true);
        options[2].SetActive(true);
        selector.SetActive(true);

        leaving = false;
        CloseMenu();
    }

    public IEnumerator FlickerClose()
    {
        float interval = 0.03f;
        float t = 0f;
        selector.SetActive(false);
        options[0].SetActive(false);
        options[1].SetActive(false);

        while (true)
        {
            yield return Yielders.GetSecondsFloat(interval);
            options[2].SetActive(!options[2].activeSelf);
            t += interval;

            // Blinks for about 0.6 s, then hides the entry and fades out; leaving stays true, so
            // input stays blocked until the scene changes.
            if (t > 0.6f)
            {
                options[2].SetActive(false);
                AutoFade.LoadLevel("TitleScreen", 0.5f);
                break;
            }
        }



    }

	public void CloseMenu() {
        textholder.SetActive(oldvisible); 
		SceneContainer.SetActive ( false);
		// EscMenuGO stays active under the hidden SceneContainer, so the next opening shows the
		// main list rather than the load list.
		EscMenuGO.SetActive (true);
		LoadGameContainer.SetActive (false);
		game.CheckBriefingText ();
		game.SetText ();
	}
}
