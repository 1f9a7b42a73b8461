/*
 * Drives the plugin against the game with one shared body and model. The static constructor
 * registers content, loads the body, adds the plugin while capturing its console output, fires the
 * load event and looks up the model, its skin controller and the Brigitte skin index. Tests share
 * this static state, so the assembly attributes turn off parallel runs and fix their order.
 * Helpers advance time in 0.01 s frames, spawn blocked-hit effects and raise the shield, and each
 * test reads the barrier back by object name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("BrigitteEnforcer.Tests.InOrder", "Tests")]

namespace BrigitteEnforcer.Tests
{
    // Tests run in the order they are written: the last one destroys the model.
    public class InOrder : ITestCaseOrderer
    {
        /// <summary>
        /// Sorts cases by the metadata token of their test method; the assembly attribute names
        /// this class and the assembly "Tests".
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }

    // The game's part, as the example plays it: the plugin is loaded once for the whole run.
    public class JobTests
    {
        static readonly GameObject body;
        static readonly string loadLog;
        static readonly GameObject model;
        static readonly ModelSkinController skins;
        static readonly int brigitte;

        /// <summary>
        /// Content is registered before the body is loaded because the load uses its key. The
        /// plugin is added inside Logged so its setup output lands in loadLog, and the model is
        /// read only after the load event has fired.
        /// </summary>
        static JobTests()
        {
            EnforcerContent.Register();
            body = Addressables.LoadAssetAsync<GameObject>(EnforcerContent.BodyKey).WaitForCompletion();
            loadLog = Logged(() => new GameObject("Manager").AddComponent<BrigitteEnforcerPlugin>());
            RoR2Application.onLoad?.Invoke();
            model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            skins = model.GetComponent<ModelSkinController>();
            // Index of the added skin in the controller's list, used by every reset.
            brigitte = Array.FindIndex(skins.skins, s => s.name == "skinEnforcerBrigitte");
        }

        // Each test starts with Brigitte worn, the shield down and the barrier closed.
        public JobTests()
        {
            Shield.state = new NotInShieldedState();
            Enforcer.IsDefaultShieldEnabled = false;
            body.GetComponent<HealthComponent>().alive = true;
            model.GetComponent<BrigitteController>().forceUp = false;
            Aim(Vector3.forward);
            skins.ApplySkin(brigitte);
            // One frame of a full second lets the controller act on the reset before the test body
            // runs.
            UnityEngine.Time.Frame(1);
        }

        static EnforcerSurvivorController Enforcer => body.GetComponent<EnforcerSurvivorController>();
        static EntityStateMachine Shield => EntityStateMachine.FindByCustomName(body, "Shield");
        /// <summary>
        /// Null when no object carries that name, which several tests use to see that the barrier
        /// is gone.
        /// </summary>
        static Barrier Barrier => GameObject.Find("BrigitteBarrierShield")?.GetComponent<Barrier>();
        /// <summary>
        /// False both when the barrier is missing and when it exists but is hidden.
        /// </summary>
        static bool Shows => Barrier is { Visible: true };
        /// <summary>
        /// Only active children are counted, so hidden ripples do not count.
        /// </summary>
        static Transform[] Ripples => Barrier.GetComponentsInChildren<Transform>(false).Where(t => t.name == "Ripple").ToArray();
        static Renderer Renderer(string name) => model.transform.Find(name).GetComponent<Renderer>();
        static void Aim(Vector3 direction) => body.GetComponent<InputBankTest>().aimDirection = direction;

        /// <summary>
        /// Swaps the console writer for a string writer and restores the old one even if the action
        /// throws.
        /// </summary>
        static string Logged(Action action)
        {
            var was = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(was); }
            return log.ToString();
        }

        static void Frames(float seconds)
        {
            // The frame count is the rounded ratio, e.g. 0.09 s gives 9 frames and 0.2 s gives 20.
            for (var i = 0; i < Math.Round(seconds / 0.01f); i++)
                UnityEngine.Time.Frame(0.01f);
        }

        /// <summary>
        /// Looks the effect up by prefab name, where First throws if no effect matches, then spawns
        /// it at the point with the body as its networked object.
        /// </summary>
        static void Blocked(string effect, Vector3 at)
        {
            var index = Enumerable.Range(0, EffectCatalog.effectCount)
                .First(i => EffectCatalog.GetEffectDef((EffectIndex)i).prefab.name == effect);
            var data = new EffectData { origin = at };
            data.SetNetworkedObjectReference(body);
            EffectManager.SpawnEffect((EffectIndex)index, data, true);
        }

        /// <summary>
        /// Twenty frames, longer than the 0.18 s the opening test needs to reach full scale.
        /// </summary>
        static void Raise()
        {
            Enforcer.IsDefaultShieldEnabled = true;
            Frames(0.2f);
        }

        [Fact]
        public void SkinIsAddedOnLoadAndPutsItsLookOnTheModel()
        {
            Assert.Contains("[Info:BrigitteEnforcer] Added Brigitte skin to Enforcer", loadLog);
            var skin = skins.skins[brigitte];
            Assert.Equal("Brigitte", Language.GetString(skin.nameToken));
            Assert.Same(skins.skins[0], skin.baseSkins.Single());
            Assert.NotNull(skin.icon.texture);
            Assert.Single(model.GetComponents<BrigitteController>());
            // Renderers are compared in child order, each as material name and mesh name.
            Assert.Equal(
                new[] { "matBrigitteBody bg_body", "matBrigitteFlail bg_flail", "matBrigitteShield bg_shield", "matBrigitteHair bg_hair" },
                model.transform.GetComponentsInChildren<SkinnedMeshRenderer>(false).Select(r => r.sharedMaterial.name + " " + r.sharedMesh.name));
            Assert.Null(Renderer("Enforcer_geo").sharedMaterial.GetTexture("_NormalTex"));
            Assert.Equal("bg_shield_em", Renderer("Enforcer_Shield_low").sharedMaterial.GetTexture("_EmTex").name);
            var hair = Renderer("FootLights").sharedMaterial;
            // The hair material uses its main texture as its emission texture.
            Assert.Same(hair.GetTexture("_MainTex"), hair.GetTexture("_EmTex"));
        }

        [Fact]
        public void BarrierOpensInFrontWithTheShieldAndCloses()
        {
            // Half the 0.18 s opening leaves the scale between half and just under full.
            Enforcer.IsDefaultShieldEnabled = true;
            Frames(0.09f);
            Assert.InRange(Barrier.transform.localScale.x, 0.5f, 0.99f);
            Frames(0.09f);
            Assert.Equal(Vector3.one, Barrier.transform.localScale);
            // The body sits at the origin, so a raised barrier stands at half height, Distance
            // ahead.
            Assert.Equal(new Vector3(0, BrigitteController.Height / 2, BrigitteController.Distance), Barrier.transform.position);
            Assert.Equal(Vector3.forward, Barrier.transform.forward);
            Enforcer.IsDefaultShieldEnabled = false;
            // After lowering, the barrier is still shown at 0.07 s and hidden by 0.14 s.
            Frames(0.07f);
            Assert.True(Shows);
            Frames(0.07f);
            Assert.False(Shows);
        }

        [Fact]
        public void BlockedHitRipplesOnTheFaceAndAbsorbedOneDoesNot()
        {
            Raise();
            // The absorbed variant adds no ripple; the plain one adds exactly one, drawn 0.02 in
            // front of the bulge.
            Blocked("EnforcerDamageBlockedAbsorbedVariant", new Vector3(0, 1, 2));
            Assert.Empty(Ripples);
            Blocked("EnforcerDamageBlocked", new Vector3(0, 1, 3));
            var ripple = Assert.Single(Ripples);
            Assert.Equal(BrigitteController.Bulge + 0.02f, ripple.localPosition.z, 4);
        }

        [Fact]
        public void KineticShieldTakesTheBarrierLookWhileTheSkinIsWorn()
        {
            var kinetic = model.transform.Find("KineticChargeShieldModel");
            Assert.Equal("BrigitteBarrier", kinetic.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(new[] { "matBrigitteBarrierBig", "matBrigitteBarrierBigCells" },
                kinetic.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));
            // Switching to the default skin restores the kinetic shield's own mesh and material
            // after one frame.
            skins.ApplySkin(0);
            UnityEngine.Time.Frame(0.01f);
            Assert.Equal("KineticChargeShield", kinetic.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal("matEnfKineticShield", kinetic.GetComponent<MeshRenderer>().sharedMaterial.name);
        }

        [Fact]
        public void FailedSetupIsLoggedAndTheLoadedSkinKeepsWorking()
        {
            var count = skins.skins.Length;
            // Removing the body key makes the second setup throw, and the key is put back before
            // the next attempt.
            Addressables.assets.Remove(EnforcerContent.BodyKey);
            var log = Logged(() => new GameObject("Manager").AddComponent<BrigitteEnforcerPlugin>());
            Assert.Contains("[Error:BrigitteEnforcer] Failed to add Brigitte skin: System.Exception: Missing addressable", log);
            Addressables.assets[EnforcerContent.BodyKey] = body;
            var lights = model.transform.Find("ShoulderLights").gameObject;
            // The child is renamed only for the third setup and named back before any assertion,
            // so later tests find it.
            lights.name = "Gone";
            log = Logged(() => new GameObject("Manager").AddComponent<BrigitteEnforcerPlugin>());
            lights.name = "ShoulderLights";
            Assert.Contains("Failed to add Brigitte skin: System.Exception: Renderer not found: ShoulderLights", log);
            // Neither failed attempt adds a skin or a second controller, and the skin from the
            // first load still ripples.
            Assert.Equal(count, skins.skins.Length);
            Assert.Single(model.GetComponents<BrigitteController>());
            Raise();
            Blocked("EnforcerDamageBlocked", new Vector3(0, 1, 2));
            Assert.Single(Ripples);
        }

        [Fact]
        public void ShieldStatesDeathAndForceUpDecideTheBarrier()
        {
            // Calling the constructor resets the shared static state, then the setup runs and 0.2
            // s passes before the barrier is read.
            bool ShowsWith(Action setup)
            {
                new JobTests();
                setup();
                Frames(0.2f);
                return Shows;
            }
            // Deactivating and the default not-shielded state hide the barrier, a plain state
            // shows it, death hides it even with the shield enabled, and forceUp shows it.
            Assert.False(ShowsWith(() => Shield.state = new ProtectAndServeDeactivate()));
            Assert.False(ShowsWith(() => { }));
            Assert.True(ShowsWith(() => Shield.state = new EntityState()));
            Assert.False(ShowsWith(() =>
            {
                Enforcer.IsDefaultShieldEnabled = true;
                body.GetComponent<HealthComponent>().alive = false;
            }));
            Assert.True(ShowsWith(() => model.GetComponent<BrigitteController>().forceUp = true));
        }

        [Fact]
        public void PitchStaysWithinMaxPitch()
        {
            Raise();
            // Aims, runs one frame and returns the barrier's elevation in degrees, rounded to
            // three places.
            float Pitch(Vector3 aim)
            {
                Aim(aim.normalized);
                UnityEngine.Time.Frame(0.01f);
                return (float)Math.Round(Mathf.Asin(Barrier.transform.forward.y) * Mathf.Rad2Deg, 3);
            }
            // A 45 degree aim up and down, and straight down, are clamped to MaxPitch, while a 10
            // degree aim comes through unchanged.
            Assert.Equal(BrigitteController.MaxPitch, Pitch(new Vector3(0, 1, 1)));
            Assert.Equal(-BrigitteController.MaxPitch, Pitch(new Vector3(1, -1, 0)));
            Assert.Equal(-BrigitteController.MaxPitch, Pitch(Vector3.up * -1));
            Assert.Equal(10, Pitch(new Vector3(0, (float)Math.Tan(10 * Mathf.Deg2Rad), 1)));
        }

        [Fact]
        public void RipplesAreCappedAtSixAndGoWithTimeOrTheBarrier()
        {
            Raise();
            // Seven hits spread from x = -0.6 to 0.6 in 0.2 steps; with a cap of six, the first
            // one, at -0.6, is the one dropped.
            for (var i = 0; i < 7; i++)
                Blocked("EnforcerDamageBlocked", new Vector3(i * 0.2f - 0.6f, 1, 3));
            Assert.Equal(6, Ripples.Length);
            Assert.DoesNotContain(Ripples, r => r.localPosition.x < -0.5f);
            // Ripples last past 0.4 s and are gone by 0.46 s.
            Frames(0.4f);
            Assert.Equal(6, Ripples.Length);
            Frames(0.06f);
            Assert.Empty(Ripples);
            // A ripple also goes when the barrier closes, and none appears once the default skin
            // is worn.
            Blocked("EnforcerDamageBlocked", new Vector3(0, 1, 2));
            Enforcer.IsDefaultShieldEnabled = false;
            Frames(0.14f);
            Assert.Empty(Ripples);
            skins.ApplySkin(0);
            Blocked("EnforcerDamageBlocked", new Vector3(0, 1, 2));
            Assert.Empty(Ripples);
        }

        [Fact]
        public void BarrierFollowsTheModel()
        {
            Raise();
            // Deactivating the model removes the barrier and reactivating it brings it back shown.
            model.SetActive(false);
            Assert.Null(Barrier);
            model.SetActive(true);
            Assert.True(Shows);
            var barrier = Barrier;
            var panel = barrier.transform.Find("Field").GetComponent<MeshFilter>().sharedMesh;
            skins.ApplySkin(0);
            UnityEngine.Time.Frame(0.01f);
            // Unity's overloaded equality reports destroyed objects as null; switching skins
            // destroys both the barrier and its field mesh.
            Assert.True(barrier == null);
            Assert.True(panel == null);
            new JobTests();
            Raise();
            barrier = Barrier;
            // This test runs last, so destroying the shared model is safe; the barrier goes with
            // it.
            UnityEngine.Object.Destroy(model);
            Assert.True(barrier == null);
        }
    }
}
