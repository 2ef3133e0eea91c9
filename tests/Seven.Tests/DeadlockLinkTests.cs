/*
 * Tests the Deadlock link through the menu's connect dialog, through the folder validator called
 * directly, and through how a locked Seven is handled in survivor selection. The tests share the
 * "Game" collection fixture, so they run one at a time against one loaded game. Each UI test
 * starts and ends with AtMenu, so the next test finds the main menu with no run or settings panel
 * open.
 */
using System.IO;
using System.Linq;
using GalbeZa;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

/// <summary>The Deadlock link: the main-menu button and dialog, the validation messages, and the survivor gate. Nothing here links a real installation.</summary>
[Collection("Game")]
public class DeadlockLinkTests
{
    /// <summary>
    /// Single throws unless exactly one survivor def uses Seven's body prefab.
    /// </summary>
    static SurvivorDef SevenSurvivor => SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == Game.SevenPrefab);

    /// <summary>
    /// Ends any run and closes settings, then pumps three frames so the menu's UI has settled
    /// before anything is looked up.
    /// </summary>
    static void AtMenu()
    {
        Run.End();
        SettingsPanelController.Close();
        Engine.Frames(3);
    }

    /// <summary>
    /// Polls while the check runs, at most 300 times with a 5 ms sleep and a frame each, so about
    /// 1.5 s of sleeping, then one more frame so the status text shows the result.
    /// </summary>
    static void WaitForCheck() { for (int i = 0; i < 300 && DeadlockInstallation.Checking; i++) { System.Threading.Thread.Sleep(5); Engine.Frame(); } Engine.Frame(); }

    [Fact]
    public void DialogConnectsATypedPathAndShowsWhyItFails()
    {
        AtMenu();
        Ui.Click("ConnectDeadlock");
        Assert.True(Ui.Find("ConnectionModal"));
        var field = Ui.Find("DeadlockPath").GetComponent<TMPro.TMP_InputField>();
        // A folder under the temp path that does not exist, so validation fails with the
        // missing-path message.
        field.text = Path.Combine(Path.GetTempPath(), "no-such-deadlock-folder");
        Ui.Click("Connect");
        WaitForCheck();
        Assert.Equal("That path does not exist or cannot be read. Choose your installed Deadlock folder.", Ui.Text("Status"));
        Assert.Equal("Not connected — characters locked", Ui.Text("ConnectionSummary"));
        Assert.False(DeadlockInstallation.Linked);
        // A failed attempt saves no path.
        Assert.Equal("", DeadlockInstallation.SavedPath);
        // Nothing is linked or being checked, so there is nothing to disconnect.
        Assert.False(Ui.Find("Disconnect").GetComponent<HGButton>().interactable);
        Ui.Click("Close");
        Assert.False(Ui.Find("ConnectionModal"));
        Ui.Click("ConnectDeadlock");
        // Escape closes the dialog the same way the Close button does.
        Input.Press(KeyCode.Escape);
        Engine.Frames(2);
        Assert.False(Ui.Find("ConnectionModal"));
        // The button hides while the shop's planner is open.
        Ui.Click("GenericMenuButton (Curiosity Shop)");
        Engine.Frames(2);
        Assert.False(Ui.Find("ConnectDeadlock"));
        Input.Press(KeyCode.Escape);
        // Waits half a second, not a few frames, before expecting the button back.
        Engine.Seconds(0.5f);
        Assert.True(Ui.Find("ConnectDeadlock"));
        // And over the settings and in a run.
        SettingsPanelController.Open();
        Engine.Frames(2);
        Assert.False(Ui.Find("ConnectDeadlock"));
        AtMenu();
        Assert.True(Ui.Find("ConnectDeadlock"));
        Game.PlaySeven();
        Assert.False(Ui.Find("ConnectDeadlock"));
        AtMenu();
    }

    [Fact]
    public void ValidationNamesWhatIsWrongWithTheFolder()
    {
        // A fresh folder per run; the recursive delete at the end only runs if every assertion
        // before it passes.
        var root = Directory.CreateTempSubdirectory("seven-deadlock-").FullName;
        Assert.Equal("That path does not exist or cannot be read. Choose your installed Deadlock folder.",
            DeadlockInstallValidation.Validate(Path.Combine(root, "missing")).Message);
        Assert.Equal("This folder does not contain Deadlock's game files. Choose the Deadlock installation folder.",
            DeadlockInstallValidation.Validate("\"" + root + "\"").Message);
        var citadel = Directory.CreateDirectory(Path.Combine(root, "game", "citadel")).FullName;
        // A gameinfo.gi with content the validator reports as damaged.
        File.WriteAllBytes(Path.Combine(citadel, "gameinfo.gi"), new byte[] { 0x22, 0xC3, 0x28, 0x22 });
        var damaged = DeadlockInstallValidation.Validate(root);
        Assert.False(damaged.Valid);
        Assert.Equal("Deadlock's game information appears damaged. Verify its files in Steam.", damaged.Message);
        // Whitespace-only input gets the prompt, not the missing-path message.
        Assert.Equal("Choose your Deadlock folder, game folder, or deadlock.exe.", DeadlockInstallValidation.Validate("  ").Message);
        Directory.Delete(root, true);
    }

    [Fact]
    public void SevenIsLockedWithoutALinkAndTheLobbyFallsBackToTheDefault()
    {
        AtMenu();
        Assert.False(SurvivorCatalog.SurvivorIsUnlockedOnThisClient(SevenSurvivor.survivorIndex));
        var user = LocalUserManager.GetFirstLocalUser();
        Assert.False(user.userProfile.HasSurvivorUnlocked(SevenSurvivor.survivorIndex));
        user.userProfile.survivorPreference = "Seven";
        // The preference is stored as Seven, but reading it back falls back to the default
        // survivor while Seven is locked.
        Assert.Equal(SurvivorCatalog.defaultSurvivor, user.userProfile.GetSurvivorPreference());
        CharacterSelectController.Show();
        Engine.Frames(2);
        var icon = Ui.Find("SurvivorIcon (Seven)").GetComponent<SurvivorIconController>();
        Assert.Equal("DEADLOCK INSTALLATION REQUIRED", icon.tooltipProvider.titleText);
        user.currentNetworkUser.SetSurvivorPreferenceClient(SevenSurvivor);
        Assert.Equal(SurvivorCatalog.defaultSurvivor, user.currentNetworkUser.GetSurvivorPreference());
        Ui.Click("ReadyButton");
        // Readying spawns the fallback body, which is Commando here.
        Assert.Equal("CommandoBody(Clone)", user.cachedBody.name);
        AtMenu();
    }
}
