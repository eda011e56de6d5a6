// The start: does the host's part. It loads the plug-in as BepInEx does, makes the game's HUD, then plays
// the game's part from one command a line and prints the state after each.
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using StanceSelector;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// Each line is split into words and matched by one switch whose guards check the word count and
// the parsed values. A matched command either changes stub state or runs one frame in the game's
// order: input, then the HUD update, then the render step. PrintState then reports the wheel's
// private page (read through Harmony), each slice's stance picture or label, the local character
// and the buffered calls. A line that no guard accepts only reprints the command list. Quit
// destroys the plug-in first, so the last state shows the wheel after unloading.
const string Commands = "commands: scene NAME | spawn | idles N | room on|off | frame [KEY...] (emote: the game's emote input) | hover N | dehover N | tab N | quit";
var page = AccessTools.FieldRefAccess<EmoteWheel, int>("page");
var pluginObject = new GameObject("BepInEx_Manager");
pluginObject.AddComponent<Plugin>();
var hud = new GameObject("GUIManager").AddComponent<GUIManager>();
var wheel = hud.emoteWheel.GetComponent<EmoteWheel>();
Console.WriteLine(Commands);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // -1 marks a missing or non-numeric second word; it fails the idles and hover guards, so such
    // lines fall to the default case.
    var number = words.Length > 1 && int.TryParse(words[1], out var parsed) ? parsed : -1;
    var character = Character.localCharacter;
    switch (words.FirstOrDefault())
    {
        case "scene" when words.Length == 2:
            SceneManager.LoadScene(words[1]);
            break;
        case "spawn":
            if (character != null)
            {
                Object.Destroy(character.gameObject);
            }

            // All four components are attached before any Awake runs, and Character.Awake makes
            // this object the localCharacter because the stub PhotonView's IsMine is true.
            _ = new GameObject("Character", typeof(PhotonView), typeof(Character), typeof(CharacterCustomization), typeof(CharacterAnimations));
            break;
        case "idles" when number >= 0 && character != null:
            character.refs.customization.maxIdles = number;
            break;
        case "room" when words.Length == 2 && words[1] is "on" or "off":
            PhotonNetwork.InRoom = words[1] == "on";
            break;
        // Each extra word must be emote or a KeyCode name in any case. For example, 'frame emote
        // s' holds S with the emote input down, while a bare 'frame' releases the keys and the
        // emote input.
        case "frame" when words.Skip(1).All(word => word == "emote" || Enum.TryParse<KeyCode>(word, true, out _)):
            Input.SetKeysHeld(words.Skip(1).Where(word => word != "emote").Select(word => Enum.Parse<KeyCode>(word, true)).ToArray());
            if (character != null)
            {
                character.input.emoteIsPressed = words.Contains("emote");
            }

            hud.UpdateEmoteWheel();
            Canvas.ForceUpdateCanvases();
            break;
        // Keeps the index within the eight slices and skips empty ones, since Hover reads the
        // entry's name.
        case "hover" or "dehover" when number is >= 0 and < 8 && wheel.slices[number].data != null:
            if (words[0] == "hover")
            {
                wheel.Hover(wheel.slices[number].data);
            }
            else
            {
                wheel.Dehover(wheel.slices[number].data);
            }

            break;
        // Any integer is accepted and Tab wraps it, so 'tab -1' from page 0 of 3 goes to page 2.
        case "tab" when words.Length == 2 && int.TryParse(words[1], out var direction):
            wheel.Tab(direction);
            break;
        case "quit":
            Object.Destroy(pluginObject);
            PrintState();
            return;
        default:
            Console.WriteLine(Commands);
            // A rejected line skips the state print.
            continue;
    }

    PrintState();
}

void PrintState()
{
    Console.WriteLine($"wheel {(hud.emoteWheel.activeSelf ? "open" : "closed")}, page {page(wheel)} of {wheel.pages}, page buttons {(wheel.prevButton.gameObject.activeSelf ? "shown" : "hidden")}");
    foreach (var slice in wheel.slices)
    {
        var picture = slice.image.transform.Find("StanceSelector Picture");
        var label = slice.image.transform.Find("StanceSelector Label");
        // A visible picture is reported ahead of a label.
        var shows = picture != null && picture.gameObject.activeSelf ? $"picture '{picture.GetComponent<Image>().sprite?.name}'"
            : label != null && label.gameObject.activeSelf ? $"label '{label.GetComponent<TMPro.TMP_Text>().text}'"
            : "no picture or label";
        Console.WriteLine($"  {slice.name}: {(slice.data != null ? slice.data.emoteName : "-")}, {(slice.button.interactable ? "interactable" : "disabled")}, {shows}, game label {(slice.label.enabled ? $"'{slice.label.text}'" : "hidden")}");
    }

    Console.WriteLine($"selected '{wheel.selectedEmoteName.text}'");
    var character = Character.localCharacter;
    Console.WriteLine(character != null ? $"character: idle {character.refs.animations.idle}, last emote '{character.refs.animations.lastEmote}'" : "no character");
    Console.WriteLine($"buffered: {string.Join(", ", PhotonNetwork.BufferedCalls.Select(call => $"{call.MethodName}({string.Join(", ", call.Arguments)}) on view {call.ViewId}"))}");
}
