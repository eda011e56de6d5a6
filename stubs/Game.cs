// Stand-in for the game's own types, which can't be had here, written from what the plug-in calls: the
// emote wheel with its pages and slices, the HUD that opens it, and the local character.
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EmoteWheelData : ScriptableObject
{
    public string emoteName = "";
    public string anim = "";
}

public class EmoteWheelSlice : MonoBehaviour
{
    public Image image = null!;
    public Button button = null!;
    public TextMeshProUGUI label = null!;
    public EmoteWheelData data = null!;
}

public class EmoteWheel : MonoBehaviour
{
    private const int SlicesPerPage = 8;

    public int pages;
    public EmoteWheelData[] data = [];
    public EmoteWheelSlice[] slices = [];
    public Button prevButton = null!;
    public Button nextButton = null!;
    public TextMeshProUGUI selectedEmoteName = null!;
    private int page;
    private EmoteWheelData? chosenEmoteData;

    private void OnEnable()
    {
        InitWheel();
    }

    public void InitWheel()
    {
        for (var i = 0; i < slices.Length; i++)
        {
            var index = page * SlicesPerPage + i;
            var slice = slices[i];
            slice.data = index < data.Length ? data[index] : null!;
            slice.button.interactable = slice.data != null;
            slice.image.enabled = slice.data != null;
            slice.label.text = slice.data != null ? slice.data.emoteName : "";
        }

        prevButton.gameObject.SetActive(pages > 1);
        nextButton.gameObject.SetActive(pages > 1);
    }

    public void Tab(int direction)
    {
        page = ((page + direction) % pages + pages) % pages;
        InitWheel();
    }

    public void Hover(EmoteWheelData emoteWheelData)
    {
        selectedEmoteName.text = emoteWheelData.emoteName;
        chosenEmoteData = emoteWheelData;
    }

    public void Dehover(EmoteWheelData emoteWheelData)
    {
        if (chosenEmoteData == emoteWheelData)
        {
            selectedEmoteName.text = "";
            chosenEmoteData = null;
        }
    }

    public void Choose()
    {
        if (chosenEmoteData != null)
        {
            Character.localCharacter.refs.animations.PlayEmote(chosenEmoteData.anim);
        }
    }
}

public class GUIManager : MonoBehaviour
{
    public GameObject emoteWheel = null!;

    /// <summary>
    /// Builds the wheel as the game's prefab holds it: closed, 8 slices, page buttons, the selected
    /// name and 16 entries on 2 pages.
    /// </summary>
    private void Awake()
    {
        emoteWheel = new GameObject("EmoteWheel", typeof(RectTransform));
        emoteWheel.SetActive(false);
        emoteWheel.transform.SetParent(transform, false);
        var wheel = emoteWheel.AddComponent<EmoteWheel>();
        wheel.slices = new EmoteWheelSlice[8];
        for (var i = 0; i < wheel.slices.Length; i++)
        {
            var slice = wheel.slices[i] = AddChild<EmoteWheelSlice>(emoteWheel.transform, $"Slice {i}");
            slice.button = slice.gameObject.AddComponent<Button>();
            slice.image = AddChild<Image>(slice.transform, "Icon");
            slice.label = AddChild<TextMeshProUGUI>(slice.transform, "Name");
        }

        wheel.prevButton = AddChild<Button>(emoteWheel.transform, "Previous");
        wheel.nextButton = AddChild<Button>(emoteWheel.transform, "Next");
        wheel.selectedEmoteName = AddChild<TextMeshProUGUI>(emoteWheel.transform, "Selected Name");
        wheel.selectedEmoteName.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        wheel.selectedEmoteName.fontSharedMaterial = new Material();
        wheel.data = new EmoteWheelData[16];
        for (var i = 0; i < wheel.data.Length; i++)
        {
            wheel.data[i] = ScriptableObject.CreateInstance<EmoteWheelData>();
            wheel.data[i].emoteName = $"emote {i + 1}";
            wheel.data[i].anim = $"Emote{i + 1}";
        }

        wheel.pages = 2;
    }

    /// <summary>
    /// The wheel is open while the emote input is held; letting go chooses the hovered entry.
    /// </summary>
    public void UpdateEmoteWheel()
    {
        var character = Character.localCharacter;
        if (character == null)
        {
            return;
        }

        if (character.input.emoteIsPressed && !emoteWheel.activeSelf)
        {
            emoteWheel.SetActive(true);
        }
        else if (!character.input.emoteIsPressed && emoteWheel.activeSelf)
        {
            emoteWheel.GetComponent<EmoteWheel>().Choose();
            emoteWheel.SetActive(false);
        }

        character.data.usingEmoteWheel = emoteWheel.activeSelf;
    }

    private static T AddChild<T>(Transform parent, string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent, false);
        return child.GetComponent<T>();
    }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter = null!;

    public CharacterRefs refs = new();
    public CharacterInput input = new();
    public CharacterData data = new();
    public PhotonView photonView = null!;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        refs.customization = GetComponent<CharacterCustomization>();
        refs.animations = GetComponent<CharacterAnimations>();
        if (photonView.IsMine)
        {
            localCharacter = this;
        }
    }
}

public class CharacterRefs
{
    public CharacterCustomization customization = null!;
    public CharacterAnimations animations = null!;
}

public class CharacterInput
{
    public bool emoteIsPressed;
}

public class CharacterData
{
    public bool usingEmoteWheel;
}

public class CharacterCustomization : MonoBehaviour
{
    public int maxIdles = 8;

    /// <summary>
    /// Puts on the saved look when the character spawns; the stand-in has none to put on.
    /// </summary>
    public void Start()
    {
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public int idle;
    public string lastEmote = "";

    public void SetIdle(int index)
    {
        idle = index;
    }

    public void SetCharacterIdle_RPC(int index)
    {
        SetIdle(index);
    }

    public void PlayEmote(string anim)
    {
        lastEmote = anim;
    }
}
