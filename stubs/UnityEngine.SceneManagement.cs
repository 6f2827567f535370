// Stand-in for the game engine (plain: no rendering, no sound device): the active scene's name.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene { name = Host.scene }; }
    }
}
