// Stand-in for the host game's small singletons: GameNetworkManager (which player this process plays), SoundManager
// (shared audio sources and clips), HUDManager (landing header, tips, camera shake) and Terminal (screen text).
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioSource tempAudio1;
    public AudioSource tempAudio2;
    public AudioClip[] waterSplashSFX = new AudioClip[0];

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI planetInfoHeaderText;
    public TextMeshProUGUI planetInfoSummaryText;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public Animator tipsPanelAnimator;
    public AudioSource UIAudio;
    /// <summary>The last screen shake asked for (the stand-in has no camera to shake).</summary>
    public ScreenShakeType lastScreenShake;
    public int screenShakeCount;

    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Shows a tip in the tips panel and prints it.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
        if (tipsPanelAnimator != null) tipsPanelAnimator.SetTrigger(isWarning ? "TriggerWarning" : "TriggerHint");
        Debug.Log($"[HUD] {(isWarning ? "Warning" : "Tip")}: {headerText} | {bodyText}");
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        lastScreenShake = shakeType;
        screenShakeCount++;
    }
}

/// <summary>Stand-in for the ship terminal: only the text processing and the screen fields src/ reads.</summary>
public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public TextMeshProUGUI inputFieldText;
    public int groupCredits = 60;

    /// <summary>Fills the node's text placeholders; the result is what the screen shows.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string text = modifiedDisplayText ?? "";
        text = text.Replace("[planetTime]", "");
        text = text.Replace("[playerCredits]", "$" + groupCredits);
        if (node != null) text = text.Replace("[totalCost]", "$" + node.itemCost);
        text = text.Replace("[currentPlanetTime]", TimeOfDay.Instance != null ? TimeOfDay.Instance.ClockText() : "");
        return text;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int itemCost;
}
