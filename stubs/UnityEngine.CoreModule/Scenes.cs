// Stand-in for UnityEngine.CoreModule (UnityEngine.SceneManagement): the plug-in only imports the namespace; one scene, always loaded.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    public string name => "Main";
    public bool isLoaded => true;
}

public static class SceneManager
{
    public static Scene GetActiveScene() => default;
}
