using System.Text;
using UnityEngine;

// The moves played so far, as Game appends them.
public class InputReplayStrings : MonoBehaviour
{
    public StringBuilder inputstring = new StringBuilder();
}
