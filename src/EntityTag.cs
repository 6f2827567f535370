/*
 * Marks an object with a numeric id and entity type.
 */
using UnityEngine;

public class EntityTag : MonoBehaviour {
    public int id;
    public EntType type;
}
