// Does the game's part on the stand-ins in stubs/: registers the Enforcer content, loads the plugin as
// the loader does, and plays a short scene, printing what a player would see.
using System;
using System.Linq;
using BrigitteEnforcer;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Fills the Addressables table, the effect catalog and the body's skin list, which the lookups
// below read.
EnforcerContent.Register();
Console.WriteLine("The game registers Enforcer's content.");
// AddComponent sends Awake and, since this new object is active, OnEnable at once; the plugin's
// logger takes its name from the BepInPlugin attribute.
new GameObject("BepInEx_Manager").AddComponent<BrigitteEnforcerPlugin>();
// The ?. skips the call when no handler has subscribed.
RoR2Application.onLoad?.Invoke();
Console.WriteLine("The game has loaded its catalogs.");

// A key that was never registered gives null here, and the next line would then throw.
var body = Addressables.LoadAssetAsync<GameObject>(EnforcerContent.BodyKey).WaitForCompletion();
var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
var skins = model.GetComponent<ModelSkinController>();
// FindIndex gives -1 when no skin has that name.
var brigitte = Array.FindIndex(skins.skins, s => s.name == "skinEnforcerBrigitte");
// Find searches only the model's direct children, inactive ones included.
var kinetic = model.transform.Find("KineticChargeShieldModel").GetComponent<MeshFilter>();

void Show(string step)
{
    // Only renderers on active objects are gathered, so an inactive model prints "model hidden";
    // the lazy query runs once for Any and again for Join.
    var looks = model.transform.GetComponentsInChildren<SkinnedMeshRenderer>(false)
        .Select(r => $"{r.name}: {r.sharedMaterial.name} on {r.sharedMesh.name}");
    // Find skips inactive objects, so a hidden barrier also reads as absent.
    var go = GameObject.Find("BrigitteBarrierShield");
    var barrier = go ? go.GetComponent<Barrier>() : null;
    // Pitch is the asin of forward's y in degrees: a forward of (0, 0.71, 0.71) gives 45.0.
    var seen = barrier && barrier.Visible
        ? $"barrier shows at scale {barrier.transform.localScale}, position {barrier.transform.position}, " +
          $"pitch {Mathf.Asin(barrier.transform.forward.y) * Mathf.Rad2Deg:F1}, " +
          $"{barrier.GetComponentsInChildren<Transform>(false).Count(t => t.name == "Ripple")} ripples"
        : "no barrier shows";
    // GetString returns the token itself when no text is registered for it.
    Console.WriteLine($"{step}: skin {Language.GetString(skins.skins[skins.currentSkinIndex].nameToken)}; " +
        $"{(looks.Any() ? string.Join(", ", looks) : "model hidden")}; {seen}; kinetic shield mesh {kinetic.sharedMesh.name}.");
}

void Frames(int count)
{
    // Each step sets deltaTime to 0.05 s and sends LateUpdate, so Frames(3) covers 0.15 s.
    for (var i = 0; i < count; i++)
        UnityEngine.Time.Frame(0.05f);
}

void Blocked(string effect, Vector3 at)
{
    // First throws when no prefab has that name; in the registered catalog the two names used
    // below sit at indexes 1 and 2.
    var index = Enumerable.Range(0, EffectCatalog.effectCount)
        .First(i => EffectCatalog.GetEffectDef((EffectIndex)i).prefab.name == effect);
    var data = new EffectData { origin = at };
    data.SetNetworkedObjectReference(body);
    EffectManager.SpawnEffect((EffectIndex)index, data, true);
}

skins.ApplySkin(brigitte);
Frames(1);
Show("The player picks Brigitte");

body.GetComponent<EnforcerSurvivorController>().IsDefaultShieldEnabled = true;
// (0, 1, 1) normalized is about (0, 0.71, 0.71), 45 degrees above straight ahead.
body.GetComponent<InputBankTest>().aimDirection = new Vector3(0, 1, 1).normalized;
Frames(2);
Show("The shield goes up, aiming 45 degrees up");
Frames(3);
Show("The barrier is open");

Blocked("EnforcerDamageBlocked", new Vector3(0.5f, 2f, 2f));
Show("A hit is blocked");
Blocked("EnforcerDamageBlocked", new Vector3(-1f, 1.5f, 1f));
Show("A second hit is blocked");
Blocked("EnforcerDamageBlockedAbsorbedVariant", new Vector3(0f, 1.5f, 2f));
Show("A kinetic hit is absorbed");

body.GetComponent<EnforcerSurvivorController>().IsDefaultShieldEnabled = false;
Frames(3);
Show("The shield goes down");

body.GetComponent<EnforcerSurvivorController>().IsDefaultShieldEnabled = true;
Frames(4);
// Deactivating sends OnDisable through the model and its active children.
model.SetActive(false);
Show("The shield is up again and the model is hidden");
model.SetActive(true);
Show("The model is shown");

skins.ApplySkin(0);
Frames(1);
Show("The player picks the default skin");
