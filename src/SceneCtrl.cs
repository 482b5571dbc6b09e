using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Keeps the two scenes as they load, so that ClientTcp.ToServer and ServerTcp.ToClient can switch between them.
/// </summary>
public class SceneCtrl
{
    public static Scene sceneServer;
    public static Scene sceneClient;

    [RuntimeInitializeOnLoadMethod]
    static void Init()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "SeverScene") sceneServer = scene;
        if (scene.name == "ClientScene") sceneClient = scene;
    }
}
