// Stand-in for the game's characters (Character, Humanoid, Player); written for this project.
// The movement state is plain fields the host sets; the players' look lives in VisEquipment.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A ship a player can steer; only its presence is asked about.</summary>
public class Ship : MonoBehaviour
{
}

public class Character : MonoBehaviour
{
    /// <summary>The eye point the camera looks from.</summary>
    public Transform m_eye;
    /// <summary>The rendered model under the character's root ("Visual").</summary>
    public GameObject m_visual;

    // What the character is doing; the host sets these.
    public Vector3 m_currentVel;
    public bool m_onGround = true;
    public bool m_running;
    public bool m_crouching;
    public bool m_swimming;
    public bool m_sitting;
    public bool m_sleeping;
    public bool m_inAttack;
    public bool m_blocking;
    public bool m_dead;

    public GameObject GetVisual() { return m_visual; }
    public Vector3 GetVelocity() { return m_currentVel; }
    public bool IsOnGround() { return m_onGround; }
    public bool IsRunning() { return m_running; }
    public bool IsCrouching() { return m_crouching; }
    public bool IsSwimming() { return m_swimming; }
    public bool IsSitting() { return m_sitting; }
    public bool IsSleeping() { return m_sleeping; }
    public bool InAttack() { return m_inAttack; }
    public bool IsBlocking() { return m_blocking; }
    public bool IsDead() { return m_dead; }

    /// <summary>A message to this character; only a player shows it.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Wears a chest or legs item: the previous one of that slot comes off and the visual follows.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        VisEquipment vis = GetComponent<VisEquipment>();
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
        {
            if (m_chestItem != null) m_chestItem.m_equipped = false;
            m_chestItem = item;
            if (vis != null) vis.SetChestItem(name);
        }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs)
        {
            if (m_legItem != null) m_legItem.m_equipped = false;
            m_legItem = item;
            if (vis != null) vis.SetLegItem(name);
        }
        else
        {
            return false;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>Takes a worn item off; its slot then shows nothing.</summary>
    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        VisEquipment vis = GetComponent<VisEquipment>();
        if (item == m_chestItem)
        {
            m_chestItem = null;
            if (vis != null) vis.SetChestItem(null);
        }
        if (item == m_legItem)
        {
            m_legItem = null;
            if (vis != null) vis.SetLegItem(null);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public string m_playerName = "";
    public bool m_attached;
    public bool m_attachedToShip;
    public Ship m_controlledShip;
    /// <summary>What TakeInput answered on the last frame (the host reads it).</summary>
    public bool m_inputTaken;

    public static List<Player> GetAllPlayers() { return s_players; }

    private void Awake()
    {
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        // Only the local player reads the keys, and only when TakeInput allows it.
        if (m_localPlayer != this) return;
        m_inputTaken = TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        // No input while dead, asleep or while the cursor is free for a menu.
        if (IsDead() || IsSleeping()) return false;
        return GameCamera.instance == null || !GameCamera.instance.m_menuOpen;
    }

    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public bool IsAttached() { return m_attached; }
    public bool IsAttachedToShip() { return m_attachedToShip; }
    public Ship GetControlledShip() { return m_controlledShip; }

    public int GetPlayerModel()
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        return vis != null ? vis.GetModelIndex() : 0;
    }

    public void SetPlayerModel(int index)
    {
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetModel(index);
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        // Only the local player's messages reach the screen.
        if (m_localPlayer != this) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
        else GameOutput.Print("[message " + type + "] " + msg);
    }
}
