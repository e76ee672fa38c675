// Stand-in for the game's session objects (Game, PlayerProfile, MessageHud, Hud, GameCamera,
// PlayerController) and where the game prints; written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

/// <summary>Every line the game shows (console, HUD messages, saves), also written to Console.Out.</summary>
public static class GameOutput
{
    public static readonly List<string> Lines = new List<string>();

    public static void Print(string line)
    {
        Lines.Add(line);
        System.Console.Out.WriteLine(line);
    }
}

/// <summary>A character as saved: name, id, body model and custom data, one file a character.</summary>
public class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID;
    public int m_model;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private sealed class Saved
    {
        public string Name { get; set; }
        public long Id { get; set; }
        public int Model { get; set; }
        public Dictionary<string, string> CustomData { get; set; }
    }

    public static string PathFor(string dir, string name)
    {
        return Path.Combine(dir, "characters", name + ".json");
    }

    /// <summary>Copies what the player holds into the profile.</summary>
    public void SavePlayerData(Player player)
    {
        m_playerID = player.GetPlayerID();
        m_model = player.GetPlayerModel();
        m_customData = new Dictionary<string, string>(player.m_customData);
    }

    public string Save(string dir)
    {
        string path = PathFor(dir, m_playerName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var saved = new Saved { Name = m_playerName, Id = m_playerID, Model = m_model, CustomData = m_customData };
        File.WriteAllText(path, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    /// <summary>The saved profile of that name, or null when there is none.</summary>
    public static PlayerProfile Load(string dir, string name)
    {
        string path = PathFor(dir, name);
        if (!File.Exists(path)) return null;
        Saved saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
        return new PlayerProfile
        {
            m_playerName = saved.Name ?? name,
            m_playerID = saved.Id,
            m_model = saved.Model,
            m_customData = saved.CustomData ?? new Dictionary<string, string>()
        };
    }
}

/// <summary>The running session: the profile being played and where profiles are saved.</summary>
public class Game : MonoBehaviour
{
    private static Game m_instance;
    public static Game instance { get { return m_instance; } }

    public PlayerProfile m_playerProfile;
    public string m_saveDir = ".";

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Copies the local player into its profile and writes the profile file.</summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        string path = m_playerProfile.Save(m_saveDir);
        GameOutput.Print("[game] profile saved: " + path);
    }
}

/// <summary>On-screen messages, printed here.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private static MessageHud m_instance;
    public static MessageHud instance { get { return m_instance; } }

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void ShowMessage(MessageType type, string text)
    {
        GameOutput.Print("[message " + type + "] " + text);
    }
}

/// <summary>The in-world HUD's root.</summary>
public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance { get { return m_instance; } }

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
}

/// <summary>The world's camera: follows the local player and captures the mouse unless a menu is open.</summary>
public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance { get { return m_instance; } }

    /// <summary>A game menu is open (the cursor stays free, the avatar takes no input).</summary>
    public bool m_menuOpen;
    /// <summary>Where the camera sits relative to the local player's root.</summary>
    public Vector3 m_offset = new Vector3(0f, 1.8f, -3f);

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null) transform.position = p.transform.position + m_offset;
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        if (m_menuOpen)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}

/// <summary>Reads the player's controls each frame, when the game lets input through.</summary>
public class PlayerController : MonoBehaviour
{
    /// <summary>What TakeInput answered on the last frame (the host reads it).</summary>
    public bool m_inputTaken;
    public bool m_lookTaken;
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    private void Update()
    {
        // Movement and look are asked separately, as the game does.
        m_inputTaken = TakeInput(false);
        m_lookTaken = TakeInput(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look)
    {
        if (m_character == null || Player.m_localPlayer != m_character || m_character.IsDead()) return false;
        // Looking around also needs the captured mouse.
        if (look && Cursor.lockState != CursorLockMode.Locked) return false;
        return GameCamera.instance == null || !GameCamera.instance.m_menuOpen;
    }
}
