/*
 * Drives a three-slot save picker: row 0 holds the slots, and row 1 holds a delete button under
 * each slot that has data. Start reads each slot's sausage count and date through SaveGame,
 * selects the most recent slot and shows the matching objects. Update runs either the main
 * navigation or, while confirmdelete is set, a yes/no dialog whose yes deletes the slot and
 * reloads. Choosing a slot sets SaveGame.slot, plays the squeeze animation and a flicker, and
 * loads the exploration scene two seconds later.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class SlotSelect : MonoBehaviour
{
    public GameObject[] UnselectedSlots;
    public GameObject[] SelectedSlots;
    public GameObject[] UnselectedCancels;
    public GameObject[] SelectedCancels;
    public Animator[] animators;

    public float actionVol = 1f;
    public float clearVol = 0.5f;
    public AudioClip sfx_changeselection;
    public AudioClip sfx_action;
    public AudioClip sfx_clear;
    public AudioSource asource;

    public GameObject everythingelsepanel;
    public GameObject confirmpanel;
    public TextMesh[] confirmyes;
    public TextMesh[] confirmno;

    /// <summary>
    /// True when the slot's count is above zero; only these slots get a delete button reachable in
    /// row 1.
    /// </summary>
    private bool[] hasdat = new bool[3];

    private DateTime[] dates = new DateTime[3];

    public bool leaving;

    int row = 0, col = 0;

    public bool confirmdelete;
    public int confirmdeleteselection;

    /// <summary>
    /// Each slot has paired selected and unselected objects, and exactly one of them is active.
    /// Delete buttons of slots without data are hidden in both forms.
    /// </summary>
    void SetSelection() {
        for (int i = 0; i < 3; i++) {
            bool selected = row == 0 && col == i;
            SelectedSlots[i].SetActive(selected);
            UnselectedSlots[i].SetActive(!selected);
        }

        for (int i = 0; i < 3; i++) {
            if (hasdat[i]) {
                bool selected = row == 1 && col == i;
                SelectedCancels[i].SetActive(selected);
                UnselectedCancels[i].SetActive(!selected);
            } else {
                SelectedCancels[i].SetActive(false);
                UnselectedCancels[i].SetActive(false);
            }
        }
    }

    public GameObject[] residue;


    /// <summary>
    /// Moves col to the slot with the latest date, and strict &gt; keeps the earlier slot on a tie.
    /// With dates Mon, Wed, Tue and col 0, col becomes 1 at slot 1 and stays there.
    /// </summary>
    void ReloadSlotDat() {
        for (int i = 0; i < 3; i++) {
            // The hierarchy must contain these exact child names, with the selected slot's parts
            // under Slot1_d, Slot2_d or Slot3_d.
            var unselectedRnd = UnselectedSlots[i].transform.Find("zCylinder2").GetComponent<Renderer>();
            var selectedRnd = SelectedSlots[i].transform.Find("Slot"+(i+1)+"_d").Find("zCylinder2").GetComponent<Renderer>();

            var unselectedtextmesh = UnselectedSlots[i].transform.Find("sausagecount").GetComponent<TextMesh>();
            var selectedtextmesh = SelectedSlots[i].transform.Find("Slot"+(i+1)+"_d").Find("sausagecount").GetComponent<TextMesh>();

            var count = SaveGame.GetRecentSausageCount(i, out dates[i]);
            if (dates[i] > dates[col]) {
                col = i;
            }
            // Counts are zero-padded to three digits, so 7 shows as 007; a zero count is blanked
            // below.
            unselectedtextmesh.text = count.ToString("000");
            selectedtextmesh.text = count.ToString("000");
            hasdat[i] = count > 0;
            if (count == 0) {
                unselectedtextmesh.text = string.Empty;
                selectedtextmesh.text = string.Empty;
                unselectedRnd.enabled = false;
                selectedRnd.enabled = false;
                residue[i].SetActive(false);
            }
            else {
                unselectedRnd.enabled = true;
                selectedRnd.enabled = true;
                residue[i].SetActive(true);
            }
        }
    }

    private void Start() {
        ReloadSlotDat();
        SetSelection();
    }

    void Update () {
        if (leaving) {
            return;
        }

        // Both panels are set every frame, so the dialog appears as soon as confirmdelete turns
        // true.
        if (confirmdelete) {
            everythingelsepanel.SetActive(false);
            confirmpanel.SetActive(true);
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("up") || JoyInput.Up()) {
                if (confirmdeleteselection != 0) {
                    confirmdeleteselection = 0;
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                }
            }
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("down") || JoyInput.Down()) {
                if (confirmdeleteselection != 1) {
                    confirmdeleteselection = 1;
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                }
            }

            // The labels are rewritten every frame, with brackets marking the current choice.
            foreach (var m in confirmyes) {
                if (confirmdeleteselection == 0) {
                    m.text = "[ I'm Sure ]";
                } else {
                    m.text = "I'm Sure";
                }
            }
            foreach (var m in confirmno) {
                if (confirmdeleteselection == 1) {
                    m.text = "[ Nopers ]";
                } else {
                    m.text = "Nopers";
                }
            }

            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("action")) {
                if (confirmdeleteselection == 0) {
                    Rumbler.OnSelect();
                    asource.PlayOneShot(sfx_clear, clearVol);

                    // Deletes the slot under the cursor, then returns to row 0 because that slot
                    // has lost its delete button. The reload may move col to the latest remaining
                    // slot.
                    SaveGame.DeleteSlot(col);
                    iTween.ShakePosition(SelectedSlots[col], Vector3.one*0.5f, 0.3f);

                    row = 0;

                    ReloadSlotDat();

                    SetSelection();
                    confirmdelete = false;
                } else {
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                    confirmdelete = false;
                }
            }
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("Escape") || Rewired.ReInput.players.GetPlayer(0).GetButtonDown("undo")) {
                confirmdelete = false;
            }
        } else {
            confirmpanel.SetActive(false);
            everythingelsepanel.SetActive(true);

            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("up") || JoyInput.Up()) {
                if (row == 1) {
                    row = 0;
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                    SetSelection();
                }
            }
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("down") || JoyInput.Down()) {
                // Row 1 can be entered only under a slot with data.
                if (row == 0 && hasdat[col]) {
                    row = 1;
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                    SetSelection();
                }
            }

            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("left") || JoyInput.Left()) {
                if (col > 0) {
                    col--;
                    // In row 1 the cursor skips slots without data. From col 2 with hasdat true,
                    // false, true, left reaches empty slot 1 and moves on to 0. If slot 0 were
                    // empty too, col returns to 2.
                    if (row == 1) {
                        if (!hasdat[col]) {
                            if (col > 0 && hasdat[col-1]) {
                                col = col-1;
                            } else {
                                col = col+1;
                            }
                        }
                    }
                    
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                    SetSelection();
                    // The newly selected slot drops in from two units above.
                    iTween.MoveFrom(SelectedSlots[col], SelectedSlots[col].transform.position + 2* Vector3.up, 0.2f);
                }
            }
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("right") || JoyInput.Right()) {
                if (col < 2) {
                    asource.PlayOneShot(sfx_changeselection, 0.5f);
                    col++;
                    if (row == 1) {
                        if (!hasdat[col]) {
                            // Mirrors the left case: from col 0 with hasdat true, false, true,
                            // right skips empty slot 1 and lands on 2.
                            if (col < 2 && hasdat[col+1]) {
                                col = col+1;
                            } else {
                                col = col-1;
                            }
                        }
                    }

                    SetSelection();
                    iTween.MoveFrom(SelectedSlots[col], SelectedSlots[col].transform.position + 2* Vector3.up, 0.2f);
                }
            }
            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("action")) {
                if (row == 0) {
                    Rumbler.OnSelect();

                    SaveGame.slot = col;

                    asource.PlayOneShot(sfx_action, actionVol);
                    // A slot without data, including one with a zero count, is deleted before the
                    // scene change.
                    if (!hasdat[col]) {
                        SaveGame.DeleteSlot(col);
                    }
                    // Invoked by name, so the string must match Action; leaving blocks all input
                    // during the two-second wait.
                    Invoke("Action", 2f);
                    animators[col].SetTrigger("Squeeze");
                    StartCoroutine("FlickerSelection");

                    leaving = true;
                } else {
                    asource.PlayOneShot(sfx_clear, clearVol);
                    confirmdelete = true;
                    // The dialog opens with Nopers preselected.
                    confirmdeleteselection = 1;
                }
            }

            if (Rewired.ReInput.players.GetPlayer(0).GetButtonDown("Escape") || Rewired.ReInput.players.GetPlayer(0).GetButtonDown("undo")) {
                AutoFade.LoadLevel("TitleScreen", 0.5f);
                leaving = true;
            }
        }
    }

    /// <summary>
    /// Blinks the selected slot every 0.03 s. After about 0.3 s, roughly ten toggles, it forces the
    /// slot visible and stops, so the slot never ends hidden.
    /// </summary>
    public IEnumerator FlickerSelection() {
        float interval = 0.03f;
        float t = 0;
        while (true) {
            yield return new WaitForSeconds(interval);
            t+=interval;
            if (t > 0.3f) {
                SelectedSlots[col].SetActive(true);
                break;
            }
            SelectedSlots[col].SetActive(!SelectedSlots[col].activeSelf);
        }
    }

    /// <summary>
    /// Runs two seconds after a slot is chosen and fades to the exploration scene over 0.5 s.
    /// </summary>
    public void Action()
    {
        AutoFade.LoadLevel("WorldExplore", 0.5f);

    }
}
