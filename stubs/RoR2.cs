// Stand-in for the game (RoR2): run, stage, altar, position indicator and blank placeholder assets.
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public sealed class SceneDef
    {
        public string baseSceneName;
    }

    /// <summary>
    /// In this stub it is a plain class started only by Begin, while in the game it is a
    /// NetworkBehaviour on the stage scene's object.
    /// </summary>
    public sealed class Stage
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public SceneDef sceneDef;

        // Host: starts a stage on the named scene.
        public static void Begin(string baseSceneName)
        {
            instance = new() { sceneDef = new() { baseSceneName = baseSceneName } };
            onStageStartGlobal?.Invoke(instance);
        }
    }

    // A run goes while its object lives.
    public sealed class Run : MonoBehaviour
    {
        /// <summary>
        /// In the game Run is a NetworkBehaviour; here it is a plain MonoBehaviour whose instance
        /// is set in Awake and cleared on destroy.
        /// </summary>
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public sealed class PortalStatueBehavior : MonoBehaviour
    {
    }

    public sealed class PositionIndicator : MonoBehaviour
    {
        public Transform targetTransform;
    }

    public static class LegacyResourcesAPI
    {
        // Blank placeholders by path; a test may take one away.
        public static readonly Dictionary<string, UnityEngine.Object> assets = new()
        {
            ["Prefabs/PositionIndicators/TeleporterChargingPositionIndicator"] = IndicatorPrefab(),
            ["Textures/MiscIcons/texShopPortalIcon"] = new Sprite { name = "texShopPortalIcon" },
        };

        public static T Load<T>(string path) where T : UnityEngine.Object =>
            assets.TryGetValue(path, out var asset) ? asset as T : null;

        private static GameObject IndicatorPrefab()
        {
            var prefab = new GameObject("TeleporterChargingPositionIndicator");
            prefab.AddComponent<PositionIndicator>();
            var charge = new GameObject("ChargeIndicator").AddComponent<ChargeIndicatorController>();
            charge.transform.parent = prefab.transform;
            charge.chargingText = new GameObject("ChargingText").transform;
            charge.chargingText.transform.parent = charge.transform;
            charge.iconSprites = new[] { charge.gameObject.AddComponent<SpriteRenderer>() };
            return prefab;
        }
    }
}

namespace RoR2.UI
{
    public sealed class ChargeIndicatorController : MonoBehaviour
    {
        public Component chargingText;
        public SpriteRenderer[] iconSprites;
    }
}
