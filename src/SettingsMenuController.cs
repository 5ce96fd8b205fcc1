/*
 * Runs the settings panel. Opening it pauses the game by saving Time.timeScale and setting it to
 * 0, and closing it restores the saved value. It forwards language choices from a legacy or
 * TextMeshPro dropdown to Lean Localization, using the option index into languageNames. It also
 * mutes all audio through AudioListener.volume and stores that choice in PlayerPrefs. Awake wires
 * every control, fills and syncs the dropdowns and applies the saved mute state before it opens or
 * hides the menu.
 */
using System.Collections.Generic;

using Lean.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMenuController : MonoBehaviour
{
    private const string MutedPlayerPrefsKey = "Settings.AudioMuted";

    public bool IsOpen { get; private set; }
    public bool IsMuted { get; private set; }
    /// <summary>
    /// One value for all instances. Any instance that opens sets it to true, and any instance that
    /// closes or is destroyed sets it to false.
    /// </summary>
    public static bool IsAnySettingsMenuOpen { get; private set; }

    [Header("Menu")]
    [SerializeField] private GameObject settingsMenuRoot;
    [SerializeField] private Button openButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button quitButton;
    [SerializeField] private bool startClosed = true;
    [SerializeField] private bool pauseGameWhileOpen = true;

    [Header("Localization")]
    [Tooltip("Optional. If empty, all active LeanLocalization instances are changed.")]
    [SerializeField] private LeanLocalization leanLocalization;
    [Tooltip("Exact Lean Localization language names, in dropdown order.")]
    [SerializeField] private string[] languageNames = { "Chinese", "Japanese", "English" };
    [Tooltip("Player-facing native names. Index must match Language Names.")]
    [SerializeField] private string[] languageDisplayNames = { "简体中文", "日本語", "English" };
    [SerializeField] private Dropdown languageDropdown;
    [SerializeField] private TMP_Dropdown languageTMPDropdown;
    [SerializeField] private bool populateLanguageDropdown = true;

    [Header("Audio")]
    [Tooltip("Optional Toggle. Checked means all game audio is muted.")]
    [SerializeField] private Toggle muteToggle;
    [Tooltip("Save the player's mute choice between game launches.")]
    [SerializeField] private bool saveMutePreference = true;

    /// <summary>
    /// Holds the time scale in effect when the menu last opened with pausing on, restored on close
    /// and on destroy. For example, at 0.5 opening sets 0 and closing restores 0.5.
    /// </summary>
    private float timeScaleBeforeOpen = 1f;

    private void Awake()
    {
        if (openButton != null)
        {
            openButton.onClick.AddListener(OpenSettings);
        }

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(CloseSettings);
        }

        if (quitButton != null)
        {
            quitButton.onClick.AddListener(QuitGame);
        }

        // Dropdowns and audio are set up before the menu may open, so OpenSettings syncs an
        // already populated dropdown.
        SetupLanguageDropdowns();
        SetupAudioControl();

        if (startClosed)
        {
            SetMenuVisible(false);
        }
        else
        {
            OpenSettings();
        }
    }

    private void OnDestroy()
    {
        if (openButton != null)
        {
            openButton.onClick.RemoveListener(OpenSettings);
        }

        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(CloseSettings);
        }

        if (quitButton != null)
        {
            quitButton.onClick.RemoveListener(QuitGame);
        }

        if (languageDropdown != null)
        {
            languageDropdown.onValueChanged.RemoveListener(SetLanguageByIndex);
        }

        if (languageTMPDropdown != null)
        {
            languageTMPDropdown.onValueChanged.RemoveListener(SetLanguageByIndex);
        }

        if (muteToggle != null)
        {
            muteToggle.onValueChanged.RemoveListener(SetMuted);
        }

        // Restores the time scale only if this menu paused it, so destroying a closed menu leaves
        // Time.timeScale alone.
        if (IsOpen && pauseGameWhileOpen)
        {
            Time.timeScale = timeScaleBeforeOpen;
        }

        IsAnySettingsMenuOpen = false;
    }

    public void OpenSettings()
    {
        if (IsOpen)
        {
            return;
        }

        IsOpen = true;
        IsAnySettingsMenuOpen = true;
        if (pauseGameWhileOpen)
        {
            timeScaleBeforeOpen = Time.timeScale;
            Time.timeScale = 0f;
        }

        SetMenuVisible(true);
        // The language may have changed elsewhere while the menu was closed, so the dropdowns are
        // synced on every open.
        SyncLanguageDropdowns();
    }

    public void CloseSettings()
    {
        if (!IsOpen)
        {
            // Hiding even when already closed keeps stray calls from leaving the panel visible,
            // without touching the time scale.
            SetMenuVisible(false);
            return;
        }

        IsOpen = false;
        IsAnySettingsMenuOpen = false;
        if (pauseGameWhileOpen)
        {
            Time.timeScale = timeScaleBeforeOpen;
        }

        SetMenuVisible(false);
    }

    public void ToggleSettings()
    {
        if (IsOpen)
        {
            CloseSettings();
        }
        else
        {
            OpenSettings();
        }
    }

    public void SetLanguage(string languageName)
    {
        if (string.IsNullOrWhiteSpace(languageName))
        {
            return;
        }

        // A specific instance takes precedence. With none set, the static SetCurrentLanguageAll is
        // used instead.
        if (leanLocalization != null)
        {
            leanLocalization.CurrentLanguage = languageName;
        }
        else
        {
            LeanLocalization.SetCurrentLanguageAll(languageName);
        }

        // Re-syncing keeps both dropdowns showing the new language when code, rather than a
        // dropdown, changes it.
        SyncLanguageDropdowns();
    }

    /// <summary>
    /// Dropdown indices map straight into languageNames. With the defaults, index 2 selects
    /// "English", while 3 or -1 logs a warning and changes nothing.
    /// </summary>
    public void SetLanguageByIndex(int languageIndex)
    {
        if (languageNames == null || languageIndex < 0 || languageIndex >= languageNames.Length)
        {
            Debug.LogWarning($"Language index {languageIndex} is not configured.", this);
            return;
        }

        SetLanguage(languageNames[languageIndex]);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private void SetupAudioControl()
    {
        // The saved value is read only when saving is enabled. A missing key gives 0, so the first
        // launch is unmuted.
        bool shouldMute = saveMutePreference && PlayerPrefs.GetInt(MutedPlayerPrefsKey, 0) == 1;

        if (muteToggle != null)
        {
            muteToggle.onValueChanged.AddListener(SetMuted);
            // SetIsOnWithoutNotify keeps startup from calling SetMuted, which would rewrite the
            // saved preference.
            muteToggle.SetIsOnWithoutNotify(shouldMute);
        }

        ApplyMutedState(shouldMute, save: false);
    }

    public void SetMuted(bool muted)
    {
        ApplyMutedState(muted, save: true);
    }

    public void ToggleMuted()
    {
        SetMuted(!IsMuted);
    }

    public void SetSoundEnabled(bool enabled)
    {
        SetMuted(!enabled);
    }

    /// <summary>
    /// AudioListener.volume is global, so muting silences all audio, and unmuting always sets it
    /// back to 1. The toggle is updated without notification, so calls from ToggleMuted or
    /// SetSoundEnabled do not loop back into SetMuted.
    /// </summary>
    private void ApplyMutedState(bool muted, bool save)
    {
        IsMuted = muted;
        AudioListener.volume = muted ? 0f : 1f;

        if (muteToggle != null)
        {
            muteToggle.SetIsOnWithoutNotify(muted);
        }

        if (save && saveMutePreference)
        {
            PlayerPrefs.SetInt(MutedPlayerPrefsKey, muted ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// The open button is hidden while the panel is shown, and shown while the panel is hidden.
    /// </summary>
    private void SetMenuVisible(bool visible)
    {
        if (settingsMenuRoot != null)
        {
            settingsMenuRoot.SetActive(visible);
        }

        if (openButton != null)
        {
            openButton.gameObject.SetActive(!visible);
        }
    }

    private void SetupLanguageDropdowns()
    {
        if (languageDropdown != null)
        {
            languageDropdown.onValueChanged.AddListener(SetLanguageByIndex);
        }

        if (languageTMPDropdown != null)
        {
            languageTMPDropdown.onValueChanged.AddListener(SetLanguageByIndex);
        }

        // Both dropdowns get the same list in languageNames order, so option i corresponds to
        // languageNames[i]. A missing or blank display name falls back to the language name: with
        // only two display names, the third option would read "English". With populating off,
        // existing options must already follow that order.
        if (populateLanguageDropdown && languageNames != null)
        {
            List<string> options = new List<string>();
            for (int i = 0; i < languageNames.Length; i++)
            {
                string displayName = languageDisplayNames != null && i < languageDisplayNames.Length
                    ? languageDisplayNames[i]
                    : null;
                options.Add(string.IsNullOrWhiteSpace(displayName) ? languageNames[i] : displayName);
            }

            if (languageDropdown != null)
            {
                languageDropdown.ClearOptions();
                languageDropdown.AddOptions(options);
            }

            if (languageTMPDropdown != null)
            {
                languageTMPDropdown.ClearOptions();
                languageTMPDropdown.AddOptions(options);
            }
        }

        SyncLanguageDropdowns();
    }

    private void SyncLanguageDropdowns()
    {
        if (languageNames == null || languageNames.Length == 0)
        {
            return;
        }

        string currentLanguage = leanLocalization != null
            ? leanLocalization.CurrentLanguage
            : LeanLocalization.GetFirstCurrentLanguage();

        // The match is exact and case-sensitive. If the current language is not listed, the
        // dropdowns keep whatever they already show.
        int currentIndex = System.Array.IndexOf(languageNames, currentLanguage);
        if (currentIndex < 0)
        {
            return;
        }

        if (languageDropdown != null)
        {
            // Setting the value without notifying avoids calling SetLanguageByIndex, which would
            // lead back into this method.
            languageDropdown.SetValueWithoutNotify(currentIndex);
            languageDropdown.RefreshShownValue();
        }

        if (languageTMPDropdown != null)
        {
            languageTMPDropdown.SetValueWithoutNotify(currentIndex);
            languageTMPDropdown.RefreshShownValue();
        }
    }
}
