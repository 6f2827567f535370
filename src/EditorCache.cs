/*
 * Inspector holder for a cube mesh and tileset textures.
 */
using UnityEngine;

public class EditorCache : MonoBehaviour {
    public Mesh blankcube;
    public Texture2D[] tilesets;
}
