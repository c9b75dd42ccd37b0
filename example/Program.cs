// The start: plays the host's part through the stand-ins and prints what a player would see of each marker.
using BepInEx.Bootstrap;
using LocateNewt;
using NewtRoutes;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The other add-on is a soft dependency, so the loader starts it first.
Chainloader.LoadPlugins(typeof(LocateNewtPlugin), typeof(NewtRoutesPlugin));
var plugin = Chainloader.PluginInfos[NewtRoutesPlugin.Guid].Instance;
var run = new GameObject("Run").AddComponent<Run>();
var scene = SceneManager.LoadScene(Host.Altar(new(10f, 0f, 5f)), Host.Altar(new(-20f, 3f, 8f)),
    Host.Altar(new(0f, 5f, -30f), active: false), Host.Model("mdlNewtStatue (1)", new(4f, 0f, 4f)));
Stage.Begin("golemplains");
Host.StepFor(1.2f);
Console.WriteLine($"LocateNewt indicators: {Host.Roots("TeleporterChargingPositionIndicator(Clone)").Count}");
PrintMarkers("after the stage starts");
plugin.Config.Bind("Markers", "IconScale", 0f).Value = 1f;
PrintMarkers("with IconScale 1");
SceneManager.UnloadScene(scene);
PrintMarkers("after the scene is unloaded");
Object.Destroy(run.gameObject);
PrintMarkers("after the run ends");
Object.Destroy(plugin);

static void PrintMarkers(string when)
{
    var markers = Host.Roots("NewtRoutes_Candidate");
    Console.WriteLine($"{markers.Count} markers {when}");
    foreach (var marker in markers)
    {
        var charge = marker.GetComponentsInChildren<ChargeIndicatorController>(true)[0];
        Console.WriteLine($"  at {marker.transform.position}, scale {marker.transform.localScale}, " +
                          $"colour {charge.iconSprites[0].color}, icon {charge.iconSprites[0].sprite.name}, " +
                          $"charging text shown: {charge.chargingText.gameObject.activeSelf}");
    }
}

// What the game lays out and does each frame, shared with the tests.
public static class Host
{
    // A newt altar: the PortalStatueBehavior with its model nested one object below.
    public static GameObject Altar(Vector3 position, bool active = true)
    {
        var altar = Model("NewtStatue", position);
        altar.AddComponent<PortalStatueBehavior>();
        var stand = Model("Base", position);
        stand.transform.parent = altar.transform;
        Model("mdlNewtStatue", position).transform.parent = stand.transform;
        altar.SetActive(active);
        return altar;
    }

    public static GameObject Model(string name, Vector3 position)
    {
        var model = new GameObject(name);
        model.transform.position = position;
        return model;
    }

    public static void StepFor(float seconds)
    {
        // Each frame lasts at least 20 ms of real time.
        for (var frame = 0; frame < seconds * 50; frame++)
        {
            MonoBehaviour.StepFrame();
            Thread.Sleep(20);
        }
    }

    // The root objects of that name in every loaded scene.
    public static List<GameObject> Roots(string name) =>
        Enumerable.Range(0, SceneManager.sceneCount).SelectMany(index => SceneManager.GetSceneAt(index).GetRootGameObjects())
            .Where(root => root.name == name).ToList();
}
