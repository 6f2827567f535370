using UnityEngine;

// The parts of a ghost (and of the player) that Game switches on and off.
public class GhostScript : MonoBehaviour
{
    public GameObject ghostmodel;
    public ParticleSystem[] particlesystems = new ParticleSystem[0];
    public GameObject trails;
}
