/*
 * Adds a page of stances to the game's emote wheel, and choosing a stance sets the local
 * character's idle pose instead of playing an emote. Harmony patches on EmoteWheel.InitWheel
 * append eight shared EmoteWheelData entries as a final page before the wheel builds, then draw
 * pictures or text labels onto those slices afterwards. The Hover, Dehover and Choose prefixes
 * recognise stance entries by reference and take over from the game's handling. A held hotkey in
 * GUIManager.UpdateEmoteWheel jumps to the stance page and saves the previous page in static
 * state, which is restored when the key is released. Before each canvas render, labels on picture
 * slices are disabled again and remembered so they can be re-enabled later. The chosen stance is
 * reapplied whenever the local character's customization starts, except in menu scenes, where the
 * selection is reset.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using TMPro;

namespace StanceSelector;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "Solvatec.StanceSelector";
    public const string Name = "StanceSelector";
    public const string Version = "1.4.1";

    /// <summary>
    /// Slices per wheel page; wheel.data is treated as consecutive blocks of this size, and every
    /// stance array has exactly this length.
    /// </summary>
    private const int PageSize = 8;
    private const string LabelName = "StanceSelector Label";
    private const string PictureName = "StanceSelector Picture";
    private const string ImageFolderName = "StanceImages";

    private static ManualLogSource? log;
    private static ConfigEntry<KeyCode>? stanceSelectorShortcutHotkey;
    private static ConfigEntry<KeyCode>? emoteWheelPageSwitcherHotkey;
    private static ConfigEntry<bool>? showStancePictures;
    private static string pluginDirectory = "";
    private static string stanceImageDirectory = "";
    /// <summary>
    /// Index i in this array and in StanceImageNames describes the same stance, and i is also the
    /// idle index passed to SetIdle or the RPC. These names are matched against label text in
    /// IsStanceLabel.
    /// </summary>
    private static readonly string[] StanceNames = { "prideful", "ready to go", "open hands", "closed hands", "hands on hips", "normal", "shy", "snatch 'em" };
    private static readonly string[] StanceImageNames = { "stanceprideful.png", "stancereadytogo.png", "stanceopenhands.png", "stanceclosedhands.png", "stancehandsonhips.png", "stancenormal.png", "stanceshy.png", "stancesnatchem.png" };
    /// <summary>
    /// Created lazily and shared by every wheel; the stance page and hovered stances are found by
    /// reference equality against these instances.
    /// </summary>
    private static readonly EmoteWheelData[] StanceEntries = new EmoteWheelData[PageSize];
    private static readonly Sprite[] StanceSprites = new Sprite[PageSize];
    private static readonly Sprite[] StanceHoveredSprites = new Sprite[PageSize];
    /// <summary>
    /// Reads and writes the wheel's private "page" field, which holds the current page.
    /// </summary>
    private static readonly AccessTools.FieldRef<EmoteWheel, int> WheelPage = AccessTools.FieldRefAccess<EmoteWheel, int>("page");
    /// <summary>
    /// Page the wheel showed before the shortcut opened, used by RestorePreviousPage.
    /// </summary>
    private static int previousPage;
    /// <summary>
    /// -1 means no stance chosen; otherwise it is reapplied by CharacterStartPatch.
    /// </summary>
    private static int selectedStance = -1;
    /// <summary>
    /// Non-null only while the shortcut hotkey has the wheel open on the stance page.
    /// </summary>
    private static EmoteWheel? shortcutWheel;
    private static EmoteWheel? hoveredWheel;
    /// <summary>
    /// Wheel whose stance page was last drawn with pictures; BeforeCanvasRender keeps its labels
    /// hidden.
    /// </summary>
    private static EmoteWheel? pictureWheel;
    /// <summary>
    /// Together with hoveredWheel, this marks the slice currently showing its hovered sprite.
    /// </summary>
    private static int hoveredStance = -1;
    private static readonly List<TMP_Text> SliceTmpLabels = [];
    private static readonly List<Text> SliceLegacyLabels = [];
    /// <summary>
    /// Holds only labels that SuppressLabel disabled, so restoring them leaves other disabled
    /// labels untouched.
    /// </summary>
    private static readonly List<Graphic> SuppressedLabels = [];

    private Harmony? harmony;

    private void Awake()
    {
        log = Logger;
        // Uses the plugin assembly's folder, falling back to the BepInEx plugin path if there is
        // none.
        pluginDirectory = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
        stanceImageDirectory = Path.Combine(pluginDirectory, ImageFolderName);
        stanceSelectorShortcutHotkey = Config.Bind("General", "Stance Selector Shortcut Hotkey", KeyCode.T, "Hold to open the stance wheel directly.");
        emoteWheelPageSwitcherHotkey = Config.Bind("General", "Emote Wheel Page Switcher Hotkey", KeyCode.S, "Press while the emote wheel is open to switch between the first two vanilla emote pages, skipping the stance page.");
        showStancePictures = Config.Bind("Settings", "Show Stance Pictures", true, "Show stance preview pictures instead of text names on the stance wheel.");
        // Pictures are loaded once here; drawing only reads the sprite arrays.
        LoadStancePictures();
        Canvas.preWillRenderCanvases += BeforeCanvasRender;
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogMessage($"Plugin {Name} {Version} is loaded!");
    }

    private void OnDestroy()
    {
        // Puts a shortcut wheel back on its saved page without redrawing, before the patches are
        // removed.
        RestorePreviousPage(refresh: false);
        Canvas.preWillRenderCanvases -= BeforeCanvasRender;
        RestoreSuppressedLabels();
        pictureWheel = null;
        SceneManager.sceneLoaded -= SceneLoaded;
        harmony?.UnpatchSelf();
        hoveredWheel = null;
        hoveredStance = -1;

        for (var i = 0; i < PageSize; i++)
        {
            if (StanceEntries[i] != null)
            {
                Destroy(StanceEntries[i]);
                // Clears the slot so PrepareStancePage would create a fresh entry.
                StanceEntries[i] = null!;
            }

            DestroySprite(ref StanceSprites[i]);
            DestroySprite(ref StanceHoveredSprites[i]);
        }
    }

    /// <summary>
    /// Each sprite owns a texture created for it in LoadStanceSprite, so both are destroyed before
    /// the reference is cleared.
    /// </summary>
    private static void DestroySprite(ref Sprite sprite)
    {
        if (sprite == null)
        {
            return;
        }

        var texture = sprite.texture;
        Destroy(sprite);
        Destroy(texture);
        sprite = null!;
    }

    private static void LoadStancePictures()
    {
        var loaded = 0;
        var hoveredLoaded = 0;

        for (var i = 0; i < StanceSprites.Length; i++)
        {
            StanceSprites[i] = LoadStanceSprite(StanceImageNames[i], StanceNames[i]);
            if (StanceSprites[i] != null)
            {
                loaded++;
            }

            // For example, "stanceshy.png" gives "stanceshy-hovered.png".
            var hoveredName = Path.GetFileNameWithoutExtension(StanceImageNames[i]) + "-hovered.png";
            StanceHoveredSprites[i] = LoadStanceSprite(hoveredName, StanceNames[i] + " Hovered");
            if (StanceHoveredSprites[i] != null)
            {
                hoveredLoaded++;
            }
        }

        // Missing pictures only produce a warning; slices without a sprite fall back to text, and
        // missing hovered sprites fall back to the normal sprite.
        if (loaded != StanceSprites.Length || hoveredLoaded != StanceHoveredSprites.Length)
        {
            log!.LogWarning($"Loaded {loaded}/{StanceSprites.Length} stance pictures and {hoveredLoaded}/{StanceHoveredSprites.Length} hovered pictures. Searched '{stanceImageDirectory}' and '{pluginDirectory}'. Missing hovered pictures will use their normal version.");
        }
    }

    private static Sprite? LoadStanceSprite(string fileName, string displayName)
    {
        // Looks in the StanceImages subfolder first, then the plugin folder, and returns null if
        // neither has the file.
        var path = Path.Combine(stanceImageDirectory, fileName);
        if (!File.Exists(path))
        {
            path = Path.Combine(pluginDirectory, fileName);
            if (!File.Exists(path))
            {
                return null;
            }
        }

        Texture2D? texture = null;
        try
        {
            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the image.
            // HideAndDontSave keeps it loaded across scenes until it is destroyed explicitly.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = displayName,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            // Undecodable data returns false; the texture is destroyed, so nothing is leaked.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path), true))
            {
                Destroy(texture);
                return null;
            }

            // Covers the whole decoded image, with a centred pivot at 100 pixels per unit.
            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f,
                0u,
                SpriteMeshType.FullRect);
            sprite.name = displayName;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        catch (Exception e)
        {
            // Read or decode exceptions are logged and treated as a missing picture.
            if (texture != null)
            {
                Destroy(texture);
            }

            log!.LogWarning($"Could not load stance picture '{path}': {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Called before every InitWheel. Later calls find the page already present and only re-check
    /// the page count. Example: with 20 entries and pages 2, pages becomes max(2, 3) = 3, the data
    /// array grows to 32, the stances fill 24–31 (leaving 20–23 null), and pages becomes 4.
    /// </summary>
    private static void PrepareStancePage(EmoteWheel wheel)
    {
        for (var i = 0; i < StanceEntries.Length; i++)
        {
            if (StanceEntries[i] == null)
            {
                StanceEntries[i] = CreateStance(i);
            }
        }

        if (GetStancePage(wheel) < 0)
        {
            // Rounds the old length up to whole pages so the stance block starts on a page
            // boundary; with null data it starts at page wheel.pages.
            var pages = Math.Max(wheel.pages, ((wheel.data?.Length ?? 0) + PageSize - 1) / PageSize);
            Array.Resize(ref wheel.data, (pages + 1) * PageSize);
            Array.Copy(StanceEntries, 0, wheel.data, pages * PageSize, PageSize);
        }

        // Only raises the count to cover the stance page and never lowers it.
        wheel.pages = Math.Max(wheel.pages, GetStancePage(wheel) + 1);
    }

    private static int GetStancePage(EmoteWheel wheel)
    {
        // Returns -1 before the entries exist, so a null data slot can't match an uncreated entry.
        if (wheel == null || wheel.data == null || StanceEntries[0] == null)
        {
            return -1;
        }

        // Checks only full, page-aligned blocks, for all eight entries in order; a trailing
        // partial block is skipped.
        for (var page = 0; page + PageSize <= wheel.data.Length; page += PageSize)
        {
            var i = 0;
            while (i < PageSize && wheel.data[page + i] == StanceEntries[i])
            {
                i++;
            }

            if (i == PageSize)
            {
                return page / PageSize;
            }
        }

        return -1;
    }

    private static EmoteWheelData CreateStance(int index)
    {
        // Has an empty anim and uses HideAndDontSave, so it lives across scenes until OnDestroy.
        var data = ScriptableObject.CreateInstance<EmoteWheelData>();
        data.emoteName = StanceNames[index];
        data.anim = string.Empty;
        data.hideFlags = HideFlags.HideAndDontSave;
        return data;
    }

    /// <summary>
    /// Runs after InitWheel for the page just built. It first restores labels hidden for an earlier
    /// page. It drops the hover state for this wheel, because slices are reset to their normal
    /// sprite below.
    /// </summary>
    private static void DrawWheel(EmoteWheel wheel, int page)
    {
        RestoreSuppressedLabels();
        var stancePage = page == GetStancePage(wheel);
        pictureWheel = stancePage && showStancePictures!.Value ? wheel : null;
        if (hoveredWheel == wheel)
        {
            hoveredWheel = null;
            hoveredStance = -1;
        }

        var drawPictures = showStancePictures!.Value;

        for (var i = 0; i < wheel.slices.Length; i++)
        {
            var slice = wheel.slices[i];
            var sliceTransform = slice.image.transform;
            var isStanceSlice = stancePage && i < PageSize;
            // Stances past the character's maxIdles can't be clicked. Example: with maxIdles 5,
            // slices 5–7 are disabled; with no local character, all eight are.
            if (isStanceSlice && i >= AvailableStances())
            {
                slice.button.interactable = false;
            }

            // Reuses the picture child found by name, or creates it. It is shown only on clickable
            // slices and moved to last sibling so it draws above the other children.
            if (isStanceSlice && drawPictures && StanceSprites[i] != null)
            {
                var existing = sliceTransform.Find(PictureName);
                var picture = existing != null ? existing.GetComponent<Image>() : CreatePicture(sliceTransform);
                picture.sprite = StanceSprites[i];
                picture.gameObject.SetActive(slice.button.interactable);
                picture.transform.SetAsLastSibling();
                slice.image.enabled = false;
            }
            else if (isStanceSlice)
            {
                // Used when pictures are off or this sprite is missing: any picture is hidden and
                // a text label shows the stance name.
                var picture = sliceTransform.Find(PictureName);
                if (picture != null)
                {
                    picture.gameObject.SetActive(false);
                }

                var existing = sliceTransform.Find(LabelName);
                var label = existing != null ? existing.GetComponent<TextMeshProUGUI>() : CreateLabel(wheel, sliceTransform);
                label.gameObject.SetActive(slice.button.interactable);
                label.enabled = true;
                label.text = StanceNames[i];
                slice.image.enabled = false;
            }
            else
            {
                // Slice objects are reused across pages, so stance pictures and labels are hidden
                // here on other pages.
                var stanceLabel = sliceTransform.Find(LabelName);
                if (stanceLabel != null)
                {
                    stanceLabel.gameObject.SetActive(false);
                }

                var picture = sliceTransform.Find(PictureName);
                if (picture != null)
                {
                    picture.gameObject.SetActive(false);
                }
            }
        }

        // Hides stance-named labels at once instead of waiting for the next canvas render.
        if (stancePage && drawPictures)
        {
            HideStanceLabels(wheel);
        }

        // The shortcut wheel shows only the stance page, so its paging buttons are hidden;
        // ShortcutTabPatch also blocks Tab.
        if (wheel == shortcutWheel)
        {
            wheel.prevButton.gameObject.SetActive(false);
            wheel.nextButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Acts only on the stance page with pictures on. It returns any previously hovered slice to
    /// its normal sprite before marking the new one.
    /// </summary>
    private static void SetHoveredStance(EmoteWheel wheel, int index)
    {
        if (!showStancePictures!.Value || WheelPage(wheel) != GetStancePage(wheel))
        {
            return;
        }

        if (hoveredWheel != null && hoveredStance >= 0 && (hoveredWheel != wheel || hoveredStance != index))
        {
            SetStancePicture(hoveredWheel, hoveredStance, false);
        }

        hoveredWheel = wheel;
        hoveredStance = index;
        SetStancePicture(wheel, index, true);
    }

    /// <summary>
    /// Does nothing unless the dehovered slice is the tracked one, so an out-of-order Dehover can't
    /// clear a newer hover.
    /// </summary>
    private static void ClearHoveredStance(EmoteWheel wheel, int index)
    {
        if (hoveredWheel != wheel || hoveredStance != index)
        {
            return;
        }

        SetStancePicture(wheel, index, false);
        hoveredWheel = null;
        hoveredStance = -1;
    }

    private static void SetStancePicture(EmoteWheel wheel, int index, bool hovered)
    {
        // Guards against indices past the sprite array or the slice array.
        if (wheel == null || index < 0 || index >= StanceSprites.Length || index >= wheel.slices.Length)
        {
            return;
        }

        var pictureTransform = wheel.slices[index].image.transform.Find(PictureName);
        if (pictureTransform == null)
        {
            return;
        }

        var picture = pictureTransform.GetComponent<Image>();
        // Uses the normal sprite when no hovered picture was loaded.
        picture.sprite = hovered && StanceHoveredSprites[index] != null ? StanceHoveredSprites[index] : StanceSprites[index];
    }

    private static void BeforeCanvasRender()
    {
        // Runs before every canvas render. While the picture wheel is visible on its stance page,
        // labels are hidden again; otherwise every suppressed label is re-enabled.
        if (pictureWheel != null && pictureWheel.gameObject.activeInHierarchy && showStancePictures!.Value && WheelPage(pictureWheel) == GetStancePage(pictureWheel))
        {
            HideStanceLabels(pictureWheel);
        }
        else
        {
            RestoreSuppressedLabels();
        }
    }

    private static void HideStanceLabels(EmoteWheel wheel)
    {
        // Only slices that have a sprite are touched, since the others need their text.
        for (var i = 0; i < wheel.slices.Length && i < PageSize; i++)
        {
            if (StanceSprites[i] == null)
            {
                continue;
            }

            var slice = wheel.slices[i];
            if (slice == null)
            {
                continue;
            }

            // Fills the shared list in place, inactive children included, so no list is allocated
            // per frame.
            slice.GetComponentsInChildren(true, SliceTmpLabels);
            foreach (var label in SliceTmpLabels)
            {
                // The wheel's central name text is skipped because the Hover prefix writes stance
                // names into it.
                if (label != wheel.selectedEmoteName && IsStanceLabel(label.name, label.text))
                {
                    SuppressLabel(label);
                }
            }

            slice.GetComponentsInChildren(true, SliceLegacyLabels);
            foreach (var label in SliceLegacyLabels)
            {
                if (IsStanceLabel(label.name, label.text))
                {
                    SuppressLabel(label);
                }
            }
        }

        SliceTmpLabels.Clear();
        SliceLegacyLabels.Clear();
    }

    private static bool IsStanceLabel(string objectName, string text)
    {
        // Matches this plugin's label object name, the name "Rom Stance Label", or text equal to a
        // stance name.
        return objectName is LabelName or "Rom Stance Label"
            || Array.IndexOf(StanceNames, text) >= 0;
    }

    private static void SuppressLabel(Graphic label)
    {
        // Already-disabled labels are not recorded, so restoring won't enable labels that were off
        // for another reason.
        if (!label.enabled)
        {
            return;
        }

        // Guards against duplicates, because this runs every frame.
        if (!SuppressedLabels.Contains(label))
        {
            SuppressedLabels.Add(label);
        }

        label.enabled = false;
    }

    private static void RestoreSuppressedLabels()
    {
        foreach (var label in SuppressedLabels)
        {
            // Skips labels whose objects were destroyed.
            if (label != null)
            {
                label.enabled = true;
            }
        }

        SuppressedLabels.Clear();
    }

    private static T CreateSliceGraphic<T>(Transform parent, string name) where T : Graphic
    {
        // DontSave keeps the object out of saved scenes.
        var graphicObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T)) { hideFlags = HideFlags.DontSave };
        var rectTransform = graphicObject.GetComponent<RectTransform>();
        rectTransform.SetParent(parent, false);
        // Anchors inset 6% on each side, with zero offsets, so the graphic stretches with the
        // slice.
        rectTransform.anchorMin = new Vector2(0.06f, 0.06f);
        rectTransform.anchorMax = new Vector2(0.94f, 0.94f);
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
        var graphic = graphicObject.GetComponent<T>();
        // Keeps the slice's own button receiving clicks.
        graphic.raycastTarget = false;
        return graphic;
    }

    private static Image CreatePicture(Transform parent)
    {
        var image = CreateSliceGraphic<Image>(parent, PictureName);
        image.preserveAspect = true;
        image.color = Color.white;
        return image;
    }

    /// <summary>
    /// Copies the font and material from the wheel's central name text so the label matches it;
    /// text auto-sizes from 14 to 30 and ends in an ellipsis when it doesn't fit.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(EmoteWheel wheel, Transform parent)
    {
        var label = CreateSliceGraphic<TextMeshProUGUI>(parent, LabelName);
        label.alignment = TextAlignmentOptions.Center;
        label.enableAutoSizing = true;
        label.fontSizeMin = 14f;
        label.fontSizeMax = 30f;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.color = Color.black;
        label.font = wheel.selectedEmoteName.font;
        label.fontSharedMaterial = wheel.selectedEmoteName.fontSharedMaterial;
        return label;
    }

    /// <summary>
    /// Returns the stance index by reference, or -1 for null or any non-stance entry.
    /// </summary>
    private static int GetStance(EmoteWheelData? data)
    {
        if (data == null)
        {
            return -1;
        }

        return Array.IndexOf(StanceEntries, data);
    }

    private static int AvailableStances()
    {
        var character = Character.localCharacter;
        // maxIdles clamped to 0–8; 0 when the local character, refs or customization is missing.
        return character != null && character.refs != null && character.refs.customization != null ? Mathf.Clamp(character.refs.customization.maxIdles, 0, PageSize) : 0;
    }

    private static void OpenShortcutPage(EmoteWheel wheel)
    {
        // Only one shortcut session at a time; the saved page is not overwritten while one is
        // active.
        if (shortcutWheel != null || wheel == null)
        {
            return;
        }

        shortcutWheel = wheel;
        previousPage = WheelPage(wheel);
        PrepareStancePage(wheel);
        // The page is set after PrepareStancePage so the stance page exists; it is redrawn only if
        // the wheel is active.
        WheelPage(wheel) = GetStancePage(wheel);
        if (wheel.gameObject.activeInHierarchy)
        {
            wheel.InitWheel();
        }
    }

    private static void RestorePreviousPage(bool refresh)
    {
        // Clears the shortcut state first, so it ends even when the wheel is gone.
        var wheel = shortcutWheel;
        shortcutWheel = null;
        if (wheel == null)
        {
            return;
        }

        WheelPage(wheel) = previousPage;
        if (refresh && wheel.gameObject.activeInHierarchy)
        {
            wheel.InitWheel();
        }
    }

    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateEmoteWheel))]
    private static class ShortcutPatch
    {
        /// <summary>
        /// Holding the hotkey opens the stance page once and sets emoteIsPressed on every call, so
        /// the wheel counts as held. On release, the saved page is restored and redrawn only while
        /// emote input is still pressed.
        /// </summary>
        private static void Prefix(GameObject ___emoteWheel)
        {
            var character = Character.localCharacter;
            if (character == null || ___emoteWheel == null)
            {
                return;
            }

            if (Input.GetKey(stanceSelectorShortcutHotkey!.Value))
            {
                if (shortcutWheel == null)
                {
                    OpenShortcutPage(___emoteWheel.GetComponent<EmoteWheel>());
                }

                character.input.emoteIsPressed = true;
            }
            else if (shortcutWheel != null)
            {
                RestorePreviousPage(character.input.emoteIsPressed);
            }
            else if (character.data.usingEmoteWheel && ___emoteWheel.activeInHierarchy && Input.GetKeyDown(emoteWheelPageSwitcherHotkey!.Value))
            {
                var wheel = ___emoteWheel.GetComponent<EmoteWheel>();
                // Toggles between pages 0 and 1; any other page, the stance page included, goes to
                // 0.
                WheelPage(wheel) = WheelPage(wheel) == 0 ? 1 : 0;
                wheel.InitWheel();
            }
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), nameof(EmoteWheel.Tab))]
    private static class ShortcutTabPatch
    {
        private static bool Prefix(EmoteWheel __instance)
        {
            // Returning false skips Tab on the shortcut wheel, keeping it on the stance page.
            return __instance != shortcutWheel;
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), nameof(EmoteWheel.InitWheel))]
    private static class WheelInitPatch
    {
        /// <summary>
        /// Runs last among prefixes, so the page is appended after other patches change the data.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(EmoteWheel __instance)
        {
            PrepareStancePage(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(EmoteWheel __instance, int ___page)
        {
            DrawWheel(__instance, ___page);
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), nameof(EmoteWheel.Hover))]
    private static class WheelHoverPatch
    {
        /// <summary>
        /// Non-stance entries fall through to the game. For a stance, it sets the hovered picture
        /// and the central name and stores the entry in chosenEmoteData for Choose, then skips the
        /// game's Hover.
        /// </summary>
        private static bool Prefix(EmoteWheel __instance, EmoteWheelData emoteWheelData, ref EmoteWheelData ___chosenEmoteData)
        {
            var stance = GetStance(emoteWheelData);
            if (stance < 0)
            {
                return true;
            }

            SetHoveredStance(__instance, stance);
            __instance.selectedEmoteName.text = StanceNames[stance];
            ___chosenEmoteData = emoteWheelData;
            return false;
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), nameof(EmoteWheel.Dehover))]
    private static class WheelDehoverPatch
    {
        /// <summary>
        /// Clears the hovered picture and still lets the game's Dehover run.
        /// </summary>
        private static void Prefix(EmoteWheel __instance, EmoteWheelData emoteWheelData)
        {
            var stance = GetStance(emoteWheelData);
            if (stance >= 0)
            {
                ClearHoveredStance(__instance, stance);
            }
        }
    }

    [HarmonyPatch(typeof(EmoteWheel), nameof(EmoteWheel.Choose))]
    private static class WheelChoosePatch
    {
        /// <summary>
        /// A chosen stance sets the idle pose and skips the game's Choose, so no emote plays.
        /// </summary>
        private static bool Prefix(EmoteWheelData ___chosenEmoteData)
        {
            var stance = GetStance(___chosenEmoteData);
            if (stance < 0)
            {
                return true;
            }

            ApplyStance(stance);
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterCustomization), nameof(CharacterCustomization.Start))]
    private static class CharacterStartPatch
    {
        /// <summary>
        /// Reapplies the saved stance when the local character's customization starts outside menu
        /// scenes, such as after a scene load.
        /// </summary>
        private static void Postfix(CharacterCustomization __instance)
        {
            var character = Character.localCharacter;
            if (selectedStance < 0 || IsMenuScene(SceneManager.GetActiveScene().name))
            {
                return;
            }

            if (character != null && __instance.gameObject == character.gameObject)
            {
                ApplyStance(selectedStance);
            }
        }
    }

    private static void ApplyStance(int index)
    {
        var character = Character.localCharacter;
        // Rejects stances above the character's unlocked count.
        if (character == null || index < 0 || index >= AvailableStances())
        {
            return;
        }

        selectedStance = index;
        var view = character.photonView;
        // When online and owning the view, old buffered idle RPCs are removed before a new
        // buffered one is sent, so late joiners receive only the latest stance.
        if (view.IsMine && PhotonNetwork.InRoom)
        {
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, "SetCharacterIdle_RPC");
            view.RPC("SetCharacterIdle_RPC", RpcTarget.AllBuffered, index);
        }
        else
        {
            character.refs.animations.SetIdle(index);
        }
    }

    private static bool IsMenuScene(string scene)
    {
        // Case-insensitive match on the three menu scene names.
        return scene.Equals("Airport", StringComparison.OrdinalIgnoreCase)
            || scene.Equals("Title", StringComparison.OrdinalIgnoreCase)
            || scene.Equals("MainMenu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops references to wheels from the old scene. The stance selection is reset only in menu
    /// scenes, so it carries between gameplay scenes.
    /// </summary>
    private static void SceneLoaded(Scene scene, LoadSceneMode _)
    {
        RestoreSuppressedLabels();
        pictureWheel = null;

        if (IsMenuScene(scene.name))
        {
            selectedStance = -1;
        }

        shortcutWheel = null;
        hoveredWheel = null;
        hoveredStance = -1;
    }
}
