/*
 * Delivers an item from the shop's item database to the player with a given Photon actor number,
 * and refuses when inside a room on a client that is not the master client. GiveToActor looks up
 * the prefab and the recipient, then tries each route in turn and stops at the first that works:
 * an empty pocket, an empty slot in the equipped backpack, a spawn into the character's hands,
 * then a networked pickup on the ground in front of the character. Slot placements register fresh
 * instance data and then send the whole inventory to the other clients. Spawned or dropped items
 * rely on network instantiation instead. Failures are logged and returned as GrantResult.Failed
 * rather than thrown.
 */
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;

namespace Summit_Supply_Shop
{
    // Hands a database item to a player. Only the host may do this.
    //
    //  Target order: a free pocket, then a free backpack slot, then the buyer's hands, and
    //  finally the ground beside the buyer.
    internal static class ItemGrant
    {
        // actorNumber: the recipient's Photon actor number.
        // itemId: the shop id of the item to hand over.
        public static GrantResult GiveToActor(int actorNumber, ushort itemId)
        {
            // Any exception from game or network calls becomes a logged Failed result, so the shop
            // caller never sees it thrown.
            try
            {
                // Outside a room this check passes, so offline play can still grant items. Inside
                // a room only the master client goes on.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    Plugin.LogError("Only the host can hand out shop items.");
                    return GrantResult.Failed;
                }

                Item prefab;
                // The extra null test also rejects a catalogue entry whose prefab has been
                // destroyed, since Unity objects compare equal to null then.
                if (!ItemCatalog.TryGetPrefab(itemId, out prefab) || prefab == null)
                {
                    Plugin.LogError("Shop item " + itemId + " is not in the item database.");
                    return GrantResult.Failed;
                }

                Character character = FindCharacter(actorNumber);
                // When no character is found, FindPlayer repeats the same search and can only
                // return the local player. Character then stays null, so the hand and ground steps
                // below cannot succeed for that recipient.
                Player player = character != null ? character.player : FindPlayer(actorNumber);
                if (player == null)
                {
                    Plugin.LogError("Actor " + actorNumber + " has no spawned player, cannot deliver " + prefab.name + ".");
                    return GrantResult.Failed;
                }

                // A pocket slot takes the item itself and syncs with the inventory.
                if (TryAddToAnyPocket(player, prefab))
                {
                    // The slot was changed only on this machine, so the other clients are sent the
                    // new inventory.
                    SyncInventory(player);
                    Plugin.LogInfo("Gave " + prefab.name + " into a pocket for actor " + actorNumber + ".");
                    return GrantResult.Pocket;
                }

                // The open backpack next.
                if (TryAddToPackAny(player, prefab))
                {
                    SyncInventory(player);
                    Plugin.LogInfo("Gave " + prefab.name + " into a backpack for actor " + actorNumber + ".");
                    return GrantResult.Backpack;
                }

                // No free slot: spawn it into the buyer's hands.
                if (TrySpawnInHand(character, prefab))
                {
                    Plugin.LogInfo("Spawned " + prefab.name + " into hands / at feet for actor " + actorNumber + ".");
                    // The hand spawn and the ground drop both report Dropped, so Describe gives
                    // the same "dropped at your feet" line for either.
                    return GrantResult.Dropped;
                }

                // Nowhere to keep it: it lands on the ground beside the buyer.
                if (TryDropNear(character, prefab))
                {
                    Plugin.LogInfo("Dropped " + prefab.name + " beside actor " + actorNumber + ".");
                    return GrantResult.Dropped;
                }

                // Reached when the character is null or every spawn and instantiate path returned
                // false or null.
                Plugin.LogError("Could not deliver " + prefab.name + " to actor " + actorNumber + ".");
                return GrantResult.Failed;
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("Item grant failed: " + ex);
                return GrantResult.Failed;
            }
        }

        // What a delivery said, for the shop dialogue's goodbye line.
        public static string Describe(GrantResult result)
        {
            switch (result)
            {
                // A pocket delivery adds no goodbye text. The default branch covers Failed and any
                // other value.
                case GrantResult.Pocket: return string.Empty;
                case GrantResult.Backpack: return "Packed into your bag.";
                case GrantResult.Dropped: return "Your hands were full, it dropped at your feet.";
                default: return "Delivery failed.";
            }
        }

        // The first free pocket wins.
        static bool TryAddToAnyPocket(Player player, Item prefab)
        {
            if (player == null || player.itemSlots == null || prefab == null)
                return false;
            // Slots are tried in index order, so the lowest-numbered empty pocket receives the
            // item.
            for (int i = 0; i < player.itemSlots.Length; i++)
            {
                if (TryAddToPocket(player, prefab, i))
                    return true;
            }
            return false;
        }

