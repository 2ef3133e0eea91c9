// Stand-in for the game's application, run, masters, players, profiles, console and pickups: only what this plug-in calls, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using RoR2.ConVar;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    /// <summary>The game's start: the console, the content load, the title screen; a run with one local player hosting.</summary>
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;
        public static bool loaded => ContentManager.loaded;

        /// <summary>Creates the application object and the console, then loads content and shows the main menu over the next frames.</summary>
        public static RoR2Application Boot()
        {
            if (instance) return instance;
            var go = new GameObject("Application");
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<RoR2Application>();
            go.AddComponent<Console>();
            LocalUserManager.AddUser();
            instance.StartCoroutine(instance.Start2());
            return instance;
        }
        IEnumerator Start2()
        {
            yield return ContentManager.LoadContent();
            UI.MainMenu.MainMenuController.Show();
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        [NonSerialized] GameObject bodyInstance;
        [NonSerialized] public uint money;
        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public float level => Run.instance ? Run.instance.level : 1f;
        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstance;

        /// <summary>Makes the body from bodyPrefab at the place given, on this master's team, with skin and loadout choices.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation, uint skinIndex = 0, Dictionary<string, int> variants = null)
        {
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            body.master = this; body.skinIndex = skinIndex;
            go.GetComponent<TeamComponent>().teamIndex = teamIndex;
            if (variants != null)
                foreach (var slot in go.GetComponents<GenericSkill>())
                    if (variants.TryGetValue(slot.skillName, out var i) && slot.skillFamily && i < slot.skillFamily.variants.Length) slot.SetBaseSkill(slot.skillFamily.variants[i].skillDef);
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            var skins = model ? model.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skinIndex);
            bodyInstance = go;
            body.RecalculateStats();
            return body;
        }
        /// <summary>
        /// Empty in this stub, so a body's death changes nothing on its master. In the game the
        /// master handles the death, for instance by consuming a revive item.
        /// </summary>
        internal void OnBodyDeath(CharacterBody body) { }
    }

    /// <summary>Turns the local player's keys into the body's input: WASD to move, mouse buttons, Shift, R, Space, Ctrl and Q for the skills, jump, sprint and equipment.</summary>
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        [NonSerialized] public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        void FixedUpdate()
        {
            var body = master ? master.GetBody() : null;
            if (!body || !body.inputBank || networkUser == null || networkUser.localUser == null) return;
            var input = body.inputBank;
            var rig = networkUser.localUser.cameraRigController;
            var aim = rig ? rig.aimDirection : input.aimDirection;
            input.aimDirection = aim;
            var flat = new Vector3(aim.x, 0f, aim.z).sqrMagnitude > 1e-6f ? new Vector3(aim.x, 0f, aim.z).normalized : Vector3.forward;
            var right = Vector3.Cross(Vector3.up, flat);
            var move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += flat;
            if (Input.GetKey(KeyCode.S)) move -= flat;
            if (Input.GetKey(KeyCode.D)) move += right;
            if (Input.GetKey(KeyCode.A)) move -= right;
            input.moveVector = Vector3.ClampMagnitude(move, 1f);
            // The keys are fixed here. The game reads these inputs through its rebindable input
            // bindings rather than by polling KeyCodes.
            input.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            input.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            input.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            input.skill4.PushState(Input.GetKey(KeyCode.R));
            input.jump.PushState(Input.GetKey(KeyCode.Space));
            input.sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            input.activateEquipment.PushState(Input.GetKey(KeyCode.Q));
            input.interact.PushState(Input.GetKey(KeyCode.E));
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList => instances;
        public Camera sceneCam;
        [NonSerialized] public LocalUser localUserViewer;
        [NonSerialized] public Vector3 aimDirection = Vector3.forward;
        [NonSerialized] public GameObject target;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        /// <summary>Follows the target from behind along the aim.</summary>
        void LateUpdate()
        {
            if (!target || !sceneCam) return;
            sceneCam.transform.position = target.transform.position + Vector3.up * 2f - aimDirection * 5f;
            sceneCam.transform.rotation = Quaternion.LookRotation(aimDirection);
        }
    }

    public class UserProfile
    {
        public string name = "Player";
        public string survivorPreference = "Commando";
        public readonly Loadout loadout = new Loadout();
        /// <summary>
        /// Returns true only for a null unlockable, so every actual unlock reads as locked, and
        /// HasSurvivorUnlocked is false for any survivor that has an unlockableDef. The game checks
        /// the def against the profile's earned unlocks.
        /// </summary>
        public bool HasUnlockable(UnlockableDef unlockableDef) => !unlockableDef;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HasSurvivorUnlocked(SurvivorIndex survivorIndex)
        {
            var def = SurvivorCatalog.GetSurvivorDef(survivorIndex);
            return def && HasUnlockable(def.unlockableDef);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SurvivorDef GetSurvivorPreference() => SurvivorCatalog.allSurvivorDefs.FirstOrDefault(s => s.cachedName == survivorPreference) ?? SurvivorCatalog.defaultSurvivor;
        public void SetSurvivorPreference(SurvivorDef survivorDef) { if (survivorDef) survivorPreference = survivorDef.cachedName; }
    }

    public class LocalUser
    {
        public UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser;
        public UI.MPEventSystem eventSystem;
        public CameraRigController cameraRigController;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;
        /// <summary>Signs in the one local player: a network user for it and its event system.</summary>
        internal static LocalUser AddUser()
        {
            var user = new LocalUser();
            users.Add(user);
            var go = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var networkUser = go.AddComponent<NetworkUser>();
            networkUser.localUser = user; networkUser.isLocalPlayer = true; networkUser.userName = user.userProfile.name;
            user.currentNetworkUser = networkUser;
            var events = new GameObject("MPEventSystem");
            UnityEngine.Object.DontDestroyOnLoad(events);
            user.eventSystem = events.AddComponent<UI.MPEventSystem>();
            UnityEngine.EventSystems.EventSystem.current = user.eventSystem;
            return user;
        }
    }

    public class NetworkUser : UnityEngine.Networking.NetworkBehaviour
    {
        [NonSerialized] public LocalUser localUser;
        [NonSerialized] public string userName = "";
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public BodyIndex bodyIndexPreference = BodyIndex.None;
        /// <summary>The survivor this player picked in the lobby.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSurvivorPreferenceClient(SurvivorDef survivorDef)
        {
            if (!survivorDef || !survivorDef.bodyPrefab) return;
            bodyIndexPreference = BodyCatalog.FindBodyIndex(survivorDef.bodyPrefab.name);
            localUser?.userProfile.SetSurvivorPreference(survivorDef);
        }
        public SurvivorDef GetSurvivorPreference() => SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(bodyIndexPreference));
    }

    /// <summary>The current run: its scene objects, the local player's master, body, camera and HUD; monsters spawned into it.</summary>
    public class Run : MonoBehaviour
    {
        public static Run instance;
        [NonSerialized] public float level = 1f;
        [NonSerialized] public GameObject sceneRoot;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        void OnDestroy() { if (sceneRoot) DestroyImmediate(sceneRoot); }

        /// <summary>Starts a run as the lobby does: each local player gets the survivor of its network user's preference.</summary>
        public static Run Begin()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var preference = user.currentNetworkUser.GetSurvivorPreference() ?? SurvivorCatalog.defaultSurvivor;
            return Begin(preference.bodyPrefab, user.userProfile.loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(preference.bodyPrefab.name)));
        }

        /// <summary>Starts a run with the local player in the given body (skin and loadout variants by slot name), as a test begins one.</summary>
        public static Run Begin(GameObject bodyPrefab, uint skinIndex = 0, Dictionary<string, int> variants = null)
        {
            End();
            UI.MainMenu.MainMenuController.Hide();
            var go = new GameObject("Run");
            var run = go.AddComponent<Run>();
            run.sceneRoot = new GameObject("SceneObjects");
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>().transform.SetParent(run.sceneRoot.transform);
            new GameObject("OrbManager").AddComponent<Orbs.OrbManager>().transform.SetParent(run.sceneRoot.transform);
            run.SpawnPlayer(bodyPrefab, skinIndex, variants);
            return run;
        }

        public static void End()
        {
            if (!instance) return;
            // Every character of the run goes with it.
            foreach (var body in FindObjectsOfType<CharacterBody>()) DestroyImmediate(body.gameObject);
            foreach (var master in FindObjectsOfType<CharacterMaster>()) DestroyImmediate(master.gameObject);
            foreach (var hud in HUD.readOnlyInstanceList.ToArray()) if (hud) DestroyImmediate(hud.gameObject);
            DestroyImmediate(instance.gameObject);
            instance = null;
            UI.MainMenu.MainMenuController.Show();
        }

        CharacterBody SpawnPlayer(GameObject bodyPrefab, uint skinIndex, Dictionary<string, int> variants)
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var masterObject = Instantiate(MasterCatalog.FindMasterPrefab("PlayerMaster"));
            masterObject.transform.SetParent(sceneRoot.transform);
            var master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = TeamIndex.Player;
            master.playerCharacterMasterController.networkUser = user.currentNetworkUser;
            user.currentNetworkUser.master = master;
            var body = master.SpawnBody(Vector3.zero, Quaternion.identity, skinIndex, variants);
            var cameraObject = new GameObject("CameraRig");
            cameraObject.transform.SetParent(sceneRoot.transform);
            var rig = cameraObject.AddComponent<CameraRigController>();
            var sceneCam = new GameObject("SceneCamera", typeof(Camera)) { tag = "MainCamera" };
            sceneCam.transform.SetParent(cameraObject.transform);
            rig.sceneCam = sceneCam.GetComponent<Camera>();
            rig.localUserViewer = user; rig.target = body.gameObject;
            user.cameraRigController = rig;
            HUD.Create(master);
            return body;
        }

        /// <summary>Spawns a monster of the given body at the place given, on the monster team; it bites enemies within reach.</summary>
        public CharacterBody SpawnMonster(string bodyName, Vector3 position) => Spawn(bodyName, position, TeamIndex.Monster);
        /// <summary>Spawns an AI ally of the given body at the place given, on the player team; it bites enemies within reach.</summary>
        public CharacterBody SpawnAlly(string bodyName, Vector3 position) => Spawn(bodyName, position, TeamIndex.Player);
        CharacterBody Spawn(string bodyName, Vector3 position, TeamIndex team)
        {
            var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            if (!bodyPrefab) return null;
            var masterPrefab = MasterCatalog.masters.FirstOrDefault(m => m.GetComponent<CharacterMaster>().bodyPrefab == bodyPrefab && !m.GetComponent<PlayerCharacterMasterController>())
                ?? MasterCatalog.FindMasterPrefab("CommandoMonsterMaster");
            var masterObject = Instantiate(masterPrefab);
            masterObject.transform.SetParent(sceneRoot.transform);
            var master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = team;
            var body = master.SpawnBody(position, Quaternion.LookRotation(-position.normalized == Vector3.zero ? Vector3.back : -new Vector3(position.x, 0, position.z).normalized));
            body.gameObject.AddComponent<Bite>();
            return body;
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo { public PickupIndex pickupIndex; public Vector3 position; }
        [NonSerialized] public PickupIndex pickupIndex = PickupIndex.none;
        static readonly List<GenericPickupController> instances = new List<GenericPickupController>();
        public static IReadOnlyList<GenericPickupController> readOnlyInstancesList => instances;
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        /// <summary>Puts a pickup of the item in the world.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            // This pickup is a bare object with no model, collider or network spawn. The game
            // instantiates its pickup prefab and spawns it for clients.
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position;
            var pickup = go.AddComponent<GenericPickupController>();
            pickup.pickupIndex = createPickupInfo.pickupIndex;
            return pickup;
        }
    }

    public static class PickupDropletController
    {
        /// <summary>A droplet lands at once: it becomes a pickup where it was thrown.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
            => GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickupIndex = pickupIndex, position = position });
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            pickupInfo.position = position;
            GenericPickupController.CreatePickup(pickupInfo);
        }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public int Count => userArgs?.Count ?? 0;
        public string this[int i] => userArgs[i];
        public CharacterMaster senderMaster => sender ? sender.master : null;
    }

    /// <summary>The game's console: commands by name, convars by name, and the lines players submit.</summary>
    public class Console : MonoBehaviour
    {
        public static Console instance;
        public delegate void ConCommandDelegate(ConCommandArgs args);
        class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }
        readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();
        readonly Dictionary<string, BaseConVar> allConVars = new Dictionary<string, BaseConVar>();

        void Awake()
        {
            instance = this;
            // Only these five archived convars and help are registered. The game's console
            // collects the convars and commands it finds across its code by reflection.
            foreach (var (name, value) in new[] { ("volume_master", "100"), ("volume_sfx", "100"), ("volume_msx", "100"), ("exp_and_money_effects", "1"), ("screen_shake_scale", "1") })
                RegisterConVarInternal(new StringConVar(name, ConVarFlags.Archive, value, name));
            concommandCatalog["help"] = new ConCommand { action = a => Log(string.Join("\n", concommandCatalog.Keys.OrderBy(k => k))), helpText = "Lists the commands." };
        }
        void OnDestroy() { if (instance == this) instance = null; }

        void RegisterConVarInternal(BaseConVar conVar)
        {
            if (conVar != null) allConVars[conVar.name] = conVar;
        }
        public BaseConVar FindConVar(string name) => allConVars.TryGetValue(name, out var c) ? c : null;
        internal static void Log(string text) => System.Console.WriteLine(text);

        /// <summary>Runs a command line: a registered command gets its arguments; a convar is set by one argument or printed by none.</summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // recordSubmit is ignored here. In the game, a true value adds the line to the
            // console's submit history.
            var parts = (cmd ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            var name = parts[0].ToLowerInvariant();
            var args = parts.Skip(1).ToList();
            if (concommandCatalog.TryGetValue(name, out var command)) command.action(new ConCommandArgs { userArgs = args, sender = sender });
            else if (allConVars.TryGetValue(name, out var convar))
            {
                if (args.Count > 0) convar.SetString(string.Join(" ", args));
                Log(name + " = " + convar.GetString());
            }
            else Log("\"" + name + "\" is not a recognized ConCommand or ConVar.");
        }
    }
}

namespace RoR2
{
    [Flags] public enum ConVarFlags { None = 0, ExecuteOnServer = 1, Archive = 16 }
}

namespace RoR2.ConVar
{
    public abstract class BaseConVar
    {
        public string name;
        /// <summary>
        /// The flags, default value and help text are dropped here, while the game's convar keeps
        /// its flags and help text.
        /// </summary>
        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText) { this.name = name; }
        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public class StringConVar : BaseConVar
    {
        string value;
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { value = defaultValue; }
        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
    }
}
