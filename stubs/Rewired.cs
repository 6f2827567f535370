// Stand-in for the Rewired input package: player 0's actions answered by keys, one joystick the host can attach.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly TimeHelper time = new TimeHelper();

        internal static Joystick joystick;

        // Host call: attaches a joystick (the one GetLastActiveController gives from now on).
        public static Joystick AttachJoystick()
        {
            joystick = new Joystick();
            joystick.lastactive = time.unscaledTime;
            return joystick;
        }

        // Host call: takes the joystick away again.
        public static void DetachJoystick()
        {
            joystick = null;
        }

        public class PlayerHelper
        {
            readonly Player player = new Player();

            public Player GetPlayer(int id)
            {
                return player;
            }
        }

        public class TimeHelper
        {
            public float unscaledTime { get { return Time.unscaledTime; } }
        }
    }

    public class Player
    {
        // The key map: each action the code names and the keys that answer for it.
        static readonly Dictionary<string, KeyCode[]> keys = new Dictionary<string, KeyCode[]> {
            { "up", new[] { KeyCode.UpArrow } },
            { "down", new[] { KeyCode.DownArrow } },
            { "left", new[] { KeyCode.LeftArrow } },
            { "right", new[] { KeyCode.RightArrow } },
            { "action", new[] { KeyCode.Space, KeyCode.Return } },
            { "undo", new[] { KeyCode.Z } },
            { "restart", new[] { KeyCode.R } },
            { "Escape", new[] { KeyCode.Escape } },
        };

        public readonly ControllerHelper controllers = new ControllerHelper();

        public bool GetButton(string action)
        {
            foreach (KeyCode k in keys[action]) {
                if (Input.GetKey(k)) return true;
            }
            return false;
        }

        public bool GetButtonDown(string action)
        {
            foreach (KeyCode k in keys[action]) {
                if (Input.GetKeyDown(k)) return true;
            }
            return false;
        }

        // "horizontal" (right > 0) and "vertical" (up > 0) answer from the attached joystick's stick.
        public float GetAxis(string action)
        {
            Joystick joy = ReInput.joystick;
            if (joy == null) return 0f;
            return action == "horizontal" ? joy.axes[0] : joy.axes[1];
        }

        public class ControllerHelper
        {
            public T GetLastActiveController<T>() where T : Controller
            {
                return ReInput.joystick as T;
            }
        }
    }

    public class Controller
    {
    }

    public class Joystick : Controller
    {
        public bool supportsVibration = true;
        public int vibrationMotorCount = 2;

        // The stick, set by the host: [0] horizontal, [1] vertical, each -1..1.
        public float[] axes = new float[2];

        // Every SetVibration call in order: (motor, level).
        public List<KeyValuePair<int, float>> vibrations = new List<KeyValuePair<int, float>>();

        internal float lastactive;

        public void SetVibration(int motor, float level)
        {
            vibrations.Add(new KeyValuePair<int, float>(motor, level));
        }

        // The host's keys stand for this pad's buttons: it counts as active while a key is held or
        // its stick is off centre.
        public float GetLastTimeActive()
        {
            if (Input.anyKey || axes[0] != 0f || axes[1] != 0f) {
                lastactive = ReInput.time.unscaledTime;
            }
            return lastactive;
        }
    }
}
