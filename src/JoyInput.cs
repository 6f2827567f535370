using Rewired;
using UnityEngine;

// The joystick's stick read as four directions: PressedX while it is held that way, X() when it was
// pushed that way since the last frame it was read.
public static class JoyInput
{
    public static bool rumble_enabled = PlayerPrefs.GetInt("rumble_enabled", 1) == 1;

    const float threshold = 0.5f;

    static int sampleframe = -1;
    static float h, v, oldh, oldv;

    // Reads the stick once a frame; the reading before it is kept to see a push begin.
    static void Sample()
    {
        if (Time.frameCount == sampleframe) return;
        sampleframe = Time.frameCount;
        oldh = h;
        oldv = v;
        Player player = ReInput.players.GetPlayer(0);
        h = player.GetAxis("horizontal");
        v = player.GetAxis("vertical");
    }

    public static bool PressedUp() { Sample(); return v > threshold; }
    public static bool PressedDown() { Sample(); return v < -threshold; }
    public static bool PressedLeft() { Sample(); return h < -threshold; }
    public static bool PressedRight() { Sample(); return h > threshold; }

    public static bool Up() { Sample(); return v > threshold && oldv <= threshold; }
    public static bool Down() { Sample(); return v < -threshold && oldv >= -threshold; }
    public static bool Left() { Sample(); return h < -threshold && oldh >= -threshold; }
    public static bool Right() { Sample(); return h > threshold && oldh <= threshold; }
}
