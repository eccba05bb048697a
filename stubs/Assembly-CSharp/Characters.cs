// Plain stand-in of the game's Assembly-CSharp (characters, players, luggage) for running the
// plug-in off the game. Only what the plug-in calls is declared, with plain behaviour.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

public enum BodypartType
{
    Hip,
    Torso,
    Head,
}

/// <summary>A body part of a character; a child object found by Character.GetBodypart.</summary>
public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

/// <summary>A character's live state.</summary>
public class CharacterData : MonoBehaviour
{
    /// <summary>Where the character stands; follows the character's root each frame.</summary>
    public Vector3 groundPos;
    /// <summary>Look angles (x yaw, y pitch).</summary>
    public Vector2 lookValues;
    /// <summary>The item in the character's hands, null when the hands are empty.</summary>
    public Item currentItem;
}

/// <summary>Puts items into a character's hands.</summary>
public class CharacterItems : MonoBehaviour
{
    public Character character;

    /// <summary>
    /// Network-spawns "0_Items/" + prefabName. Empty hands: the character holds it. Full hands: it
    /// lands on the ground next to the character and is woken for everyone.
    /// </summary>
    public void SpawnItemInHand(string itemPrefabName)
    {
        Character c = character != null ? character : GetComponent<Character>();
        if (c == null || c.data == null) throw new InvalidOperationException("CharacterItems has no character.");
        string path = "0_Items/" + itemPrefabName;
        if (c.data.currentItem == null)
        {
            GameObject go = PhotonNetwork.Instantiate(path, c.Center, Quaternion.identity);
            if (go == null) { Debug.LogError("SpawnItemInHand: could not instantiate " + path); return; }
            Item item = go.GetComponent<Item>();
            if (item != null) item.Interact(c);
            return;
        }
        Vector3 pos = c.transform.position + c.transform.forward * 1f;
        GameObject dropped = PhotonNetwork.Instantiate(path, pos, Quaternion.identity);
        if (dropped == null) { Debug.LogError("SpawnItemInHand: could not instantiate " + path); return; }
        PhotonView view = dropped.GetComponent<PhotonView>();
        if (view != null)
            view.RPC("SetKinematicRPC", RpcTarget.All, false, pos, Quaternion.identity);
        else if (dropped.GetComponent<Item>() != null)
            dropped.GetComponent<Item>().SetKinematicRPC(false, pos, Quaternion.identity);
    }
}

/// <summary>A playable (or bot) character. Awake adds its CharacterData and CharacterItems if missing.</summary>
public class Character : MonoBehaviourPun
{
    [Serializable]
    public class CharacterRefs
    {
        public CharacterItems items;
    }

    public static List<Character> AllCharacters = new List<Character>();
    /// <summary>This instance's own character; set in Start for a non-bot character whose view is mine, or by the host.</summary>
    public static Character localCharacter;

    public Player player;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;
    public bool isBot;
    /// <summary>What CanDoInput() answered in the last Update.</summary>
    public bool lastCanDoInput;

    /// <summary>The torso's position, or the root's without a torso.</summary>
    public Vector3 Center
    {
        get
        {
            Bodypart torso = GetBodypart(BodypartType.Torso);
            return torso != null ? torso.transform.position : transform.position;
        }
    }

    private void Awake()
    {
        if (!AllCharacters.Contains(this)) AllCharacters.Add(this);
        if (data == null) data = GetComponent<CharacterData>();
        if (data == null) data = gameObject.AddComponent<CharacterData>();
        if (refs == null) refs = new CharacterRefs();
        if (refs.items == null) refs.items = GetComponent<CharacterItems>();
        if (refs.items == null) refs.items = gameObject.AddComponent<CharacterItems>();
        refs.items.character = this;
    }

    private void Start()
    {
        if (localCharacter == null && !isBot && photonView != null && photonView.IsMine)
            localCharacter = this;
    }

    private void Update()
    {
        if (data != null) data.groundPos = transform.position;
        lastCanDoInput = CanDoInput();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
            if (part.partType == type) return part;
        return null;
    }

    /// <summary>False while a window blocks input or the pause menu is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput()
    {
        GUIManager gm = GUIManager.instance;
        if (gm == null) return true;
        return !gm.windowBlockingInput && !gm.pauseMenuOpen;
    }
}

/// <summary>A player's inventory: three pockets, a backpack slot and a temp slot.</summary>
public class Player : MonoBehaviourPun
{
    /// <summary>This instance's own player; set in Start when its view is mine, or by the host.</summary>
    public static Player localPlayer;

    public PhotonView view;
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
    }

    private void Start()
    {
        if (view == null) view = GetComponent<PhotonView>();
        if (localPlayer == null && view != null && view.IsMine)
            localPlayer = this;
    }

    private void OnDestroy()
    {
        if (localPlayer == this) localPlayer = null;
    }

    /// <summary>Replaces this instance's slot contents with the synced ones (items by database id).</summary>
    [PunRPC]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        InventorySyncData sync = IBinarySerializable.FromManagedArray<InventorySyncData>(data);
        for (int i = 0; i < itemSlots.Length; i++)
        {
            if (i < sync.slots.Length) sync.slots[i].ApplyTo(itemSlots[i]);
            else itemSlots[i].EmptyOut();
        }
        sync.backpack.ApplyTo(backpackSlot);
        if (sync.backpackSlots != null && !backpackSlot.IsEmpty())
        {
            BackpackData pack;
            if (!backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out pack))
                pack = backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            for (int i = 0; i < pack.itemSlots.Length; i++)
            {
                if (i < sync.backpackSlots.Length) sync.backpackSlots[i].ApplyTo(pack.itemSlots[i]);
                else pack.itemSlots[i].EmptyOut();
            }
        }
        sync.tempSlot.ApplyTo(tempFullSlot);
    }
}

public static class PlayerHandler
{
    /// <summary>Every live non-bot character.</summary>
    public static List<Character> GetAllPlayerCharacters()
    {
        return Character.AllCharacters.FindAll(c => c != null && !c.isBot);
    }
}

public static class GlobalEvents
{
    /// <summary>Raised on the opener's instance when a character opens a luggage.</summary>
    public static Action<Luggage, Character> OnLuggageOpened;
}

/// <summary>A closed luggage box; Interact opens it for everyone.</summary>
public class Luggage : MonoBehaviourPun
{
    public bool isOpen;

    public void Interact(Character interactor)
    {
        if (isOpen) return;
        if (GlobalEvents.OnLuggageOpened != null) GlobalEvents.OnLuggageOpened(this, interactor);
        photonView.RPC("OpenLuggageRPC", RpcTarget.All);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC()
    {
        isOpen = true;
    }
}
