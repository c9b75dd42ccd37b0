// Stand-in for the other add-on, which NewtRoutes silences: it marks the real altar on each stage start.
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LocateNewt
{
    [BepInPlugin("com.yourname.NewtAltarBeacon", "LocateNewt", "1.0.0")]
    public sealed class LocateNewtPlugin : BaseUnityPlugin
    {
        private PositionIndicator altarIndicator;

        private void Awake() => Stage.onStageStartGlobal += OnStageStart;

        private void OnDestroy() => Stage.onStageStartGlobal -= OnStageStart;

        private void OnStageStart(Stage stage)
        {
            var altar = Enumerable.Range(0, SceneManager.sceneCount)
                .SelectMany(index => SceneManager.GetSceneAt(index).GetRootGameObjects())
                .SelectMany(root => root.GetComponentsInChildren<PortalStatueBehavior>(false)).FirstOrDefault();
            if (altar == null)
                return;
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/PositionIndicators/TeleporterChargingPositionIndicator");
            altarIndicator = Instantiate(prefab, altar.transform.position + Vector3.up * 2f, Quaternion.identity)
                .GetComponent<PositionIndicator>();
            altarIndicator.targetTransform = altar.transform;
        }
    }
}
