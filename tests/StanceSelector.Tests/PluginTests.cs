/*
 * Each test builds the plug-in, the HUD and a character through Load, plays frames through Frame,
 * Choose and OpenStancePage, and checks the wheel, the slices' stance pictures and labels, the
 * character's idle and the buffered calls. The wheel starts with 16 game entries on 2 pages, so
 * the added stance page is page 2 of 3, and its slice i is stance i. The stubs hold static state
 * (scene, room flag, buffered calls, held keys, local character), so Dispose tears this down and
 * resets it after every test.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace StanceSelector.Tests;

/// <summary>
/// Runs the plug-in as the host joins it: added to a GameObject, with the game's HUD and a spawned
/// character, driven by frames of held keys and the emote input.
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Reads and writes the private page. Writing through it skips InitWheel, which the render test
    /// relies on.
    /// </summary>
    private static readonly AccessTools.FieldRef<EmoteWheel, int> Page = AccessTools.FieldRefAccess<EmoteWheel, int>("page");
    private readonly StringWriter log = new();
    private GameObject? pluginObject;
    private GUIManager hud = null!;
    private EmoteWheel wheel = null!;
    private Character character = null!;

    private CharacterAnimations Animations => character.refs.animations;

    public void Dispose()
    {
        SceneManager.LoadScene("Title");
        // The unload test destroys the plug-in itself and clears this field, so it is destroyed
        // here only while still set.
        if (pluginObject != null)
        {
            Object.Destroy(pluginObject);
        }

        Object.Destroy(hud.gameObject);
        Object.Destroy(character.gameObject);
        SceneManager.LoadScene("");
        PhotonNetwork.InRoom = false;
        PhotonNetwork.BufferedCalls.Clear();
        // Empties the held keys, so the next test's first frame finds no key held before it.
        Input.SetKeysHeld();
    }

    [Fact]
    public void LoadLogsTheLoadedLineWithNoWarning()
    {
        Load();
        Assert.Contains("[Message:StanceSelector] Plugin StanceSelector 1.4.1 is loaded!", log.ToString());
        Assert.DoesNotContain("[Warning:", log.ToString());
    }

    [Fact]
    public void LoadFindsPicturesInThePluginFolderAndWarnsOfMissingOrUndecodableOnes()
    {
        var folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        var images = Path.Combine(folder, "StanceImages");
        // Saves the three files' bytes first, so the finally block can put the folder back even
        // when Load throws.
        var kept = new[] { "stanceshy.png", "stanceshy-hovered.png", "stancenormal.png" }.ToDictionary(name => name, name => File.ReadAllBytes(Path.Combine(images, name)));
        File.Move(Path.Combine(images, "stanceshy.png"), Path.Combine(folder, "stanceshy.png"));
        File.Delete(Path.Combine(images, "stanceshy-hovered.png"));
        File.WriteAllBytes(Path.Combine(images, "stancenormal.png"), [1, 2, 3]);
        try
        {
            Load();
        }
        finally
        {
            File.Delete(Path.Combine(folder, "stanceshy.png"));
            foreach (var (name, bytes) in kept)
            {
                File.WriteAllBytes(Path.Combine(images, name), bytes);
            }
        }

        // Shy's picture is still found in the plug-in folder, but normal's bytes don't decode and
        // shy's hovered picture is gone, so each count is 7 of 8.
        Assert.Contains("[Warning:StanceSelector] Loaded 7/8 stance pictures and 7/8 hovered pictures.", log.ToString());
        OpenStancePage();
        wheel.Hover(wheel.slices[6].data);
        // Slice 6 is shy, and hovering it keeps its plain picture for lack of a hovered one; slice
        // 5 is normal, which falls back to a stance label.
        Assert.Equal("shy", Picture(6)!.GetComponent<Image>().sprite!.name);
        Assert.Null(Picture(5));
        AssertStanceLabel(5, "normal");
        Assert.True(wheel.slices[5].label.enabled);
    }

    [Fact]
    public void EachInitWheelAppendsTheStancePageOnce()
    {
        Load();
        Frame(true);
        Frame(false);
        Frame(true);
        // Opening, closing and reopening runs InitWheel twice, yet the data holds only the 16 game
        // entries plus one page of 8 stances.
        Assert.Equal(3, wheel.pages);
        Assert.Equal(24, wheel.data.Length);
        Assert.Equal("prideful", wheel.data[16].emoteName);
        Assert.Equal("snatch 'em", wheel.data[23].emoteName);
    }

    [Fact]
    public void StancePageStartsAfterTheDataRoundedUpToWholePages()
    {
        Load();
        // 13 entries round up to 2 whole pages of 8, so the stances go at 16 to 23 and the page
        // count becomes 3.
        wheel.data = wheel.data[..13];
        wheel.pages = 1;
        wheel.InitWheel();
        Assert.Equal(24, wheel.data.Length);
        Assert.Equal("prideful", wheel.data[16].emoteName);
        Assert.Equal(3, wheel.pages);
    }

    [Fact]
    public void StancePageShowsPicturesInPlaceOfTheGameLabelsAndOtherPagesShowNone()
    {
        Load();
        OpenStancePage();
        Assert.True(Picture(0)!.gameObject.activeSelf);
        Assert.Equal("prideful", Picture(0)!.GetComponent<Image>().sprite!.name);
        Assert.False(wheel.slices[0].label.enabled);
        wheel.Tab(1);
        Assert.False(Picture(0)!.gameObject.activeSelf);
        Assert.True(wheel.slices[0].label.enabled);
    }

    [Fact]
    public void HoverShowsTheStanceWithItsHoveredPictureUntilDehover()
    {
        Load();
        OpenStancePage();
        wheel.Hover(wheel.slices[2].data);
        Assert.Equal("open hands", wheel.selectedEmoteName.text);
        Assert.Equal("open hands Hovered", Picture(2)!.GetComponent<Image>().sprite!.name);
        wheel.Dehover(wheel.slices[2].data);
        Assert.Equal("open hands", Picture(2)!.GetComponent<Image>().sprite!.name);
        wheel.Tab(1);
        wheel.Hover(wheel.slices[0].data);
        Assert.Equal("emote 1", wheel.selectedEmoteName.text);
    }

    [Fact]
    public void ChoosingAStanceOfflineSetsTheIdleAndVanillaEmotesStillPlay()
    {
        Load();
        OpenStancePage();
        Choose(3);
        Assert.Equal(3, Animations.idle);
        Assert.Empty(PhotonNetwork.BufferedCalls);
        Frame(true);
        // Reopening keeps page 2, so Tab(1) wraps to page 0, where slice 1 holds the game's second
        // emote.
        wheel.Tab(1);
        Choose(1);
        Assert.Equal("Emote2", Animations.lastEmote);
        Assert.Equal(3, Animations.idle);
    }

    [Fact]
    public void InARoomOnlyTheLatestIdleCallStaysBuffered()
    {
        Load();
        PhotonNetwork.InRoom = true;
        OpenStancePage();
        Choose(3);
        Frame(true);
        Choose(1);
        // Choosing 3 and then 1 leaves only the latest idle, 1, buffered on the character's view.
        var call = Assert.Single(PhotonNetwork.BufferedCalls);
        Assert.Equal((character.photonView.ViewID, "SetCharacterIdle_RPC", 1), (call.ViewId, call.MethodName, call.Arguments.Single()));
        Assert.Equal(1, Animations.idle);
    }

    [Fact]
    public void SlotPastMaxIdlesIsDisabledAndChoosingItChangesNothing()
    {
        Load();
        character.refs.customization.maxIdles = 6;
        OpenStancePage();
        Assert.True(wheel.slices[5].button.interactable);
        // With 6 idles, slot 5 stays usable while slot 6 is disabled and shows no picture.
        Assert.False(wheel.slices[6].button.interactable);
        Assert.False(Picture(6)!.gameObject.activeSelf);
        Choose(6);
        Assert.Equal(0, Animations.idle);
    }

    [Fact]
    public void ShortcutKeyOpensTheStancePageAndChoosesOnRelease()
    {
        Load();
        Frame(true);
        wheel.Tab(1);
        Frame(false);
        // With the wheel left on page 1, T alone opens it straight on the stance page with the
        // page buttons hidden, and Tab can't leave that page.
        Frame(false, KeyCode.T);
        Assert.True(hud.emoteWheel.activeSelf);
        Assert.Equal(2, Page(wheel));
        Assert.False(wheel.nextButton.gameObject.activeSelf);
        wheel.Tab(1);
        Assert.Equal(2, Page(wheel));
        wheel.Hover(wheel.slices[4].data);
        // Releasing T chooses the hovered stance 4, closes the wheel and puts page 1 back.
        Frame(false);
        Assert.False(hud.emoteWheel.activeSelf);
        Assert.Equal(4, Animations.idle);
        Assert.Equal(1, Page(wheel));
    }

    [Fact]
    public void PageSwitchKeySwapsPagesZeroAndOneAndTakesTheStancePageToZero()
    {
        Load();
        Frame(true);
        Frame(true, KeyCode.S);
        Assert.Equal(1, Page(wheel));
        // A frame without S comes between the presses because GetKeyDown reports S only when it
        // was not held the frame before.
        Frame(true);
        Frame(true, KeyCode.S);
        Assert.Equal(0, Page(wheel));
        wheel.Tab(-1);
        Frame(true);
        Frame(true, KeyCode.S);
        Assert.Equal(0, Page(wheel));
    }

    [Fact]
    public void ChosenStanceComesBackOnRespawnOutsideMenuScenesUntilOneLoads()
    {
        Load();
        OpenStancePage();
        Choose(3);
        Respawn();
        Assert.Equal(3, Animations.idle);
        // Airport acts as a menu scene in these steps. Loading it drops the stance chosen earlier,
        // and a respawn inside it applies none. A stance chosen there comes back once Level loads.
        SceneManager.LoadScene("Airport");
        SceneManager.LoadScene("Level");
        Respawn();
        Assert.Equal(0, Animations.idle);
        SceneManager.LoadScene("Airport");
        Frame(true);
        Choose(5);
        Respawn();
        Assert.Equal(0, Animations.idle);
        SceneManager.LoadScene("Level");
        Respawn();
        Assert.Equal(5, Animations.idle);
    }

    [Fact]
    public void RenderHidesStanceLabelsEnabledAgainAndRestoresThemOffTheStancePage()
    {
        Load();
        OpenStancePage();
        wheel.slices[0].label.enabled = true;
        Canvas.ForceUpdateCanvases();
        Assert.False(wheel.slices[0].label.enabled);
        // Setting page 0 directly, without InitWheel, still gets the label enabled again at the
        // next render step.
        Page(wheel) = 0;
        Canvas.ForceUpdateCanvases();
        Assert.True(wheel.slices[0].label.enabled);
    }

    [Fact]
    public void UnloadPutsThePageBackRestoresLabelsAndUnpatches()
    {
        Load();
        Frame(false, KeyCode.T);
        Object.Destroy(pluginObject!);
        pluginObject = null;
        Assert.Equal(0, Page(wheel));
        Assert.True(wheel.slices[0].label.enabled);
        // Uses Assert.True with == rather than Assert.Null, since the stub's == also counts a
        // destroyed entry as null.
        Assert.All(wheel.data.Skip(16), entry => Assert.True(entry == null));
        var otherHud = new GameObject().AddComponent<GUIManager>();
        otherHud.emoteWheel.SetActive(true);
        Assert.Equal(16, otherHud.emoteWheel.GetComponent<EmoteWheel>().data.Length);
        Object.Destroy(otherHud.gameObject);
    }

    [Fact]
    public void SettingsFileChangesTheKeysAndTurnsPicturesOff()
    {
        var file = Path.Combine(Paths.ConfigPath, "Solvatec.StanceSelector.cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(file, ["[General]", "Stance Selector Shortcut Hotkey = Q", "Emote Wheel Page Switcher Hotkey = P", "[Settings]", "Show Stance Pictures = false"]);
        try
        {
            Load();
        }
        finally
        {
            // The settings stay in force after the file is deleted, because they were read during
            // Load.
            File.Delete(file);
        }

        Frame(false, KeyCode.T);
        Assert.False(hud.emoteWheel.activeSelf);
        Frame(false, KeyCode.Q);
        Assert.Equal(2, Page(wheel));
        Assert.Null(Picture(0));
        AssertStanceLabel(0, "prideful");
        Frame(true);
        Frame(true, KeyCode.S);
        Assert.Equal(0, Page(wheel));
        Frame(true, KeyCode.P);
        Assert.Equal(1, Page(wheel));
    }

    private void Load()
    {
        Console.SetOut(log);
        pluginObject = new GameObject("Plugin");
        pluginObject.AddComponent<Plugin>();
        hud = new GameObject("GUIManager").AddComponent<GUIManager>();
        wheel = hud.emoteWheel.GetComponent<EmoteWheel>();
        SceneManager.LoadScene("Level");
        Respawn();
    }

    private void Respawn()
    {
        if (character != null)
        {
            Object.Destroy(character.gameObject);
        }

        // Every component is attached before any Awake runs, so Character.Awake finds its
        // PhotonView and makes this the localCharacter.
        character = new GameObject("Character", typeof(PhotonView), typeof(Character), typeof(CharacterCustomization), typeof(CharacterAnimations)).GetComponent<Character>();
    }

    private void Frame(bool emote, params KeyCode[] keys)
    {
        // One frame in the game's order: new held keys (the previous set is what GetKeyDown
        // compares against), the emote input, the HUD update, then the render step.
        Input.SetKeysHeld(keys);
        character.input.emoteIsPressed = emote;
        hud.UpdateEmoteWheel();
        Canvas.ForceUpdateCanvases();
    }

    private void OpenStancePage()
    {
        Frame(true);
        // Tab(-1) from page 0 wraps to the stance page: ((0 - 1) % 3 + 3) % 3 = 2.
        wheel.Tab(-1);
    }

    private void Choose(int slice)
    {
        wheel.Hover(wheel.slices[slice].data);
        // Releasing the emote input makes the HUD call Choose and close the wheel, which must
        // already be open.
        Frame(false);
    }

    private Transform? Picture(int slice) => wheel.slices[slice].image.transform.Find("StanceSelector Picture");

    private void AssertStanceLabel(int slice, string text)
    {
        var label = wheel.slices[slice].image.transform.Find("StanceSelector Label").GetComponent<TextMeshProUGUI>();
        Assert.True(label.gameObject.activeSelf);
        Assert.Equal(text, label.text);
        Assert.Same(wheel.selectedEmoteName.font, label.font);
    }
}
