/*
 * Turns the game's shield-block effects into barrier hits by patching EffectManager.SpawnEffect
 * with a prefix that compares each spawned effect with two effect indices. The indices are found
 * by prefab name once the game has loaded. For a match, the effect's networked object is resolved
 * to a body, and the hit goes to that body's controller.
 */
using HarmonyLib;
using RoR2;

namespace BrigitteEnforcer
{
    // Watches for the effect the game spawns when an enforcer's shield
    // blocks damage and forwards the hit to the barrier.
    internal static class BarrierHits
    {
        /// <summary>
        /// Both stay Invalid until onLoad fills them, and until then no effect can match.
        /// </summary>
        static EffectIndex blocked = EffectIndex.Invalid;
        static EffectIndex absorbed = EffectIndex.Invalid;

        public static void Setup(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(EffectManager), nameof(EffectManager.SpawnEffect),
                    new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(BarrierHits), nameof(OnSpawn)));
            RoR2Application.onLoad += () =>
            {
                blocked = Find("EnforcerDamageBlocked");
                absorbed = Find("EnforcerDamageBlockedAbsorbedVariant");
            };
        }

        static EffectIndex Find(string prefabName)
        {
            // Linear scan of the catalog; a missing name logs a warning and returns Invalid, so
            // effects of that kind are never forwarded.
            for (var i = 0; i < EffectCatalog.effectCount; i++)
            {
                var def = EffectCatalog.GetEffectDef((EffectIndex)i);
                if (def != null && def.prefab && def.prefab.name == prefabName)
                    return (EffectIndex)i;
            }
            BrigitteEnforcerPlugin.Log.LogWarning("Effect not found: " + prefabName);
            return EffectIndex.Invalid;
        }

        /// <summary>
        /// The prefix returns void, so the original SpawnEffect still runs; any exception is caught
        /// and logged at debug level so it cannot stop the effect.
        /// </summary>
        static void OnSpawn(EffectIndex effectIndex, EffectData effectData)
        {
            if (effectIndex == EffectIndex.Invalid || effectData == null)
                return;
            if (effectIndex != blocked && effectIndex != absorbed)
                return;
            try
            {
                var go = effectData.ResolveNetworkedObjectReference();
                var controller = BrigitteController.Of(go);
                if (controller)
                    controller.OnBlocked(effectData.origin, effectIndex == absorbed);
            }
            catch (System.Exception ex)
            {
                BrigitteEnforcerPlugin.Log.LogDebug("Barrier hit: " + ex.Message);
            }
        }
    }
}
