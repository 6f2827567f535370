/*
 * Runs an options screen drawn as one rich-text TextMesh with six rows: resolution, fullscreen
 * toggle, effects volume, music volume, controller rumble and a return to the title screen. Update
 * reads player 0's directions and buttons, moves the row cursor or changes the focused value, and
 * stores volumes and rumble in PlayerPrefs. Every change redraws the whole label through
 * UpdateLabel. A coroutine started in Awake also redraws it on a timer, so the focused row's
 * per-letter colors keep shifting. Once Leave starts, input is ignored until the title screen
 * loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class OptionsMenu : MonoBehaviour
{
	public UnityEngine.Audio.AudioMixer mixer;

	public float avol = 0.2f;

	/// <summary>
	/// Focused row, 0 to 5 in the order UpdateLabel draws them; Update keeps it within that range.
	/// </summary>
	int index = 0;

	Resolution[] resolutions;
	public AudioClip blip;

	public AudioSource asource;

	void Blip() {
		asource.PlayOneShot(blip, avol);
	}

	int selectedResolutionIndex;
	/// <summary>
	/// Resolution last applied, or matched at startup; while the browsed one differs, the label
	/// adds an apply hint.
	/// </summary>
	int initResIndex = -1;

	/// <summary>
	/// Hex colors without the leading #; Selectify appends ff as alpha, so each entry is expected
	/// as six hex digits.
	/// </summary>
	public string[] colors = new string[]{};
	int cycleIndex = 0;

	/// <summary>
	/// Preselects the listed resolution nearest the current screen by summed absolute differences.
	/// The target's refresh rate stays at its default of zero, so the refresh term is just the
	/// candidate's own rate. With a 1920x1080 screen, 1920x1080 at 60 Hz scores 60 and at 144 Hz
	/// scores 144, so 60 Hz wins. Strict &lt; keeps the earliest of equal scores.
	/// </summary>
	void Awake () {
		resolutions = Screen.resolutions;
		Resolution target = new Resolution();
		target.width = Screen.width;
		target.height = Screen.height;
		int min = Int32.MaxValue;
		for (int i = 0; i < resolutions.Length; i++) {
			var res = resolutions[i];
			int diff = Mathf.Abs(target.width - res.width) + Mathf.Abs(target.height - res.height) + Mathf.Abs(target.refreshRate - res.refreshRate);
			if (diff < min) {
				min = diff;
				selectedResolutionIndex = i;
				initResIndex = i;
			}
		}
		UpdateLabel(false);

		// Started by name, so the string must match the method name.
		StartCoroutine("ColorCycle");
	}
	
	public float cycleinterval = 0.1f;
	/// <summary>
	/// Advances the color offset every cycleinterval seconds and redraws without a sound, making
	/// the highlight colors march along the text.
	/// </summary>
	IEnumerator ColorCycle() {
		while (true) {
			yield return new WaitForSeconds(cycleinterval);
			cycleIndex++;
			UpdateLabel(false);
		}
	}

	public TextMesh resolutionText;
	StringBuilder text = new StringBuilder();

	/// <summary>
	/// Wraps each character in its own color tag, using colors[(cycleIndex + i) % colors.Length].
	/// With three colors and cycleIndex 4, the letters get colors 1, 2, 0, 1 and so on, and each
	/// ColorCycle tick shifts them by one.
	/// </summary>
	string Selectify(string s) {
		var B = new StringBuilder();
		int i = 0;
		foreach (char c in s) {
			string colr = colors[(cycleIndex+i)%colors.Length];
			i++;
			B.Append("<color=#" + colr + "ff>"+c+"</color>");
		}
		return B.ToString();
	}

	/// <summary>
	/// Rebuilds the whole label from PlayerPrefs and the fields; the shared builder is emptied
	/// first so old text is dropped. Input handlers keep the default and play a blip, while Awake
	/// and ColorCycle pass false.
	/// </summary>
	void UpdateLabel(bool blip = true) {
		if (blip) {Blip();}
		text.Length = 0;

		if (selectAll) {
			text.Append("<color=grey>" + Selectify("Resolution") + "\n");
		} else {
			text.Append("<color=grey>Resolution\n");
		}

		var res = resolutions[selectedResolutionIndex];
		// The refresh rate is left out when it is zero or negative, giving for example <1280x720>
		// rather than <1280x720 (60Hz)>.
		string stringres = "<"+res.width +"x"+ res.height +(res.refreshRate <= 0 ? string.Empty : " ("+res.refreshRate +"Hz)")+">";
		if (index == 0 || selectAll) {
			stringres = Selectify(stringres);
		}
		if (initResIndex != selectedResolutionIndex) {
			stringres = stringres + " press Action to apply";
		}

		text.Append(stringres + "\n");

		stringres = "Toggle Fullscreen";
		if (index == 1) {
			text.Append(Selectify(stringres) + "\n");
		} else if (selectAll) {
			text.Append(Selectify(stringres) + "\n");
		} else {
			text.Append(stringres + "\n");
		}

		int sfxVol = PlayerPrefs.GetInt("sfxVol", 10);
		stringres = "Sfx Vol: " + sfxVol.ToString("00");
		// The brackets show which way the value can still move: 0 gives Sfx Vol: 00>, 10 gives
		// <Sfx Vol: 10, and values in between get both.
		if (sfxVol > 0) {
			stringres = "<"+stringres;
		}
		if (sfxVol < 10) {
			stringres = stringres + ">";
		}
		if (index == 2  || selectAll) {
			text.Append(Selectify(stringres) + "\n");
		} else {
			text.Append(stringres + "\n");
		}

		int musVol = PlayerPrefs.GetInt("musVol", 10);
		stringres = "Music Vol: " + musVol.ToString("00");
		if (musVol > 0) {
			stringres = "<" + stringres;
		}
		if (musVol < 10) {
			stringres = stringres + ">";
		}
		if (index == 3 || selectAll) {
			text.Append(Selectify(stringres) + "\n");
		} else {
			text.Append(stringres + "\n");
		}

		bool rumbleenabled = PlayerPrefs.GetInt("rumble_enabled", 1) == 1;
		stringres = "Controller Rumble: " + (rumbleenabled ? "On" : "Off");
		// Left turns rumble off and right turns it on, so On shows only < and Off only >.
		if (rumbleenabled) {
			stringres = "<"+stringres;
		} else {
			stringres = stringres + ">";
		}
		if (index == 4 || selectAll) {
			text.Append(Selectify(stringres) + "\n");
		} else {
			text.Append(stringres + "\n");
		}

		stringres = "Main Menu";
		if (index == 5  || selectAll) {
			text.Append(Selectify(stringres) + "\n");
		} else {
			text.Append(stringres + "\n");
		}

		// Closes the grey color opened before the first row, which wraps every row.
		text.Append("</color>");
		resolutionText.text = text.ToString();
	}

	public AudioClip leavesound;
	bool leaving = false;
	/// <summary>
	/// Setting leaving first makes Update ignore input; the sound gets 0.3 seconds before the fade
	/// to the title screen begins.
	/// </summary>
	IEnumerator Leave () {
		leaving = true;
		asource.PlayOneShot(leavesound, avol);
		yield return new WaitForSeconds(0.3f);
		AutoFade.LoadLevel("TitleScreen", 0.5f);
	}

	/// <summary>
	/// Hold-to-repeat timers start at zero, so the first frame of a press acts at once and sets the
	/// timer to repeatinterval. While the button is held, the action repeats each time the timer
	/// runs out, every 0.2 s by default. Releasing resets the timer to zero.
	/// </summary>
	float downtimer = 0;
	float uptimer = 0;
	float lefttimer = 0;
	float righttimer = 0;
	public float repeatinterval = 0.2f;


	bool selectAll = false;
	void Update () {
		if (leaving) {
			return;
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButton("up") || JoyInput.PressedUp()) {
			uptimer -= Time.deltaTime;
			if (uptimer <= 0) {
				uptimer = repeatinterval;
				if (index > 0) {
					index--;
					UpdateLabel();
				}
			}
		} else {
			uptimer = 0;
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButton("down") || JoyInput.PressedDown()) {
			downtimer -= Time.deltaTime;
			if (downtimer <= 0) {
				downtimer = repeatinterval;
				if (index < 5) {
					index++;
					UpdateLabel();
				}
			}
		} else {
			downtimer = 0;
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButton("left") || JoyInput.PressedLeft()) {
			lefttimer -= Time.deltaTime;
			if (lefttimer <= 0) {
				lefttimer = repeatinterval;
				if (index == 0 && resolutions.Count() > 1) {
					// Adding Count keeps the operand non-negative: with five resolutions, index 0
					// wraps to (5 + 0 - 1) % 5 = 4.
					selectedResolutionIndex = (resolutions.Count() + selectedResolutionIndex - 1) % resolutions.Count();
					UpdateLabel();
				} else if (index == 2) {
					int sfxVol = PlayerPrefs.GetInt("sfxVol", 10);
					if (sfxVol > 0) {
						sfxVol--;
						PlayerPrefs.SetInt("sfxVol", sfxVol);
						UpdateLabel();
						// Volumes step by one within 0 to 10; at a limit nothing happens, not even
						// a blip.
						VolumeSetter.UpdateSettings(mixer);
					}
				} else if (index == 3) {
					int v = PlayerPrefs.GetInt("musVol", 10);
					if (v > 0) {
						v--;
						PlayerPrefs.SetInt("musVol", v);
						UpdateLabel();
						VolumeSetter.UpdateSettings(mixer);
					}
				} else if (index == 4) {
					bool rumbleenabled = PlayerPrefs.GetInt("rumble_enabled", 1) == 1;
					if (rumbleenabled) {
						PlayerPrefs.SetInt("rumble_enabled", 0);
						JoyInput.rumble_enabled = false;
						UpdateLabel();
					}
				}
			}
		} else {
			lefttimer = 0;
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButton("right") || JoyInput.PressedRight()) {
			righttimer -= Time.deltaTime;
			if (righttimer <= 0) {
				righttimer = repeatinterval;
				if (index == 0) {
					// Wraps forward the same way: with five resolutions, index 4 becomes (5 + 4 +
					// 1) % 5 = 0.
					selectedResolutionIndex = (resolutions.Count() + selectedResolutionIndex + 1) % resolutions.Count();
					UpdateLabel();
				} else if (index == 2) {
					int sfxVol = PlayerPrefs.GetInt("sfxVol", 10);
					if (sfxVol < 10) {
						sfxVol++;
						PlayerPrefs.SetInt("sfxVol", sfxVol);
						UpdateLabel();
						VolumeSetter.UpdateSettings(mixer);
					}
				} else if (index == 3) {
					int v = PlayerPrefs.GetInt("musVol", 10);
					if (v < 10) {
						v++;
						PlayerPrefs.SetInt("musVol", v);
						UpdateLabel();
						VolumeSetter.UpdateSettings(mixer);
					}
				} else if (index == 4) {
					bool rumbleenabled = PlayerPrefs.GetInt("rumble_enabled", 1) == 1;
					if (!rumbleenabled) {
						PlayerPrefs.SetInt("rumble_enabled", 1);
						JoyInput.rumble_enabled = true;
						UpdateLabel();
					}
				}
			}
		} else {
			righttimer = 0;
		}


		if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("Escape") || Rewired.ReInput.players.GetPlayer(0).GetButtonDown("undo")) {
			StartCoroutine("Leave");
		}

		if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("action")) {
			// Rumbles on every row, even rows 2 and 3, which Action otherwise ignores.
			Rumbler.Blip();
			switch (index) {
				case 0: {
					var res = resolutions[selectedResolutionIndex];
					Screen.SetResolution(res.width, res.height, Screen.fullScreen, res.refreshRate);
					// Marks the selection as applied; the apply hint disappears on the next
					// redraw, which ColorCycle performs within cycleinterval.
					initResIndex = selectedResolutionIndex;
					break;
				}
				case 1: {
					var res = resolutions[selectedResolutionIndex];
					// Flips fullscreen by reapplying the browsed resolution, so this also applies
					// a pending resolution choice.
					Screen.SetResolution(res.width, res.height, !Screen.fullScreen, res.refreshRate);
				 	initResIndex = selectedResolutionIndex;
					break;
				}
				case 4:
					int rumble_enabled = PlayerPrefs.GetInt("rumble_enabled", 1);
					// Flips between 1 and 0.
					rumble_enabled = 1-rumble_enabled;
					PlayerPrefs.SetInt("rumble_enabled", rumble_enabled);
					JoyInput.rumble_enabled = rumble_enabled == 1;
					UpdateLabel();
					break;
				case 5: {
					// Highlights every row and cycles the colors about as fast as frames allow
					// during the delay in Leave.
					selectAll = true;
					cycleinterval = 0.001f;
					StartCoroutine("Leave");
					break;
				}
			}
		}
	}
}
