// A plain stand-in for the game: the types the plugin uses, and EnforcerContent.Register, which puts
// the Enforcer body, its materials and the effect catalog where the plugin looks them up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.Enforcer;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace EntityStates
{
    public class EntityState { }
}

namespace EntityStates.Enforcer
{
    public class NotInShieldedState : EntityState { }
    public class ProtectAndServeDeactivate : EntityState { }
}

namespace RoR2
{
    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public SkinDef[] baseSkins = new SkinDef[0];
        public SkinDefParams skinDefParams;

        // Base skins first, then this skin's own materials, meshes and activations.
        internal void Apply()
        {
            foreach (var skin in baseSkins)
                skin.Apply();
            foreach (var info in skinDefParams.rendererInfos)
            {
                info.renderer.sharedMaterial = info.defaultMaterial;
                info.renderer.shadowCastingMode = info.defaultShadowCastingMode;
            }
            foreach (var replacement in skinDefParams.meshReplacements)
                ((SkinnedMeshRenderer)replacement.renderer).sharedMesh = replacement.mesh;
            foreach (var activation in skinDefParams.gameObjectActivations)
                activation.gameObject.SetActive(activation.shouldActivate);
        }
    }

    public class SkinDefParams : ScriptableObject
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public GameObjectActivation[] gameObjectActivations;

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex;

        // As when a player picks a skin.
        public void ApplySkin(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            skins[skinIndex].Apply();
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterBody : MonoBehaviour
    {
        public ModelLocator modelLocator;
        public HealthComponent healthComponent;
        public InputBankTest inputBank;
    }

    public class HealthComponent : MonoBehaviour
    {
        public bool alive = true;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
    }

    public class EnforcerSurvivorController : MonoBehaviour
    {
        public bool IsDefaultShieldEnabled;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
    }

    public enum EffectIndex { Invalid = -1 }

    public class EffectData
    {
        public Vector3 origin;
        GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject gameObject) => networkedObject = gameObject;
        public GameObject ResolveNetworkedObjectReference() => networkedObject;
    }

    public class EffectDef
    {
        public GameObject prefab;
    }

    public static class EffectCatalog
    {
        internal static EffectDef[] effectDefs = new EffectDef[0];
        public static int effectCount => effectDefs.Length;
        /// <summary>
        /// An index outside the catalog throws here, whereas the game's EffectCatalog gives null
        /// for it.
        /// </summary>
        public static EffectDef GetEffectDef(EffectIndex effectIndex) => effectDefs[(int)effectIndex];
    }

    public static class EffectManager
    {
        // The effect itself is not shown here. Kept out of line so that a Harmony patch runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) { }
    }

    public static class RoR2Application
    {
        // Fired once the game's catalogs are loaded.
        public static Action onLoad;
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out var s) ? s : token;
    }

    public static class EnforcerContent
    {
        public const string BodyKey = "RoR2/DLC4/Enforcer/Enforcer2Body.prefab";

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        public static void Register()
        {
            var body = new GameObject("Enforcer2Body");
            var model = Child(body, "mdlEnforcer2");
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.healthComponent = body.AddComponent<HealthComponent>();
            characterBody.inputBank = body.AddComponent<InputBankTest>();
            body.AddComponent<EnforcerSurvivorController>();
            var shield = body.AddComponent<EntityStateMachine>();
            (shield.customName, shield.state) = ("Shield", new NotInShieldedState());
            characterBody.modelLocator = body.AddComponent<ModelLocator>();
            characterBody.modelLocator.modelTransform = model.transform;
            model.AddComponent<CharacterModel>().body = characterBody;

            var bodyMat = new Material { name = "matEnforcer2Body" };
            bodyMat.SetTexture("_NormalTex", new Texture2D(1, 1, TextureFormat.RGBA32, true) { name = "texEnforcer2Normal" });
            bodyMat.SetTexture("_EmTex", new Texture2D(1, 1, TextureFormat.RGBA32, true) { name = "texEnforcer2Emission" });
            Addressables.assets["RoR2/DLC4/Enforcer/matEnforcer2Body.mat"] = bodyMat;
            Addressables.assets["RoR2/DLC4/Enforcer/matEnfShieldInside.mat"] = new Material { name = "matEnfShieldInside" };
            Addressables.assets[BodyKey] = body;

            var root = Child(model, "ROOT");
            var bones = new[] { root.transform, Child(root, "Chest").transform, Child(root, "Head").transform };
            var infos = new List<CharacterModel.RendererInfo>();
            var meshes = new List<SkinDefParams.MeshReplacement>();
            foreach (var name in new[] { "Enforcer_geo", "Enforcer_Gun_low", "Enforcer_Shield_low", "FootLights", "ShoulderLights" })
            {
                var renderer = Child(model, name).AddComponent<SkinnedMeshRenderer>();
                (renderer.bones, renderer.sharedMesh) = (bones, new Mesh { name = name });
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = bodyMat });
                meshes.Add(new SkinDefParams.MeshReplacement { renderer = renderer, mesh = renderer.sharedMesh });
            }
            var kinetic = Child(model, "KineticChargeShieldModel");
            kinetic.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "KineticChargeShield" };
            kinetic.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "matEnfKineticShield" };

            var skins = model.AddComponent<ModelSkinController>();
            skins.skins = new[]
            {
                new SkinDef
                {
                    name = "skinEnforcer2Default", nameToken = "ENFORCER2_DEFAULT_SKIN_NAME",
                    skinDefParams = new SkinDefParams
                    {
                        rendererInfos = infos.ToArray(),
                        meshReplacements = meshes.ToArray(),
                        gameObjectActivations = new[]
                        {
                            new SkinDefParams.GameObjectActivation { gameObject = model.transform.Find("FootLights").gameObject },
                            new SkinDefParams.GameObjectActivation { gameObject = model.transform.Find("ShoulderLights").gameObject, shouldActivate = true },
                        },
                    },
                },
            };
            Language.strings["ENFORCER2_DEFAULT_SKIN_NAME"] = "Default";
            skins.ApplySkin(0);

            EffectCatalog.effectDefs = new[] { "OmniImpactVFX", "EnforcerDamageBlocked", "EnforcerDamageBlockedAbsorbedVariant" }
                .Select(name => new EffectDef { prefab = new GameObject(name) }).ToArray();
        }
    }
}
