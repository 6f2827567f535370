/*
 * Makes the camera follow a target in FixedUpdate. Until it has a target, it looks for "player",
 * or else the last child of "staticmodels", then snaps to it and records that rotation. After that
 * it eases toward target plus displacement and an offset that trails game.cameraoffset. It adds
 * shake, clamps the height to miny, toggles the wall particle emitters by direction of travel, and
 * either aims at the target or slerps back to the recorded rotation.
 */
using UnityEngine;

public class CameraTrack : MonoBehaviour {

	public GameObject target;

	public Vector3 displacement;
	private Vector3 _displacement;
	public ParticleSystem topwall;
	public ParticleSystem leftwall;
	public ParticleSystem rightwall;
	public ParticleSystem bottomwall;

	public float lerpspeed;

	public float miny=2.4f;

	public float ignoreDistance=0.02f;

	public float rlerpspeed=0.1f;

	public Vector3 cameraoffset=Vector3.zero;

	public Vector3 cameraoffsetpedastal = new Vector3(6,12,-6);

	public float offsetlerpspeed=1;

	public Game game;

	/// <summary>
	/// Static, so Shake affects every CameraTrack. The jitter is at most amount*4*timeleft and
	/// fades as time runs out; amount 0.1 and time 0.5 start at 0.2.
	/// </summary>
	private static float shakeamount=0;
	private static float shaketimeleft=0;

	// Use this for initialization
	void Start () {
		_displacement = displacement;
	}
	
	public static void Shake(float amount,float time)
	{
		shakeamount = amount;
		shaketimeleft = time;
	}

	/// <summary>
	/// Recorded when the target is found, and eased back to whenever pushestotry is zero.
	/// </summary>
	private Quaternion preangle;

	void FixedUpdate () {
		if (target == null) {
			target = GameObject.Find ("player");
			if (target != null) {
				Vector3 pp = target.transform.position;
				transform.position = pp + displacement;
				transform.LookAt (pp);
				preangle = transform.localRotation;
			} else {
				GameObject staticmodels = GameObject.Find ("staticmodels");
				if (staticmodels.transform.childCount > 0) {
					target = staticmodels.transform.GetChild (staticmodels.transform.childCount - 1).gameObject;
					Vector3 pp = target.transform.position;
					transform.position = pp + displacement;
					transform.LookAt (pp);
					preangle = transform.localRotation;
				}
			}
		} else {
			Vector3 pp = target.transform.position;
			cameraoffset = Vector3.Lerp (cameraoffset, game.cameraoffset, offsetlerpspeed*Time.fixedDeltaTime);
			// Eases ten times faster than cameraoffset, starting from displacement as set in
			// Start.
			_displacement = Vector3.Lerp (_displacement, displacement, offsetlerpspeed*Time.fixedDeltaTime * 10);
			if (shaketimeleft > 0)
				shaketimeleft -= Time.fixedDeltaTime;
			Vector3 final_position;
			// With lerpspeed 5 and a 0.02 step, the camera covers 10% of the remaining gap each
			// step.
			final_position = Vector3.Lerp (transform.position, pp + _displacement+cameraoffset, lerpspeed * Time.fixedDeltaTime);
			if (shaketimeleft > 0)
				final_position += Random.onUnitSphere * shakeamount*4*shaketimeleft;
			// Applied after shake, so shake never pushes the camera below miny.
			if (final_position.y < miny)
				final_position.y = miny;
			if (topwall.enableEmission) {
				// Compares against the position before this step's move. An unchanged x leaves the
				// left and right emitters as they were.
				if (final_position.x < transform.position.x) { 
					leftwall.enableEmission = true;
					rightwall.enableEmission = false;
				} else if (final_position.x > transform.position.x) { 
					leftwall.enableEmission = false;
					rightwall.enableEmission = true;
				}
				if (final_position.z < transform.position.z) 
					bottomwall.enableEmission = true;
				else
					bottomwall.enableEmission = false;
			} else {
				bottomwall.enableEmission = false;
				leftwall.enableEmission = false;
				rightwall.enableEmission = false;
			}
			transform.position = final_position;
			if (game.gamestate.pushestotry != 0) {
				GetComponent<Camera> ().transform.LookAt (pp + cameraoffset);
			} else {
				transform.localRotation = Quaternion.Slerp (transform.localRotation, preangle, rlerpspeed * Time.fixedDeltaTime*2);
			}
		}
	}
}