        static bool TryAddToPocket(Player player, Item prefab, int slotIndex)
        {
            if (player == null || player.itemSlots == null || prefab == null)
                return false;
            if (slotIndex < 0 || slotIndex >= player.itemSlots.Length)
                return false;

            ItemSlot slot = player.itemSlots[slotIndex];
            if (slot == null || !slot.IsEmpty())
                return false;

            // Each placement gets new GUID-keyed instance data, registered with the handler before
            // the slot refers to it.
            ItemInstanceData data = new ItemInstanceData(System.Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            slot.SetItem(prefab, data);
            // Success is read back from the slot rather than assumed from SetItem.
            return !slot.IsEmpty();
        }

        // The first free backpack slot wins.
        static bool TryAddToPackAny(Player player, Item prefab)
        {
            BackpackData pack;
            if (prefab == null || !TryGetPackData(player, out pack) || pack.itemSlots == null)
                return false;
            for (byte i = 0; i < pack.itemSlots.Length; i++)
            {
                if (TryAddToPack(pack, prefab, i))
                    return true;
            }
            return false;
        }

        // An empty backpack slot takes the item.
        static bool TryAddToPack(BackpackData pack, Item prefab, byte slotIndex)
        {
            if (pack == null || pack.itemSlots == null || prefab == null)
                return false;
            // The index is a byte, so only the upper bound needs checking.
            if (slotIndex >= pack.itemSlots.Length)
                return false;
            if (pack.itemSlots[slotIndex] == null || !pack.itemSlots[slotIndex].IsEmpty())
                return false;

            ItemInstanceData data = new ItemInstanceData(System.Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            pack.AddItem(prefab, data, slotIndex);
            // As with pockets, the slot is read back to confirm the item landed.
            return !pack.itemSlots[slotIndex].IsEmpty();
        }

        static bool TryGetPackData(Player player, out BackpackData pack)
        {
            pack = null;
            // No equipped backpack, or one without data, means the backpack step is skipped.
            if (player == null || player.backpackSlot == null || player.backpackSlot.IsEmpty() || player.backpackSlot.data == null)
                return false;
            // A backpack whose data has no contents entry gets an empty BackpackData registered,
            // so it can still take items.
            if (!player.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out pack) || pack == null)
                player.backpackSlot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
            // The second lookup alone decides the result, covering both the found and the newly
            // registered entry.
            return player.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out pack) && pack != null;
        }

