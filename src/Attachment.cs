using UnityEngine;

// An object that belongs to an island and moves with its model.
public class Attachment : MonoBehaviour
{
    public string targetislandname;
}
