/*
 * Makes the waits coroutines yield; every property read or method call builds a new instance, none
 * are cached.
 */
using UnityEngine;

// The waits coroutines yield.
public static class Yielders
{
    public static WaitForFixedUpdate fixedUpdate { get { return new WaitForFixedUpdate(); } }

    /// <summary>
    /// Only whole seconds; the int widens to float.
    /// </summary>
    public static WaitForSeconds GetSeconds(int seconds)
    {
        return new WaitForSeconds(seconds);
    }

    public static WaitForSeconds GetSecondsFloat(float seconds)
    {
        return new WaitForSeconds(seconds);
    }
}
