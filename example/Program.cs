/*
 * Drives the Seven plug-in from a console, standing in for the BepInEx loader and the game's
 * start-up. Main builds one persistent manager object and attaches the R2API modules, an optional
 * ItemShare plug-in and each plug-in type in Seven.dll whose hard dependencies are registered. It
 * then boots the game and waits for it to load. Each line read from standard input goes to
 * Command, which acts through the game's UI and run objects or forwards the line to the game
 * console, and one frame runs after each. Find, Path and Click simulate pointer input by object
 * name, and Show prints visible text, settings rows and the local body's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Console = System.Console;

/// <summary>
/// The start: does what BepInEx and the game do for the plug-in (load Seven.dll, check its hard
/// dependencies, add it to a manager object, load content, show the main menu), then runs frames
/// and reads player commands from standard input until it ends.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        var folder = AppContext.BaseDirectory;
        // Config lives under the working directory, while Seven.dll is loaded from the
        // executable's folder, so the two can differ.
        Paths.ConfigPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        var manager = new GameObject("BepInEx_Manager");
        // DontDestroyOnLoad keeps the manager and every plug-in on it alive through scene loads;
        // it is destroyed only at the end of Main.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // R2API's modules are plug-ins too: they load first, so others can depend on them.
        manager.AddComponent<R2API.PrefabPlugin>();
        manager.AddComponent<R2API.LanguagePlugin>();
        // Other plug-ins the player installed, named in the start's arguments: only the ItemShare stand-in.
        if (args.Contains("ItemShare", StringComparer.OrdinalIgnoreCase)) { Console.WriteLine("Loading [ItemShare 1.0.0]"); manager.AddComponent<ItemShare.ItemSharePlugin>(); }
        // Only types that derive from BaseUnityPlugin and carry a BepInPlugin attribute count;
        // with none, a notice prints and the game still boots.
        var plugins = Assembly.LoadFrom(System.IO.Path.Combine(folder, "Seven.dll")).GetTypes()
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
        if (plugins.Length == 0) Console.WriteLine("No plug-in found in Seven.dll.");
        foreach (var type in plugins)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            // A dependency counts as missing when it is flagged hard and its GUID is not yet a key
            // of Chainloader.PluginInfos; soft dependencies never block loading, and a skipped
            // plug-in does not stop the rest.
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToArray();
            if (missing.Length > 0) { Console.WriteLine($"Could not load [{meta.Name} {meta.Version}]: missing {string.Join(", ", missing)}."); continue; }
            Console.WriteLine($"Loading [{meta.Name} {meta.Version}]");
            // Adding the component runs the plug-in's Awake at once, in the order GetTypes
            // returned the types.
            manager.AddComponent(type);
        }
        RoR2Application.Boot();
        // Loading is polled for at most 600 frames; if it is still unfinished the program carries
        // on anyway, and ten more frames run regardless.
        for (int i = 0; i < 600 && !RoR2Application.loaded; i++) Engine.Frame();
        Engine.Frames(10);
        Console.WriteLine("Main menu. Type 'help' for commands.");
        string line;
        bool quit = false;
        // The quit command calls Application.Quit, which raises this event; the loop then ends
        // after the current command, as it also does when ReadLine returns null at the end of
        // input.
        Application.quitting += () => quit = true;
        while (!quit && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Lines starting with # are skipped, so scripted input can hold notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // A failing command, such as an unknown key name or a missing argument, prints its
            // message after "! " and the loop goes on; a frame still runs after it.
            try { Command(line); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
            Engine.Frame();
        }
        // DestroyImmediate removes the manager at once, so plug-in components get their OnDestroy
        // before the program returns.
        UnityEngine.Object.DestroyImmediate(manager);
        Console.WriteLine("Bye.");
        return 0;
    }

    /// <summary>
    /// Printed verbatim by help; the commands listed here match the cases in Command.
    /// </summary>
    const string Help = @"Commands:
  wait <seconds>             run the game for that long
  press <key>                press a key for one frame (Unity KeyCode names: B, Q, R, Space, LeftShift, Mouse0, Escape...)
  hold <key> / release <key> hold a key down / let it go
  aim <x> <y> <z> | aim enemy  point the camera
  lobby / pick <survivor>    open character select / click a survivor's icon
  skin <index>               pick the picked survivor's skin in the loadout (0 = default)
  run                        start a run with the picked survivor (the Ready button)
  spawn <body> [metres]      spawn a monster (e.g. LemurianBody) ahead of the player
  ally <body> [metres]       spawn an ally (e.g. CommandoBody) ahead of the player
  click <object> / rightclick <object> / hover <object>   click or hover a UI object by name
  type <object> <text>       type into an input field (and submit it)
  share <item>               share a held item as ItemShare does (start with the argument ItemShare)
  settings / closesettings   open or close the settings panel
  menu                       end the run and go back to the main menu
  show                       print what the screen holds
  quit                       end
Anything else goes to the game's console (e.g. deadlock_store_buy extra_health, voice_acting_volume 50).";

    static void Command(string line)
    {
        // The line arrives trimmed, so the first space ends the command word: "spawn LemurianBody
        // 12" gives parts {spawn, LemurianBody, 12} and rest "LemurianBody 12".
        var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var rest = parts.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
        var user = LocalUserManager.GetFirstLocalUser();
        switch (parts[0].ToLowerInvariant())
        {
            case "help": Console.WriteLine(Help); break;
            case "quit": Application.Quit(); break;
            case "wait": Engine.Seconds(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "press": Input.Press(Key(rest)); break;
            case "hold": Input.Hold(Key(rest)); break;
            case "release": Input.Release(Key(rest)); break;
            case "aim": Aim(user, parts); break;
            case "lobby": CharacterSelectController.Show(); break;
            case "pick":
                CharacterSelectController.Show();
                // A frame runs between showing character select and clicking, so the icons it
                // creates exist when Click searches by name.
                Engine.Frame();
                Click("SurvivorIcon (" + rest + ")", PointerEventData.InputButton.Left);
                Console.WriteLine("Picked: " + (user.currentNetworkUser.GetSurvivorPreference()?.cachedName ?? "none"));
                break;
            // The skin goes into the loadout for the body the network user prefers; uint.Parse
            // throws on a negative index and Main reports it.
            case "skin": user.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(user.currentNetworkUser.bodyIndexPreference, uint.Parse(rest)); break;
            case "run":
                Run.Begin();
                Console.WriteLine("Run started as " + user.cachedBody?.GetDisplayName() + ".");
                break;
            case "spawn":
            case "ally":
                // Both commands need a live run and a local body; the distance defaults to 8
                // metres.
                if (!Run.instance || !user.cachedBody) { Console.WriteLine("No run."); break; }
                float distance = parts.Length > 2 ? float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) : 8f;
                // Flat drops the vertical part of the aim: aiming (3, 4, 0) becomes (1, 0, 0), so
                // the default 8 metres puts the body 8 along x from the player.
                var at = user.cachedBody.transform.position + Flat(user.cameraRigController.aimDirection) * distance;
                bool ally = parts[0].ToLowerInvariant() == "ally";
                var spawned = ally ? Run.instance.SpawnAlly(parts[1], at) : Run.instance.SpawnMonster(parts[1], at);
                // A null result from SpawnAlly or SpawnMonster is reported as an unknown body
                // name.
                Console.WriteLine(spawned ? (ally ? "Ally " : "Spawned ") + spawned.GetDisplayName() + " at " + at + "." : "No body named " + parts[1] + ".");
                break;
            case "click": Click(rest, PointerEventData.InputButton.Left); break;
            case "rightclick": Click(rest, PointerEventData.InputButton.Right); break;
            case "hover":
                // As the input module does: the pointer leaves what it was over, then enters the new object and its parents.
                var target = Find(rest);
                // With no earlier hover only enter events fire; with no target only exits fire and
                // hovered becomes null. Each object gets its own event data.
                for (var t = hovered ? hovered.transform : null; t; t = t.parent) ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
                for (var t = target ? target.transform : null; t; t = t.parent) ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                hovered = target;
                break;
            case "type":
                // The named object may sit inside the field, so the search climbs to the nearest
                // TMP_InputField parent.
                var field = Find(parts[1])?.GetComponentInParent<TMP_InputField>();
                if (!field) { Console.WriteLine("No input field named " + parts[1] + "."); break; }
                // The text is whatever follows the object name, inner spaces kept; with none, the
                // field is cleared and an empty string is still submitted.
                field.text = parts.Length > 2 ? line.Substring(line.IndexOf(parts[1]) + parts[1].Length).Trim() : "";
                field.onSubmit.Invoke(field.text);
                break;
            case "share": ItemShare.ItemSharePlugin.Share(user.cachedBody, ItemCatalog.FindItemIndex(rest)); break;
            case "settings": SettingsPanelController.Open(); break;
            case "closesettings": SettingsPanelController.Close(); break;
            case "menu": Run.End(); break;
            case "show": Show(user); break;
            default:
                // Without a console instance the line is dropped silently.
                if (RoR2.Console.instance) RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, line);
                break;
        }
    }

    /// <summary>
    /// The object the last hover entered, kept across commands so the next hover knows where to
    /// send exit events.
    /// </summary>
    static GameObject hovered;

    /// <summary>
    /// Case-insensitive, so "space" works like "Space"; an unknown name throws and Main reports it.
    /// </summary>
    static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    /// <summary>
    /// A near-vertical vector (squared length under 1e-6 after flattening) falls back to forward
    /// instead of being normalized.
    /// </summary>
    static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }

    static void Aim(LocalUser user, string[] parts)
    {
        var rig = user.cameraRigController;
        if (!rig || !user.cachedBody) { Console.WriteLine("No run."); return; }
        // The living monster hurtbox nearest the aim origin by squared distance wins; with none,
        // the aim stays unchanged and is still printed.
        if (parts.Length > 1 && parts[1] == "enemy")
        {
            var from = user.cachedBody.inputBank.aimOrigin;
            var enemy = HurtBox.readOnlyBullseyesList.Where(h => h && h.teamIndex == TeamIndex.Monster && h.healthComponent.alive)
                .OrderBy(h => (h.transform.position - from).sqrMagnitude).FirstOrDefault();
            if (enemy) rig.aimDirection = (enemy.transform.position - from).normalized;
        }
        else rig.aimDirection = new Vector3(F(parts[1]), F(parts[2]), F(parts[3])).normalized;
        Console.WriteLine("Aim " + rig.aimDirection + ".");
    }
    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>An active UI object by name or by the end of its path, the topmost first.</summary>
    static GameObject Find(string name)
        => UnityEngine.Object.FindObjectsOfType<RectTransform>().Select(r => r.gameObject)
            .Where(g => g.name == name || Path(g.transform).EndsWith("/" + name))
            .OrderByDescending(g => g.GetComponentInParent<Canvas>()?.sortingOrder ?? 0).FirstOrDefault();

    static void Click(string name, PointerEventData.InputButton button)
    {
        var target = Find(name);
        if (!target) { Console.WriteLine("Nothing named " + name + " on screen."); return; }
        // One event data object serves both events and carries the chosen button; no pointer-up is
        // sent.
        var data = new PointerEventData(EventSystem.current) { button = button };
        // ExecuteHierarchy walks up from the target to the first object handling the event, so
        // naming a button's child label still clicks the button.
        ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
    }

    /// <summary>
    /// Names are joined from the scene root down, such as "Root/Panel/Button"; Find matches a name
    /// against the end of this.
    /// </summary>
    static string Path(Transform t) => t.parent ? Path(t.parent) + "/" + t.name : t.name;

    static void Show(LocalUser user)
    {
        // Texts faded out by a canvas group are not seen; the settings rows print as rows, in panel order.
        foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text)
                     && !t.GetComponentInParent<BaseSettingsControl>() && t.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0f)))
            Console.WriteLine("  [" + Path(text.transform) + "] " + text.text.Replace("\n", " | "));
        // Each settings control prints under the name of its nearest ancestor starting
        // "SettingsSubPanel, ", cut after those 18 characters, then its translated label, shown
        // value, setting name and current value.
        foreach (var control in UnityEngine.Object.FindObjectsOfType<SettingsPanelController>().SelectMany(p => p.GetComponentsInChildren<BaseSettingsControl>()))
            Console.WriteLine($"  setting {control.GetComponentsInParent<Transform>().First(t => t.name.StartsWith("SettingsSubPanel, ")).name.Substring(18)} / "
                + $"{Language.GetString(control.nameToken)}: {control.valueText?.text}  ({control.settingName} {control.GetCurrentValue()})");
        var body = user.cachedBody;
        // With no local body, as at the main menu, only the texts and settings rows print.
        if (!body) return;
        var hc = body.healthComponent;
        Console.WriteLine($"  body {body.name}: health {hc.health:0.#}/{hc.fullHealth:0.#}, shield {hc.shield:0.#}, barrier {hc.barrier:0.#}, position {body.transform.position}, level {body.level}" + (body.isSprinting ? ", sprinting" : ""));
        Console.WriteLine($"  stats damage {body.damage:0.##}, attack speed {body.attackSpeed:0.##}, crit {body.crit:0.#}%, armor {body.armor:0.#}, move speed {body.moveSpeed:0.##}, regen {body.regen:0.##}/s, jumps {body.maxJumpCount}");
        Buffs(body, "  buff ");
        foreach (var skill in body.GetComponents<GenericSkill>())
            Console.WriteLine($"  skill {skill.skillName}: {Language.GetString(skill.skillDef?.skillNameToken)} {skill.stock}/{skill.maxStock}" + (skill.cooldownRemaining > 0f ? $" ({skill.cooldownRemaining:0.0}s)" : ""));
        // Every item index in the catalog is checked, so only held items appear, in catalog order.
        for (int i = 0; i < ItemCatalog.itemCount; i++)
            if (body.inventory && body.inventory.GetItemCount((ItemIndex)i) > 0) Console.WriteLine("  item " + ItemCatalog.GetItemDef((ItemIndex)i).name + " x" + body.inventory.GetItemCount((ItemIndex)i));
        foreach (var machine in body.GetComponents<EntityStateMachine>())
            Console.WriteLine("  state " + machine.customName + ": " + machine.state?.GetType().Name);
        // One monster can own several hurtboxes, so they are reduced to distinct health
        // components; unlike aim enemy, dead ones are listed too.
        foreach (var monster in HurtBox.readOnlyBullseyesList.Where(h => h && h.teamIndex == TeamIndex.Monster).Select(h => h.healthComponent).Distinct())
        {
            Console.WriteLine($"  enemy {monster.name}: health {monster.health:0.#}/{monster.fullHealth:0.#} at {monster.transform.position}");
            Buffs(monster.body, "    buff ");
        }
        foreach (var pickup in GenericPickupController.readOnlyInstancesList)
            Console.WriteLine("  pickup " + pickup.pickupIndex + " at " + pickup.transform.position);
    }

    static void Buffs(CharacterBody body, string prefix)
    {
        // Scans the whole buff catalog and prints only buffs with a count above zero, each with
        // its stack count.
        for (int i = 0; i < BuffCatalog.buffCount; i++)
            if (body.GetBuffCount((BuffIndex)i) > 0) Console.WriteLine(prefix + BuffCatalog.GetBuffDef((BuffIndex)i).name + " x" + body.GetBuffCount((BuffIndex)i));
    }
}
