// Stand-in for the Unity engine (UnityEngine.SceneManagement): the namespace Splash.cs imports; it
// calls nothing in it (scenes change through Application.LoadLevel).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
