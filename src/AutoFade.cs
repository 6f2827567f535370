/*
 * Fades the screen and all audio sources around scene loads, using a full-screen GUITexture whose
 * alpha is driven each frame by coroutines. LoadLevel lazily creates a shared "fader" instance,
 * which builds a separate "Fade" object carrying its own AutoFade and overlay, then runs that
 * object's DoFade coroutine on the fader instance. DoFade fades to opaque while lowering volumes,
 * loads or quits, restores the old volumes, then fades the new scene's overlay and audio back in
 * before destroying the fade object. An empty level name skips the visual fade and only ramps
 * audio in over 0.1 seconds through InitAudioOnly/InitAudio.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;

public class AutoFade : MonoBehaviour{
	/// <summary>
	/// Shared carrier created on first LoadLevel; it is the object whose coroutines run the fades.
	/// </summary>
	public static AutoFade m_instance;
	
	/// <summary>
	/// AddComponent runs Awake immediately, so objects made in code always see this as false; only
	/// an instance with it set in the inspector fades in on Awake.
	/// </summary>
	public bool dofadeout = false;
	
	void Awake(){
		if(dofadeout){
			// create texture for fade in
			Texture2D fadeTexture = new Texture2D(1, 1);
			fadeTexture.SetPixel(0, 0, Color.black);
			fadeTexture.Apply();
			
			// create gui texture and attach to the object
			gameObject.AddComponent<GUITexture>();
			// GUITexture reads x and y as viewport coordinates, so 0.5, 0.5 centres it, and the
			// large z draws it above other GUI elements.
			gameObject.transform.position = new Vector3(0.5f, 0.5f, 1000);
			gameObject.GetComponent<GUITexture>().texture = fadeTexture;
			// perform fade in
			StartCoroutine(FadeOut(1, true));
		}
	}
	
	// This function may be called by other scripts to start the load-fade process
	public void FadeAndLoadLevel(string level, Texture2D fadeTexture, float fadeLength){
		// Empty name means no scene change: audio is only ramped in from silence.
		if(level == string.Empty) {
			
			InitAudioOnly(0.1f);
			
			return;
		}
		
		// With no texture given, the overlay falls back to a solid white one.
		if(fadeTexture == null){
			FadeAndLoadLevel(level, Color.white, fadeLength);
		}else{
			// create the object
			GameObject fadeObject = new GameObject("Fade");
			fadeObject.AddComponent<AutoFade>();
			fadeObject.AddComponent<GUITexture>();
			fadeObject.transform.position = new Vector3(0.5f, 0.5f, 1000);
			fadeObject.GetComponent<GUITexture>().texture = fadeTexture;
			
			// perform fade out
			StartCoroutine(fadeObject.GetComponent<AutoFade>().DoFade(level, fadeLength, false));
		}
	}
	
	/// <summary>
	/// Static entry point that always fades through black; fadeLength only affects the fade out,
	/// since the fade in after loading is fixed at 0.5 seconds.
	/// </summary>
	public static void LoadLevel(string level, float fadeLength = 0.5f){
		if(AutoFade.m_instance == null){
			var go = new GameObject("fader");
			m_instance = go.AddComponent<AutoFade>();
		}
		
		if(level == string.Empty) {
			
			m_instance.InitAudioOnly(0.1f);
			
			return;
		}

		m_instance.FadeAndLoadLevel(level, Color.black, fadeLength);
	}

	// simpler version to just passin a color
	public void FadeAndLoadLevel(string level, Color color, float fadeLength){
		// create texture
		Texture2D fadeTexture = new Texture2D(1, 1);
		fadeTexture.SetPixel(0, 0, color);
		fadeTexture.Apply();
		// create the object
		GameObject fadeObject = new GameObject("Fade");
		fadeObject.AddComponent<AutoFade>();
		fadeObject.AddComponent<GUITexture>();
		fadeObject.transform.position = new Vector3(0.5f, 0.5f, 1000);
		fadeObject.GetComponent<GUITexture>().texture = fadeTexture;
		// Keeps the overlay alive across the level load so DoFade can still fade it in on the new
		// scene.
		DontDestroyOnLoad(fadeObject);
		
		// perform fade out
		StartCoroutine(fadeObject.GetComponent<AutoFade>().DoFade(level, fadeLength, true));
	}
	
	/// <summary>
	/// Passing the component makes its whole GameObject persist, so the fader and any fade objects
	/// survive scene changes.
	/// </summary>
	void Start(){DontDestroyOnLoad(this);}
	
	public AsyncOperation loadOp;
	
	IEnumerator FadeOut(float fadeLength, bool destroyTexture){
		AudioSource[] sounds = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
		float[] initvols = new float[sounds.Length];
		for(int i=0; i<initvols.Length; i++) initvols[i]=sounds[i].volume;
		var myColor = Color.black;
		float time = 0;
		while(time < fadeLength){
			time += Time.deltaTime;
			myColor = GetComponent<GUITexture>().color;
			// With the fadeLength of 1 used by Awake this is 1 - time, e.g. time 0.25 gives alpha
			// 0.75 and sounds at a quarter of their starting volume.
			myColor.a = Mathf.InverseLerp(fadeLength, 0, time/fadeLength);
			GetComponent<GUITexture>().color = myColor;
			for(int i=0; i<sounds.Length; i++){
				// Sound rises from silence as the overlay clears.
				var sound = sounds[i];
				if(sound != null) sound.volume = (1 - myColor.a) * initvols[i];
			}
		
			yield return null;
		}
		
		myColor = GetComponent<GUITexture>().color;
		myColor.a = 0f;
		GetComponent<GUITexture>().color = myColor;
		for(int i=0; i<sounds.Length; i++){
			if(sounds[i] != null) sounds[i].volume = initvols[i];
		}
	
		// Destroy is deferred to the end of the frame, so the texture can still be read from the
		// GUITexture on the next line.
		yield return null;
		
		// finally, destroy this game object to finish the process
		Destroy(gameObject);
		if(destroyTexture) {
			Destroy(GetComponent<GUITexture>().texture);	
		}
	}
	
	IEnumerator DoFade(string level, float fadeLength, bool destroyTexture){
		AudioSource[] sounds = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
		float[] oldvols = new float[sounds.Length];
		// Volumes are saved before fading so they can be restored after the load.
		for(int i=0; i<oldvols.Length; i++) oldvols[i]=sounds[i].volume;
		var myColor = GetComponent<GUITexture>().color;
		
		myColor.a = 0f;
		GetComponent<GUITexture>().color = myColor;

		float time = 0;
		while(time < fadeLength){
			time += Time.deltaTime;
			myColor = GetComponent<GUITexture>().color;
			myColor.a = Mathf.InverseLerp(0, fadeLength, time);
			foreach(AudioSource sound in sounds) {
				// Volumes can only go down: at alpha 0.4 a source at 0.8 drops to 0.6, while one
				// already at 0.3 stays at 0.3.
				if(sound != null) sound.volume = Mathf.Min(1 - myColor.a, sound.volume);
			}
			
			GetComponent<GUITexture>().color = myColor;
			yield return null;
		}
		
		myColor = GetComponent<GUITexture>().color;
		myColor.a = 1f;
		GetComponent<GUITexture>().color = myColor;
		
		yield return null;
	
		// The name "quit" is reserved and exits the application instead of loading a scene.
		if(level == "quit") {
			Application.Quit();	
		}else{
			Application.LoadLevel(level);
		}
		// Waiting a frame lets the new scene's objects exist before sources are counted; destroyed
		// sources from the old scene then compare equal to null.
		yield return null;
		for(int i=0; i<sounds.Length; i++){
			if(sounds[i] != null) sounds[i].volume = oldvols[i];
		}
		
		
		// get initial volumes
		var sounds2 = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
		float[] initvols = new float[sounds2.Length];
		for(int i=0; i<initvols.Length; i++) initvols[i]=sounds2[i].volume;
		
		// finally, perform fade in
		fadeLength = 0.5f;
		time = 0;
		while(time < fadeLength){
			time += Time.deltaTime;
			myColor = GetComponent<GUITexture>().color;
			// Alpha falls linearly: at time 0.25 of 0.5 it is 0.5, and each new source plays at
			// half its initial volume.
			myColor.a = Mathf.InverseLerp(fadeLength, 0, time);
			GetComponent<GUITexture>().color = myColor;
			for(int i=0; i<sounds2.Length; i++){
				var sound = sounds2[i];
				if(sound != null) sound.volume = time/fadeLength * initvols[i];
			}
		
			yield return null;
		}
		myColor = GetComponent<GUITexture>().color;
		myColor.a = 0f;
		GetComponent<GUITexture>().color = myColor;
		
		// reset initial volumes
		for(int i=0; i<sounds2.Length; i++){
			var sound = sounds2[i];
			if(sound != null) sound.volume = initvols[i];
		}
		
		yield return null;
		
		// finally, destroy this game object to finish the process
		Destroy(gameObject);
		if(destroyTexture) {
			Destroy(GetComponent<GUITexture>().texture);	
		}
	}
	
	/// <summary>
	/// Audio-only path: the new object gets no GUITexture, so nothing visual changes.
	/// </summary>
	public void InitAudioOnly(float fadeLength){
		// create the object
		GameObject fadeObject = new GameObject("Fade");
		fadeObject.AddComponent<AutoFade>();
		
		StartCoroutine(fadeObject.GetComponent<AutoFade>().InitAudio(fadeLength));
	}
	
	IEnumerator InitAudio(float fadeLength){
		AudioSource[] sounds = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
		sounds = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];
		
		// get initial volumes
		float[] initvols = new float[sounds.Length];
		for(int i=0; i<initvols.Length; i++) initvols[i]=sounds[i].volume;
		
		
		// perform fade in
		float time = 0;
		while(time < fadeLength){
			time += Time.deltaTime;
			// Clamps the ratio to 0..1; with fadeLength 0.1 and time 0.05 every source plays at
			// half its captured volume.
			float t = Mathf.InverseLerp(0,1,time/fadeLength);
			for(int i=0; i<sounds.Length; i++){
				var sound = sounds[i];
				if(sound != null) sound.volume = t * initvols[i];
			}
		
			yield return null;
		}
		// reset initial volumes
		for(int i=0; i<sounds.Length; i++){
			var sound = sounds[i];
			if(sound != null) sound.volume = initvols[i];
		}
		
		
		// finally, destroy this game object to finish the process
		Destroy(gameObject);
	}
}
