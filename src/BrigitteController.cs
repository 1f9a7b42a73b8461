/*
 * Keeps a barrier in front of an Enforcer model that wears the registered skin. Each LateUpdate
 * checks the skin, reskins the kinetic shield model once, creates the barrier the first time the
 * shield is raised, places it along the aim and ticks its deploy animation. Turning the skin off
 * destroys the barrier and undoes the reskin. BarrierHits finds the controller through Of and
 * passes blocked hits to OnBlocked.
 */
using EntityStates.Enforcer;
using RoR2;
using UnityEngine;

namespace BrigitteEnforcer
{
    // Lives on the model: while the skin is active, shows the barrier in
    // front of the body whenever the shield is raised and points it along
    // the aim.
    [DefaultExecutionOrder(10000)]
    public class BrigitteController : MonoBehaviour
    {
        /// <summary>
        /// Set by the plugin once the skin exists; while it is unset, SkinActive is false.
        /// </summary>
        internal static SkinDef skin;

        ModelSkinController skinController;
        CharacterModel characterModel;
        EnforcerSurvivorController enforcer;
        EntityStateMachine shieldMachine;
        Barrier barrier;
        MeshRenderer kineticModel;
        /// <summary>
        /// Undo action from Barrier.Reskin; non-null means the kinetic model currently wears the
        /// barrier look.
        /// </summary>
        System.Action restoreKinetic;
        /// <summary>
        /// When set, ShieldRaised reports up in every case, even for a dead body.
        /// </summary>
        public bool forceUp;

        /// <summary>
        /// Width and Bulge are read only when the barrier is created; Height, Distance and
        /// ChestHeight are also read every frame for placement.
        /// </summary>
        public static float Width = 3.3f;
        public static float Height = 2.35f;
        public static float Bulge = 0.35f;
        public static float Distance = 1.4f;
        public static float ChestHeight = 1.25f;
        public static float MaxPitch = 30;       // panel tracks the aim in both directions

        /// <summary>
        /// Follows body, model locator and model transform to the controller; returns null for any
        /// missing link or for a model not wearing this skin.
        /// </summary>
        public static BrigitteController Of(GameObject bodyObject)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            var model = (body && body.modelLocator) ? body.modelLocator.modelTransform : null;
            var controller = model ? model.GetComponent<BrigitteController>() : null;
            return controller && controller.SkinActive ? controller : null;
        }

        void Awake()
        {
            skinController = GetComponent<ModelSkinController>();
            characterModel = GetComponent<CharacterModel>();
            // Searches inactive children too; if several match, the last one found wins.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "KineticChargeShieldModel")
                    kineticModel = t.GetComponent<MeshRenderer>();
        }

        public bool SkinActive
        {
            get
            {
                if (!skinController || !skin)
                    return false;
                var i = skinController.currentSkinIndex;
                // Bounds-checked because the skin index can fall outside the skins array.
                return i >= 0 && i < skinController.skins.Length && skinController.skins[i] == skin;
            }
        }

        // Up while the default shield is on, or while the shield state
        // machine is in any shielded state.
        bool ShieldRaised()
        {
            if (forceUp)
                return true;
            var body = characterModel ? characterModel.body : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                return false;
            // Cached on first use and looked up again while still missing.
            if (!enforcer)
                enforcer = body.GetComponent<EnforcerSurvivorController>();
            if (!shieldMachine)
                shieldMachine = EntityStateMachine.FindByCustomName(body.gameObject, "Shield");
            if (enforcer && enforcer.IsDefaultShieldEnabled)
                return true;
            var state = shieldMachine ? shieldMachine.state : null;
            // Any state of the Shield machine other than these two counts as raised.
            return state != null && !(state is NotInShieldedState) && !(state is ProtectAndServeDeactivate);
        }

        void LateUpdate()
        {
            if (!SkinActive)
            {
                if (barrier)
                {
                    Destroy(barrier.gameObject);
                    barrier = null;
                }
                restoreKinetic?.Invoke();
                restoreKinetic = null;
                return;
            }
            // The kinetic shield model gets the barrier look too.
            if (kineticModel && restoreKinetic == null)
                restoreKinetic = Barrier.Reskin(kineticModel, 4.03f, 2.3f, 0.06f);
            var raised = ShieldRaised();
            // Created only when first needed; after that it stays, and Tick animates it open and
            // closed.
            if (!barrier)
            {
                if (!raised)
                    return;
                barrier = Barrier.Create("BrigitteBarrierShield",
                    Width, Height, Bulge);
            }
            var cb = characterModel ? characterModel.body : null;
            var aim = (cb && cb.inputBank) ? cb.inputBank.aimDirection : transform.forward;
            // The barrier faces the aim direction, pitched within MaxPitch.
            var face = new Vector3(aim.x, 0, aim.z);
            if (face.sqrMagnitude < 0.0001f)
                face = transform.forward;
            // Pitch is the aim's elevation in degrees, clamped: an aim with a normalized y of 0.5
            // gives asin(0.5) = 30°, right at the limit.
            var pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg,
                -MaxPitch, MaxPitch);
            // A negative X rotation tilts the forward axis upward, so aiming up tilts the panel
            // up.
            var rot = Quaternion.LookRotation(face.normalized) * Quaternion.Euler(-pitch, 0, 0);
            // Rotate around the chest; when level, the panel's bottom edge
            // rests at the feet.
            var chest = transform.position + Vector3.up * ChestHeight;
            barrier.transform.SetPositionAndRotation(
                chest + rot * new Vector3(0, Height / 2 - ChestHeight, Distance), rot);
            barrier.Tick(raised, Time.deltaTime);
        }

        // Called by BarrierHits when the shield blocked a hit.
        public void OnBlocked(Vector3 position, bool kinetic)
        {
            // Kinetic (absorbed) blocks leave the barrier without a ripple.
            if (!kinetic && barrier)
                barrier.Hit(position);
        }

        void OnDisable()
        {
            // The barrier is a separate root object, not a child of the model, so it has to be
            // hidden and shown by hand.
            if (barrier)
                barrier.gameObject.SetActive(false);
        }

        void OnEnable()
        {
            if (barrier)
                barrier.gameObject.SetActive(true);
        }

        void OnDestroy()
        {
            // Destroyed by hand for the same reason, and the kinetic reskin is undone.
            if (barrier)
                Destroy(barrier.gameObject);
            restoreKinetic?.Invoke();
        }
    }
}
