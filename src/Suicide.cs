/*
 * Destroys its object at start once any level is completed, or when KillMe is called.
 */
using UnityEngine;

public class Suicide : MonoBehaviour {
	public Game game;
	public void Start(){
		if (game.gamestate.levelcompleted.Count > 0) {
			Destroy(this.gameObject);
		}
	}
	public void KillMe(){
		Destroy(this.gameObject);
	}
}
