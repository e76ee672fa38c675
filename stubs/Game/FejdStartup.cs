// Stand-in for the game's start screen (FejdStartup): the new-character screen, its preview player
// and the character it creates; written for this project.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup m_instance;
    public static FejdStartup instance { get { return m_instance; } }

    /// <summary>The character the last new-character screen created, until a world takes it.</summary>
    public static PlayerProfile m_createdProfile;

    /// <summary>Active while the new-character screen is up.</summary>
    public GameObject m_newCharacterPanel;
    /// <summary>The screen's own Done button; this stand-in has none.</summary>
    public Button m_csNewCharacterDone;
    /// <summary>Builds a preview player with the given body model (the host's world builder).</summary>
    public Func<int, Player> m_makePreview;
    private Player m_playerInstance;

    private void Awake()
    {
        m_instance = this;
        m_newCharacterPanel = new GameObject("NewCharacterPanel");
        m_newCharacterPanel.transform.SetParent(transform, false);
        m_newCharacterPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        ClearPreview();
        if (m_instance == this) m_instance = null;
    }

    public Player GetPreviewPlayer() { return m_playerInstance; }

    /// <summary>The screen's "New character" button: shows the screen with a fresh preview.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCharacterNew()
    {
        m_newCharacterPanel.SetActive(true);
        SetupCharacterPreview(0);
    }

    /// <summary>The screen's Done: creates the character from the preview and leaves the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterDone()
    {
        if (m_playerInstance != null)
        {
            var profile = new PlayerProfile { m_playerName = m_playerInstance.GetPlayerName() };
            profile.SavePlayerData(m_playerInstance);
            m_createdProfile = profile;
            GameOutput.Print("[game] character created (model " + profile.m_model + ", " + profile.m_customData.Count + " custom data entries)");
        }
        m_newCharacterPanel.SetActive(false);
        ClearPreview();
    }

    /// <summary>The screen's Cancel: leaves the screen, nothing is created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCharacterCancel()
    {
        m_newCharacterPanel.SetActive(false);
        ClearPreview();
    }

    /// <summary>The screen's male/female switch: a new preview player with that body model.</summary>
    public void SetupCharacterPreview(int model)
    {
        ClearPreview();
        if (m_makePreview != null) m_playerInstance = m_makePreview(model);
    }

    private void ClearPreview()
    {
        if (m_playerInstance != null) Destroy(m_playerInstance.gameObject);
        m_playerInstance = null;
    }
}
