// Plain stand-in of the game's Assembly-CSharp (items, slots, item data, inventory sync) for
// running the plug-in off the game. Only what the plug-in calls is declared, with plain behaviour.
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

/// <summary>Every item prefab of the game, by id. The host creates it and sets SingletonAsset&lt;ItemDatabase&gt;.Instance.</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    /// <summary>Host setup helper: rebuilds itemLookup from Objects by each item's itemID.</summary>
    public void RebuildLookup()
    {
        itemLookup.Clear();
        foreach (Item item in Objects)
            if (item != null && !itemLookup.ContainsKey(item.itemID))
                itemLookup[item.itemID] = item;
    }

    public static bool TryGetItem(ushort id, out Item item)
    {
        item = null;
        ItemDatabase db = Instance;
        if (db == null || db.itemLookup == null) return false;
        return db.itemLookup.TryGetValue(id, out item) && item != null;
    }
}

/// <summary>An item in the world (or, as a prefab, an item kind). Lives on a GameObject with a PhotonView.</summary>
public class Item : MonoBehaviourPun
{
    [Serializable]
    public class ItemUIData
    {
        /// <summary>Localization key or plain name, e.g. "NAME_ROPE".</summary>
        public string itemName;
        public Texture2D icon;

        public Texture2D GetIcon() { return icon; }
    }

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    /// <summary>The character holding this item in its hands, null when it lies in the world.</summary>
    public Character holderCharacter;
    /// <summary>True while physics is off (just spawned, or held); SetKinematicRPC(false, …) wakes it.</summary>
    public bool isKinematic = true;

    public string GetName()
    {
        return LocalizedText.GetText(UIData != null ? UIData.itemName : null);
    }

    /// <summary>
    /// The character picks the item up into its hands if they are empty, on every instance in the
    /// room; otherwise it stays put.
    /// </summary>
    public void Interact(Character interactor)
    {
        if (interactor == null || interactor.data == null || holderCharacter != null) return;
        if (interactor.data.currentItem != null) return;
        if (photonView != null && interactor.photonView != null && PhotonNetwork.InRoom)
            photonView.RPC("PickUpRPC", RpcTarget.All, interactor.photonView.ViewID);
        else
            PickUp(interactor);
    }

    [PunRPC]
    public void PickUpRPC(int characterViewId)
    {
        PhotonView view = PhotonView.Find(characterViewId);
        Character character = view != null ? view.GetComponent<Character>() : null;
        if (character != null && character.data != null) PickUp(character);
    }

    private void PickUp(Character interactor)
    {
        interactor.data.currentItem = this;
        holderCharacter = interactor;
        isKinematic = true;
        transform.position = interactor.Center;
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        isKinematic = value;
        transform.position = position;
        transform.rotation = rotation;
    }
}

/// <summary>One inventory slot: holds an item kind (its prefab) and that item's instance data.</summary>
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID)
    {
        itemSlotID = slotID;
    }

    public bool IsEmpty()
    {
        return prefab == null;
    }

    public void SetItem(Item itemPrefab, ItemInstanceData itemData)
    {
        prefab = itemPrefab;
        data = itemData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    public override string ToString()
    {
        return IsEmpty() ? "(empty)" : prefab.name;
    }
}

/// <summary>The slot a worn backpack sits in; the pack's contents live in its data under DataEntryKey.BackpackData.</summary>
public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID)
    {
    }
}

public enum DataEntryKey : byte
{
    BackpackData,
}

/// <summary>Base of the values an item's instance data can hold.</summary>
public abstract class DataEntryValue
{
}

/// <summary>The contents of a backpack.</summary>
public class BackpackData : DataEntryValue
{
    public const int SlotCount = 4;

    public ItemSlot[] itemSlots;

    public BackpackData()
    {
        itemSlots = new ItemSlot[SlotCount];
        for (int i = 0; i < itemSlots.Length; i++)
            itemSlots[i] = new ItemSlot((byte)i);
    }

    public void AddItem(Item prefab, ItemInstanceData data, byte backpackSlotID)
    {
        itemSlots[backpackSlotID].SetItem(prefab, data);
    }
}

