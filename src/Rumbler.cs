/*
 * Keeps two static rumble levels that Blip, OnSelect and BigRumble raise and FixedUpdate decays
 * toward zero. FixedUpdate drives both motors of player 0's last active joystick with the larger
 * of the two levels, clamped to 1. A new value is sent only when it differs from the last one.
 */
using UnityEngine;
using System.Collections;
using Rewired;
using System.Collections.Generic;

public class Rumbler : MonoBehaviour {

    public static float fastRumbleAmount = 0;
    public static float slowRumbleAmount = 0;

    public float fastRumbleLerpSpeed  = 20f;
    public float slowRumbleLerpSpeed  = 1f;

    /// <summary>
    /// Blip and select exceed the clamp of 1, so they hold full strength for a few steps; from 20,
    /// with a 0.02s fixed step and speed 20, each step keeps 60 percent, and the level stays at 1
    /// or more for five steps.
    /// </summary>
    public static float blipAmount   = 10f;
    public static float selectAmount = 20f;
    public static float rumbleAmount = 1f;

    static IEnumerator<Joystick> joy_enum;

    float lastrumble;

    public static void Stop() {
        fastRumbleAmount = slowRumbleAmount = 0f;
    }

    public static void Blip() {
        Rewired.Player player = ReInput.players.GetPlayer(0);
        fastRumbleAmount = Mathf.Max(fastRumbleAmount, blipAmount);
    }

    public static void OnSelect() {
        fastRumbleAmount = Mathf.Max(fastRumbleAmount, selectAmount);
    }

    public static void BigRumble() {
        slowRumbleAmount = Mathf.Max(slowRumbleAmount, rumbleAmount);
    }

    void Start () {

    }

    void FixedUpdate() {
        Player player = ReInput.players.GetPlayer(0);
        Joystick joy = player.controllers.GetLastActiveController<Joystick>();
        if (joy == null) {
            return;
        }

        if (!joy.supportsVibration) {
            return;
        }

        // If the controller has been idle for more than half a second, both levels clear at once.
        if (ReInput.time.unscaledTime - joy.GetLastTimeActive() > 0.5) {
            slowRumbleAmount = 0;
            fastRumbleAmount = 0;
        }

        // Lerp only approaches zero, so values under 0.1 are snapped to it.
        fastRumbleAmount = Mathf.Lerp(fastRumbleAmount, 0, Time.fixedDeltaTime * fastRumbleLerpSpeed);
        if (fastRumbleAmount < 0.1f)
            fastRumbleAmount = 0;
        slowRumbleAmount = Mathf.Lerp(slowRumbleAmount, 0, Time.fixedDeltaTime * slowRumbleLerpSpeed);
        if (slowRumbleAmount < 0.1f)
            slowRumbleAmount = 0;

        float rumble = Mathf.Min(Mathf.Max(fastRumbleAmount, slowRumbleAmount), 1f);

        // Disabled rumble still sends one zero, so a running vibration stops.
        if (!JoyInput.rumble_enabled)
            rumble = 0;

        if (rumble != lastrumble && joy.vibrationMotorCount > 0) {
            joy.SetVibration(0, rumble);

            if (1 < joy.vibrationMotorCount) {
                joy.SetVibration(1, rumble);
            }
        }

        // Stored even when nothing was sent, so the next change is compared against this value.
        lastrumble = rumble;
    }

}
