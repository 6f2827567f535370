using UnityEngine;

public class AutoMove : MonoBehaviour {
	public Vector3 globalDelta;
	public Vector3 localDelta;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		// globalDelta moves in world axes and localDelta in the object's own axes, both in units
		// per second; with zero rotation a localDelta of (0,0,1) moves one unit per second along
		// world z.
		this.transform.position += Time.deltaTime * (globalDelta + this.transform.TransformDirection(localDelta));
	}
}
