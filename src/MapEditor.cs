using UnityEngine;

// Marks the object that builds the static chunks (Game.GenerateStaticChunks looks for it).
public class MapEditor : MonoBehaviour
{
}