/// <summary>Per-item state, keyed by a Guid, with typed entries.</summary>
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        DataEntryValue raw;
        if (data.TryGetValue(key, out raw) && raw is T typed)
        {
            value = typed;
            return true;
        }
        value = null;
        return false;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        T value = new T();
        data[key] = value;
        return value;
    }
}

/// <summary>All item instance data known to this game instance, by Guid.</summary>
public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> Known = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData data)
    {
        if (data != null) Known[data.guid] = data;
    }

    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data)
    {
        return Known.TryGetValue(guid, out data);
    }
}

/// <summary>
/// A player's slot contents on the wire: pockets, backpack (with its pack slots) and the temp slot.
/// Items travel as database ids plus their instance-data Guid.
/// </summary>
public struct InventorySyncData : IBinarySerializable
{
    public struct SlotData
    {
        public bool hasItem;
        public ushort itemID;
        public Guid guid;

        public static SlotData From(ItemSlot slot)
        {
            var d = new SlotData();
            if (slot != null && !slot.IsEmpty())
            {
                d.hasItem = true;
                d.itemID = slot.prefab.itemID;
                d.guid = slot.data != null ? slot.data.guid : Guid.Empty;
            }
            return d;
        }

        public void Write(BinaryWriter w)
        {
            w.Write(hasItem);
            if (!hasItem) return;
            w.Write(itemID);
            w.Write(guid.ToByteArray());
        }

        public static SlotData Read(BinaryReader r)
        {
            var d = new SlotData { hasItem = r.ReadBoolean() };
            if (!d.hasItem) return d;
            d.itemID = r.ReadUInt16();
            d.guid = new Guid(r.ReadBytes(16));
            return d;
        }

        /// <summary>Puts this content into a local slot: the item is looked up by id in the ItemDatabase.</summary>
        public void ApplyTo(ItemSlot slot)
        {
            if (slot == null) return;
            Item prefab;
            if (!hasItem || !ItemDatabase.TryGetItem(itemID, out prefab))
            {
                slot.EmptyOut();
                return;
            }
            ItemInstanceData instance;
            if (!ItemInstanceDataHandler.TryGetInstanceData(guid, out instance))
            {
                instance = new ItemInstanceData(guid);
                ItemInstanceDataHandler.AddInstanceData(instance);
            }
            slot.SetItem(prefab, instance);
        }
    }

    public SlotData[] slots;
    public SlotData backpack;
    /// <summary>The backpack's pack slots, or null when the backpack holds no BackpackData.</summary>
    public SlotData[] backpackSlots;
    public SlotData tempSlot;

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        int n = itemSlots != null ? itemSlots.Length : 0;
        slots = new SlotData[n];
        for (int i = 0; i < n; i++)
            slots[i] = SlotData.From(itemSlots[i]);
        backpack = SlotData.From(backpackSlot);
        backpackSlots = null;
        BackpackData pack;
        if (backpack.hasItem && backpackSlot.data != null
            && backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out pack) && pack.itemSlots != null)
        {
            backpackSlots = new SlotData[pack.itemSlots.Length];
            for (int i = 0; i < backpackSlots.Length; i++)
                backpackSlots[i] = SlotData.From(pack.itemSlots[i]);
        }
        tempSlot = SlotData.From(tempFullSlot);
    }

    public void Serialize(BinaryWriter writer)
    {
        SlotData[] s = slots ?? new SlotData[0];
        writer.Write((byte)s.Length);
        foreach (SlotData d in s) d.Write(writer);
        backpack.Write(writer);
        writer.Write(backpackSlots != null);
        if (backpackSlots != null)
        {
            writer.Write((byte)backpackSlots.Length);
            foreach (SlotData d in backpackSlots) d.Write(writer);
        }
        tempSlot.Write(writer);
    }

    public void Deserialize(BinaryReader reader)
    {
        slots = new SlotData[reader.ReadByte()];
        for (int i = 0; i < slots.Length; i++) slots[i] = SlotData.Read(reader);
        backpack = SlotData.Read(reader);
        backpackSlots = null;
        if (reader.ReadBoolean())
        {
            backpackSlots = new SlotData[reader.ReadByte()];
            for (int i = 0; i < backpackSlots.Length; i++) backpackSlots[i] = SlotData.Read(reader);
        }
        tempSlot = SlotData.Read(reader);
    }
}
