// Stand-in for the game's HUDManager: tips and control tips (kept readable), the item slot
// icons and the warning sounds. Its control tip lines are real RectTransform objects.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One tip shown through DisplayTip.
public sealed record HudTip(string Body, bool IsWarning);

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image itemOnlySlotIcon;
    public AudioClip[] warningSFX = new AudioClip[0];

    // Every tip shown, oldest first.
    public readonly List<HudTip> Tips = new List<HudTip>();
    public HudTip LastTip => Tips.Count > 0 ? Tips[Tips.Count - 1] : null;
    // The control tip lines as text, top first.
    public string[] ControlTips
    {
        get
        {
            var texts = new string[controlTipLines.Length];
            for (int i = 0; i < texts.Length; i++) texts[i] = controlTipLines[i] != null ? controlTipLines[i].text : null;
            return texts;
        }
    }

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Tips.Add(new HudTip(bodyText, isWarning));
    }

    // Writes the lines top down; holding an item, the first line is its drop hint.
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int line = 0;
        if (holdingItem && itemProperties != null && controlTipLines.Length > 0)
            controlTipLines[line++].text = "Drop " + itemProperties.itemName + " : [G]";
        if (allLines == null) return;
        foreach (string text in allLines)
        {
            if (line >= controlTipLines.Length) break;
            controlTipLines[line++].text = text;
        }
    }

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines)
            if (line != null) line.text = "";
    }
}
