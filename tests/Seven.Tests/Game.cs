using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GalbeZa;
using RoR2;
using UnityEngine;
using System.Linq;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seven.Tests;

/// <summary>
/// The game as the start runs it: BepInEx adds the plug-in to its manager object, the game loads
/// its content and shows the main menu. Loaded once; each test begins its own run.
/// </summary>
public sealed class Game
{
    static bool loaded;
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "seven-tests-" + System.Environment.ProcessId);

    public Game()
    {
        if (loaded) return;
        loaded = true;
        Paths.ConfigPath = ConfigFolder;
        // A player who listed another survivor in EnabledSurvivors: Seven must stay included.
        Directory.CreateDirectory(ConfigFolder);
        File.WriteAllText(Path.Combine(ConfigFolder, SevenPlugin.Guid + ".cfg"), "[Curiosity Shop]\nEnabledSurvivors = HuntressBody\n");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<R2API.PrefabPlugin>();
        manager.AddComponent<R2API.LanguagePlugin>();
        // An item-sharing plug-in beside it, so the shop's ItemShare guard is on.
        manager.AddComponent<ItemShare.ItemSharePlugin>();
        manager.AddComponent<SevenPlugin>();
        RoR2Application.Boot();
        for (int i = 0; i < 600 && !RoR2Application.loaded; i++) Engine.Frame();
        Engine.Seconds(5f);
        // The placeholder art is blank: one coloured pixel on Seven's body lets a recolour show.
        var art = SevenAssets.Texture(GalbeZaelData.Load().parts[0].color);
        var pixels = art.GetPixels();
        pixels[0] = new Color(1f, 0.5f, 0.08f);
        art.SetPixels(pixels);
        art.Apply();
    }

    public static GameObject SevenPrefab => BodyCatalog.FindBodyPrefab("BrilavikSevenBody");

    /// <summary>A run begun behind the Deadlock check, with the local player in the given body.</summary>
    public static CharacterBody Play(GameObject bodyPrefab, uint skin = 0, Dictionary<string, int> variants = null)
    {
        Input.ReleaseAll();
        Run.Begin(bodyPrefab, skin, variants);
        Engine.Frames(3);
        return LocalUserManager.GetFirstLocalUser().cachedBody;
    }

    /// <summary>Seven as above; crits are rolled, so this Seven never crits unless a test raises its crit.</summary>
    public static CharacterBody PlaySeven(uint skin = 0, Dictionary<string, int> variants = null)
    {
        var body = Play(SevenPrefab, skin, variants);
        body.baseCrit = 0f;
        body.RecalculateStats();
        return body;
    }

    /// <summary>A Lemurian the given distance straight ahead of the player, with the given health if any.</summary>
    public static CharacterBody Monster(float distance = 8f, float sideways = 0f, float health = 0f)
    {
        var monster = Run.instance.SpawnMonster("LemurianBody", new Vector3(sideways, 0f, distance));
        // No regeneration, so the damage a test deals stays readable in its health.
        monster.baseRegen = monster.levelRegen = 0f;
        if (health > 0f) monster.baseMaxHealth = health;
        monster.RecalculateStats();
        monster.healthComponent.health = monster.maxHealth;
        Engine.Frames(2);
        return monster;
    }

    /// <summary>A key pressed for a moment: long enough for the physics step that reads skill keys.</summary>
    public static void Tap(KeyCode key) { Input.Press(key); Engine.Frames(3); }

    public static void Console(string line) { RoR2.Console.instance.SubmitCmd(LocalUserManager.GetFirstLocalUser().currentNetworkUser, line); Engine.Frame(); }

    public static float Hue(Color c) { Color.RGBToHSV(c, out float h, out _, out _); return h; }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>The pointer on the screen's UI, as the input module sends it.</summary>
public static class Ui
{
    public static GameObject Find(string name)
        => Object.FindObjectsOfType<RectTransform>().Select(r => r.gameObject).Where(g => g.name == name)
            .OrderByDescending(g => g.GetComponentInParent<Canvas>()?.sortingOrder ?? 0).FirstOrDefault();

    public static void Click(string name, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        var target = Find(name);
        Assert.True(target, "nothing named " + name + " on screen");
        var data = new PointerEventData(EventSystem.current) { button = button };
        ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
        Engine.Frame();
    }

    public static void Hover(string name)
    {
        var data = new PointerEventData(EventSystem.current);
        for (var t = Find(name).transform; t; t = t.parent) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
        Engine.Frame();
    }

    public static string Text(string name) => Find(name).GetComponent<TMPro.TMP_Text>().text;
}