        // Spawns the item into the character's hands through the game's own SpawnItemInHand.
        static bool TrySpawnInHand(Character character, Item prefab)
        {
            if (character == null || prefab == null)
                return false;

            // Both spawn paths address the prefab by object name, so an empty name ends this step.
            string prefabName = PrefabObjectName(prefab);
            if (string.IsNullOrEmpty(prefabName))
                return false;

            try
            {
                // If refs or items is null, control falls through to the fallback without logging
                // anything.
                if (character.refs != null && character.refs.items != null)
                {
                    // Success means only that the call returned without throwing. Nothing checks
                    // that the item reached the hands.
                    character.refs.items.SpawnItemInHand(prefabName);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("SpawnItemInHand failed for " + prefabName + ": " + ex.Message);
            }

            // Fallback: instantiate it from the items folder in front of the character and let them pick it up.
            try
            {
                // With a unit-scale torso this is 2 units ahead of the chest and 0.2 up, farther
                // out than the ground drop's 1.2.
                Vector3 spot = DropPosition(character, 2f, 0.2f);
                GameObject spawned = TryInstantiate("0_Items/" + prefabName, spot, Quaternion.identity);
                if (spawned == null)
                    return false;
                Item item = spawned.GetComponent<Item>();
                if (item != null)
                    item.Interact(character);
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("0_Items instantiate failed for " + prefabName + ": " + ex.Message);
                return false;
            }
        }

        // The item is instantiated as a pickup beside the player.
        static bool TryDropNear(Character character, Item prefab)
        {
            if (character == null || prefab == null || prefab.gameObject == null)
                return false;

            string prefabName = PrefabObjectName(prefab);
            // 1.2 ahead and 0.35 up, with a random yaw so repeated drops do not all face one way.
            Vector3 pos = DropPosition(character, 1.2f, 0.35f);
            Quaternion rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            // Item room first, then the items folder, then the bare prefab name.
            GameObject drop = TryInstantiateItemRoom(prefabName, pos, rot)
                ?? TryInstantiate("0_Items/" + prefabName, pos, rot)
                ?? TryInstantiate(prefabName, pos, rot);
            // Each helper logs its exception and returns null, so the ?? chain moves on to the
            // next path. Null here means all three paths failed.
            if (drop == null)
                return false;

            try
            {
                // Wake its physics so it does not float where it spawned.
                PhotonView view = drop.GetComponent<PhotonView>();
                // AllBuffered also delivers the non-kinematic state, position and rotation to
                // clients that join later.
                if (view != null)
                    view.RPC("SetKinematicRPC", RpcTarget.AllBuffered, false, drop.transform.position, drop.transform.rotation);
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("Dropped " + prefabName + " but could not wake its physics: " + ex.Message);
            }
            // The object exists even if waking its physics failed, so the drop still counts as
            // delivered.
            return true;
        }

        // The item prefab's object name with any "(Clone)" suffix removed.
        static string PrefabObjectName(Item prefab)
        {
            if (prefab == null)
                return string.Empty;
            string name = prefab.gameObject != null ? prefab.gameObject.name : prefab.name;
            if (string.IsNullOrEmpty(name))
                return string.Empty;
            // Ordinal match with the trailing space trimmed, so "Lantern (Clone)" becomes
            // "Lantern".
            if (name.EndsWith("(Clone)", System.StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            return name;
        }

        static GameObject TryInstantiateItemRoom(string prefabName, Vector3 pos, Quaternion rot)
        {
            try
            {
                // Failures are logged and turned into null, so TryDropNear can fall through to the
                // next instantiate path.
                return PhotonNetwork.InstantiateItemRoom(prefabName, pos, rot, true);
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("InstantiateItemRoom('" + prefabName + "') failed: " + ex.Message);
                return null;
            }
        }

        // Plain network instantiate; failures are logged and give null.
        static GameObject TryInstantiate(string prefabPath, Vector3 pos, Quaternion rot)
        {
            try
            {
                return PhotonNetwork.Instantiate(prefabPath, pos, rot);
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("PhotonNetwork.Instantiate('" + prefabPath + "') failed: " + ex.Message);
                return null;
            }
        }

        // A point ahead of the character's torso, falling back to its centre or ground position.
        static Vector3 DropPosition(Character character, float forward, float up)
        {
            if (character == null)
                return Vector3.zero;
            try
            {
                // TransformVector applies the torso's rotation and scale. For a unit-scale torso
                // at (0,1,0) facing +Z, forward 2 and up 0.2 give (0,1.2,2).
                Transform chest = character.GetBodypart(BodypartType.Torso).transform;
                return chest.position + chest.TransformVector(Vector3.forward * forward) + Vector3.up * up;
            }
            catch { }
            // Reached when the torso lookup threw, for instance because that body part or its
            // transform is missing.
            Vector3 feet = character.Center;
            // A Center of exactly zero is treated as unset, and the ground position from character
            // data is used instead.
            if (feet == Vector3.zero && character.data != null)
                feet = character.data.groundPos;
            return feet + character.transform.forward * forward + Vector3.up * up;
        }

        // Finds the character owned by the given Photon actor.
        static Character FindCharacter(int actorNumber)
        {
            // The character list is preferred, and the player handler's list is used only when it
            // is null.
            var all = Character.AllCharacters;
            if (all == null)
                all = PlayerHandler.GetAllPlayerCharacters();
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Character candidate = all[i];
                    if (candidate == null)
                        continue;
                    // ActorOf gives 0 for characters with no owner, so such characters match only
                    // a request for actor 0.
                    if (ActorOf(candidate) == actorNumber)
                        return candidate;
                }
            }
            // When no listed character matches, the local character is returned only if the
            // request is for this machine's own actor.
            return actorNumber == LocalActor() ? Character.localCharacter : null;
        }

        static Player FindPlayer(int actorNumber)
        {
            Character character = FindCharacter(actorNumber);
            if (character != null && character.player != null)
                return character.player;
            // Same local fallback as FindCharacter, but returning the local Player.
            return actorNumber == LocalActor() ? Player.localPlayer : null;
        }

        static int ActorOf(Character character)
        {
            try
            {
                if (character != null && character.photonView != null && character.photonView.Owner != null)
                    return character.photonView.Owner.ActorNumber;
            }
            catch { }
            return 0;
        }

        static int LocalActor()
        {
            return PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
        }

        // The view that owns a player's fields: Player.view, else its photonView.
        static PhotonView GetPlayerView(Player player)
        {
            if (player == null)
                return null;
            try
            {
                // The two lookups are guarded separately, so a throw on view still lets photonView
                // be tried.
                if (player.view != null)
                    return player.view;
            }
            catch { }
            try
            {
                return player.photonView;
            }
            catch { }
            return null;
        }

        // Sends the player's inventory as InventorySyncData through SyncInventoryRPC to the other clients.
        static void SyncInventory(Player player)
        {
            try
            {
                PhotonView view = GetPlayerView(player);
                if (view == null)
                    return;
                // The snapshot covers pockets, the backpack slot and tempFullSlot. It is
                // serialised to a managed array for the RPC, with false as the second argument.
                InventorySyncData data = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot);
                // Others is used because this machine's copy was already changed directly.
                view.RPC("SyncInventoryRPC", RpcTarget.Others,
                    new object[] { IBinarySerializable.ToManagedArray(data), false });
            }
            catch (System.Exception ex)
            {
                Plugin.LogError("Inventory sync failed: " + ex.Message);
            }
        }
    }
}
