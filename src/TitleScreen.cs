/*
 * Runs the title menu: a vertical list of sausage items, each with a pair of forks that slide to
 * the highlighted one. Update reads Rewired and JoyInput to move the static selection with
 * wrap-around, and UpdateSelect repositions and tweens the fork pair and rescales items.
 * Confirming plays the flicker, text fade, barcode or sigil effects, blocks further input through
 * leaving, and after 0.6 seconds Action hands the chosen scene to AutoFade.LoadLevel. A pool of
 * ten 3D audio sources plays crackle sounds alongside the particle emitter when the setter turns
 * barbecues on.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rewired;

public class TitleScreen : MonoBehaviour {
	public GameObject[] forks;
	public GameObject[] sausages;
	
	public float emitInterval = 0.2f;
	
	public TextMesh versiontext;
	
	public Lyrics lyrics;
	public TextMesh[] texts;
	
	public Vector3[] forkpositions;
	public Vector3[] sausagepositions;
	
	/// <summary>
	/// Round-robin pool filled by GenerateCracklePool; SparkFxAt reuses its entries in turn.
	/// </summary>
	AudioSource[] sfx_crackle_pool;
	int cracklepoolindex = 0;
	public UnityEngine.Audio.AudioMixerGroup cracklegroup;
	public AudioClip[] sfx_fire_crackles;
	
	/// <summary>
	/// Index wraps, e.g. 9 becomes (9+1)%10 = 0, so an eleventh spark restarts the first source
	/// even if its clip is still playing.
	/// </summary>
	void SparkFxAt(Vector3 pos, float vol){
			AudioSource src = sfx_crackle_pool[cracklepoolindex];
			src.transform.position = pos;
			src.volume = vol;
			src.Play();
			cracklepoolindex = (cracklepoolindex+1) % sfx_crackle_pool.Length;
	}
	/// <summary>
	/// Needs at least one clip in sfx_fire_crackles; each source picks one clip at creation and
	/// keeps it.
	/// </summary>
	void GenerateCracklePool(){
		GameObject crackleholder = new GameObject("crackleholder");
			sfx_crackle_pool = new AudioSource[10];
			for(int i=0; i<sfx_crackle_pool.Length; i++){
				GameObject crackle = new GameObject("crackle"+i);
				AudioSource crackleAsrc = crackle.AddComponent<AudioSource>();
				crackleAsrc.outputAudioMixerGroup = cracklegroup;
				// Fully 3D with linear rolloff: full volume within 10 units, silent beyond 60.
				crackleAsrc.spatialBlend = 1;
				crackleAsrc.rolloffMode = AudioRolloffMode.Linear;
				crackleAsrc.minDistance = 10;
				crackleAsrc.maxDistance = 60;
				crackleAsrc.outputAudioMixerGroup = cracklegroup;
				crackleAsrc.playOnAwake = false;
				crackleAsrc.clip = sfx_fire_crackles[Random.Range(0, sfx_fire_crackles.Length)];
				crackle.transform.parent = crackleholder.transform;
				sfx_crackle_pool[i] = crackleAsrc;
			}
	}
	
	public ParticleSystem emitter;
	
	public EnvironmentSetter setter;
	
	public IEnumerator emitParticles(){
		while(true){
			emitter.Emit(1);
			SparkFxAt(this.transform.position, Random.Range(0f, 1f));
			// Float Random.Range includes both ends, so with the default 0.2 the wait is between
			// 0.2 and 0.4 seconds; the loop ends only when the coroutine is stopped or its object
			// destroyed.
			yield return new WaitForSeconds(Random.Range(emitInterval, emitInterval*2));

		}
	}
	
	void Start () {
		
		GenerateCracklePool();
			
		if(setter.bbqsOn){
			StartCoroutine("emitParticles");
		}
		Cursor.visible = false;
		// Rest positions must be captured before UpdateSelect, which moves forks and uses these
		// arrays as tween targets.
		forkpositions = forks.Select(f => f.transform.position).ToArray();
		sausagepositions = sausages.Select(s => s.transform.position).ToArray();
		
		UpdateSelect(true);
		
		versiontext.text = ("version\n"+1+"."+0+"."+8);
	}
	
	/// <summary>
	/// Static, so the highlighted item survives leaving and reloading the title scene, while
	/// oldselection starts again at 0.
	/// </summary>
	static int selection = 0;
	int oldselection = 0;
	
	float t;
	
	public float movetime = 0.2f;
	
	/// <summary>
	/// Expects forks and forkpositions to hold two entries per sausage, item i owning indices 2i
	/// and 2i+1.
	/// </summary>
	private void UpdateSelect(bool immediate = false){
		
		for(int i=0; i<sausages.Length; i++){
			bool selected = (i == selection);
			forks[2*i].SetActive(selected);
			forks[2*i+1].SetActive(selected);
			
			Vector3[] oldforkpositions = new Vector3[] { forkpositions[2*i], forkpositions[2*i+1] };
			forks[2*i].transform.position = oldforkpositions[0];
			forks[2*i+1].transform.position = oldforkpositions[1];
			
			if(selected){
				// The pair is snapped to the previous item's rest spots and tweened to the new
				// ones, so moving from 1 to 2 activates forks 4 and 5, places them at
				// forkpositions 2 and 3, then slides them to 4 and 5.
				oldforkpositions = new Vector3[] { forkpositions[2*oldselection], forkpositions[2*oldselection+1] };
				forks[2*i].transform.position = oldforkpositions[0];
				forks[2*i+1].transform.position = oldforkpositions[1];
			
				
				Vector3 newpos1 = forkpositions[2*selection];
				Vector3 newpos2 = forkpositions[2*selection+1];
				
				
				// Stops every running iTween so a new slide does not compete with an old one;
				// exceptions are only logged.
				try { iTween.Stop(); } catch(System.Exception ex) { UnityEngine.Debug.Log(ex.Message); }
				if(immediate){
					forks[2*i].transform.position = newpos1;
					forks[2*i+1].transform.position = newpos2;
				} else {
					iTween.MoveTo(forks[2*i], newpos1, movetime);
					iTween.MoveTo(forks[2*i+1], newpos2, movetime);
				}
			}
			
			Vector3 defaultscale = new Vector3(1.708085f, 1.708085f,1.708085f);
			sausages[i].transform.localScale = selected? defaultscale*1.2f : defaultscale;
			
			// Restarts the throb in Update from sin(0), so a newly selected item begins at its
			// base size.
			t = 0;
		}
	}
	public float throbspeed = 1;
	public float throbamount = 1.2f;
	public float throbscale = 1.2f;
	
	public IEnumerator FadeTexts(){
		// Assumes exactly four texts; every item except the selected one is set to alpha 0.8, and
		// the coroutine finishes on its first step.
		for(int i=0; i<4; i++){
			if(i == selection) continue;
			var t = texts[i];
			var color = t.color;
			color.a = 0.8f;
			t.color = color;
		}
		yield break;
	}
	
	public Animator barcodeAnim;
	
	public Renderer sigil;
	
	public float noMovePunchAmount;
	public float noMovePunchLength;
	
	bool oldUp;
	bool oldDown;
	
	void Update () {
		Cursor.visible = false;
		// Input is ignored on the very first frame after the scene loads.
		if(Time.timeSinceLevelLoad <= 0) return;
		var rewiredPlayer = ReInput.players.GetPlayer(0);
		
		// Once an item is confirmed, all further input is blocked until the scene changes.
		if(leaving) return;
		
		// Holding the button also counts, but only while no iTween is running, so a held key
		// repeats each time the previous slide ends.
		bool down = rewiredPlayer.GetButtonDown("down") || JoyInput.Down() || (iTween.tweens.Count==0 && ReInput.players.GetPlayer(0).GetButton("down"));
		bool up = rewiredPlayer.GetButtonDown("up") || JoyInput.Up() || (iTween.tweens.Count==0 && ReInput.players.GetPlayer(0).GetButton("up"));
		
		if(up){
			// Pressing up and down together cancels both.
			if(down){
				up = false;
				down=false;
			}
		}
		
		if(up){
			asource.PlayOneShot(sfx_changeselection, 0.05f);
			oldselection = selection;
			// Adding Length-1 avoids a negative modulus: with four items, up from 0 gives 3.
			selection = (selection + sausages.Length-1)%sausages.Length;
			UpdateSelect();
		}
		if(down){
			asource.PlayOneShot(sfx_changeselection, 0.05f);
			oldselection = selection;
			selection = (selection + 1)%sausages.Length;
			UpdateSelect();
		}
		
		oldUp = ReInput.players.GetPlayer(0).GetButton("up") || JoyInput.Up();
		oldDown = ReInput.players.GetPlayer(0).GetButton("down") || JoyInput.Down();		
		
		if(ReInput.players.GetPlayer(0).GetButtonDown("Escape")){
			oldselection = selection;
			// Escape only highlights the last item, which Action maps to quitting; it still needs
			// confirming.
			selection = sausages.Length-1;
			UpdateSelect();
			
		}

		if(ReInput.players.GetPlayer(0).GetButtonDown("action")){
			Rumbler.OnSelect();
			asource.PlayOneShot(sfx_select, 0.25f);
			StartCoroutine("Flicker");
			StartCoroutine("FadeTexts");
			sausages[selection].GetComponent<Renderer>().enabled = false;
			// Each sausage needs at least two children: child 1 is shown on confirm and child 0 is
			// flickered.
			sausages[selection].transform.GetChild(1).gameObject.SetActive(true);
			// The delay gives the flicker and sound time to play before the fade starts.
			Invoke("Action", 0.6f);
			leaving = true;
			if(selection == 0){
				barcodeAnim.SetTrigger("scan");
				asource.PlayOneShot(sfx_barcodescan, 0.5f);
			} else {
				StartCoroutine("FadeSigil");
			}
		}
		
		t += Time.deltaTime;
		
		Vector3 defaultscale2 = new Vector3(1.708085f, 1.708085f,2.254848f);
		// Overrides the scale set in UpdateSelect every frame; with the defaults, sin 0 gives 1.2
		// times defaultscale2 and sin 1 gives (1+1.2)*1.2 = 2.64 times.
		sausages[selection].transform.localScale = (1+ Mathf.Sin(t*throbspeed)*throbamount) * throbscale * defaultscale2;
	}
	
	public IEnumerator FadeSigil(){
		var m = sigil.material;
		sigil.gameObject.SetActive(true);
		float myt = 1;
		while(myt > 0){
			m.SetFloat("_Cutoff", myt);
			yield return null;
			// Cutoff drops by 3 per second, so it reaches the floor after about a third of a
			// second; in cutout shaders a lower _Cutoff lets more of the texture show.
			myt -= Time.deltaTime * 3;
			if(myt < 0.01f) {
				myt = 0.00001f;
				m.SetFloat("_Cutoff", myt);
				break;
			}
		}
	}
	
	public AudioSource asource;
	public AudioClip sfx_changeselection, sfx_barcodescan, sfx_select;
	
	bool leaving = false;
	
	public IEnumerator Flicker(){
		lyrics.disableForkScale = true;
		foreach(var f in forks){
			var torps = f.GetComponent<RotateAboutNonJankey>();
			torps.amount *= 15;

			iTween.ScaleFrom(f.gameObject, f.transform.localScale*1.3f, 0.2f);
		}
		
		var go = sausages[selection].transform.GetChild(0).gameObject;
		// Five toggles at 0.05 seconds each take 0.25 seconds, and the object is then forced off.
		for(int i=0; i<5; i++){
			go.SetActive(!go.activeSelf);
			yield return new WaitForSeconds(0.05f);
		}
		go.SetActive(false);
	}
	
	void BumpForks(float dir){
		UnityEngine.Debug.Log("bump "+dir);
		var camt = Camera.main.transform;
		
		try{
		// The true argument also stops tweens on the fork's children, so the punch starts from a
		// still pair.
		iTween.Stop(forks[2*selection], true);
		} catch(System.Exception ex) { UnityEngine.Debug.Log(ex.Message); }
		
		try{
		iTween.Stop(forks[2*selection+1], true);
		} catch(System.Exception ex) { UnityEngine.Debug.Log(ex.Message); }
		
		// Both forks are punched along the camera's up axis, with dir choosing the direction.
		iTween.PunchPosition(forks[2*selection], iTween.Hash("amount", camt.up * noMovePunchAmount * dir, "time", noMovePunchLength, "space", Space.World));
		iTween.PunchPosition(forks[2*selection+1], iTween.Hash("amount", camt.up * noMovePunchAmount * dir, "time", noMovePunchLength, "space", Space.World));
	}
	
	void Action(){
		switch(selection){
			case 0: AutoFade.LoadLevel("ProfileSelect", 0.5f); break;
			case 1: AutoFade.LoadLevel("OptionsMenu", 0.5f); break;
			case 2: AutoFade.LoadLevel("CreditsScene", 0.5f); break;
			// The name "quit" is the one AutoFade.DoFade turns into Application.Quit.
			case 3: leaving = true; AutoFade.LoadLevel("quit", 0.5f); break;
		}
	}
}
