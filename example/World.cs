// The game's part, played by the example host: the item database, the scene (GUI manager with
// its pause page, cursor, settings, luggage) and a character with a player for everyone in the
// Photon room. It builds on the stand-ins in stubs/, as PEAK would on the real engine.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using GamePlayer = global::Player;
using NetPlayer = Photon.Realtime.Player;

namespace Example
{
    /// <summary>
    /// Builds the game side that the plug-ins run against: a pause page and cursor under a GUI
    /// manager, a row of luggage and one character per room member, kept in step by Photon room
    /// callbacks and rebuilt on every scene load.
    /// </summary>
    public sealed class World : IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>Prefab name, display name, item id. Two share the display name "Lantern".</summary>
        public static readonly (string Prefab, string Name, ushort Id)[] Items =
        {
            ("Rope", "Rope", 1), ("Bandages", "Bandages", 2), ("Torch", "Torch", 3),
            ("EnergyBar", "Energy Bar", 4), ("Flare", "Flare", 5), ("Compass", "Compass", 6),
            ("Marshmallow", "Marshmallow", 7), ("Lantern", "Lantern", 8),
            ("Lantern_Faerie", "Lantern", 9), ("MysteryBox", "Mystery Box", 10), ("Backpack", "Backpack", 11),
        };

        /// <summary>
        /// Luggage takes view IDs starting at 10 in BuildScene, well below the 1000-and-up range
        /// that Spawn gives characters.
        /// </summary>
        public const int LuggageCount = 8;
        /// <summary>
        /// Keyed by Photon actor number, so each member has at most one character; cleared on every
        /// scene rebuild.
        /// </summary>
        private readonly Dictionary<int, Character> _characters = new Dictionary<int, Character>();
        private readonly List<Luggage> _luggage = new List<Luggage>();
        /// <summary>
        /// Null until LoadItemDatabase runs; WearBackpack checks it, so characters spawned earlier
        /// get their backpack later.
        /// </summary>
        private ItemDatabase _db;

        public GUIManager Gui { get; private set; }
        public GameObject PausePage { get; private set; }

        /// <summary>Game start: fonts, settings, item prefabs; the scene follows every scene load.</summary>
        public void Start()
        {
            // One font covering printable ASCII from space to tilde, plus a few dashes, a dot and
            // an arrow, becomes the default for every label that CreateLabel makes.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            var glyphs = new System.Text.StringBuilder();
            for (char c = ' '; c <= '~'; c++) glyphs.Append(c);
            font.TryAddCharacters(glyphs.ToString() + "–·→—");
            TMP_Settings.defaultFontAsset = font;
            // The three keys that CreateButton uses for the pause buttons, mapped to their display
            // text.
            LocalizedText.Strings["RESUME"] = "Resume";
            LocalizedText.Strings["SETTINGS"] = "Settings";
            LocalizedText.Strings["QUIT"] = "Quit";

            // Unlike everything BuildScene makes, the settings holder survives scene loads; it
            // starts with master volume at 0.5.
            var settings = new GameObject("GameHandler");
            UnityEngine.Object.DontDestroyOnLoad(settings);
            settings.AddComponent<GameHandler>().SettingsHandler.settings.Add(new MasterVolumeSetting { Value = 0.5f });
            // Every scene load rebuilds the GUI, luggage and characters; the direct call below
            // builds the scene already open at start.
            SceneManager.sceneLoaded += (scene, mode) => BuildScene();
            // Registering lets Photon deliver the room callbacks at the end of this class, which
            // spawn and despawn characters.
            PhotonNetwork.AddCallbackTarget(this);
            BuildScene();
        }

        /// <summary>The game's item database becomes available some time after start.</summary>
        public void LoadItemDatabase()
        {
            _db = ScriptableObject.CreateInstance<ItemDatabase>();
            foreach (var (prefab, name, id) in Items)
            {
                // Each prefab stays inactive, survives scene loads and is registered under
                // "0_Items/" plus its name, so networked instantiation can find it.
                var go = new GameObject(prefab);
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<PhotonView>();
                Item item = go.AddComponent<Item>();
                item.itemID = id;
                // The item name is a localization key whose text is the display name:
                // "Lantern_Faerie" gives "NAME_LANTERN_FAERIE", shown as "Lantern", the same as
                // item 8.
                item.UIData.itemName = "NAME_" + prefab.ToUpperInvariant();
                item.UIData.icon = new Texture2D(64, 64);
                LocalizedText.Strings[item.UIData.itemName] = name;
                PhotonNetwork.RegisterPrefab("0_Items/" + prefab, go);
                _db.Objects.Add(item);
            }
            // The lookup is rebuilt once, after all items are added, so lookups by ID such as the
            // backpack's 11 resolve; only then is the database published.
            _db.RebuildLookup();
            SingletonAsset<ItemDatabase>.Instance = _db;
            // Characters spawned before the database existed got no backpack, because WearBackpack
            // returned early; they receive one now.
            foreach (Character c in _characters.Values) WearBackpack(c);
        }

        private void BuildScene()
        {
            // Drops references to the previous scene's objects before making new ones; the Spawn
            // loop below refills characters when already in a room.
            _characters.Clear();
            _luggage.Clear();
            var gui = new GameObject("GUIManager", typeof(RectTransform));
            gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Gui = gui.AddComponent<GUIManager>();
            PausePage = new GameObject("PauseMenuMainPage", typeof(RectTransform));
            PausePage.transform.SetParent(gui.transform, false);
            // Starts hidden; the pause and unpause commands toggle it.
            PausePage.SetActive(false);
            // The title passes no key, so "PAUSED" is not localized, unlike the button labels.
            CreateLabel(PausePage.transform, "Title", "PAUSED", null);
            Button resume = CreateButton(PausePage.transform, "RESUME", new Vector2(0f, 60f));
            Button settings = CreateButton(PausePage.transform, "SETTINGS", new Vector2(0f, 0f));
            Button quit = CreateButton(PausePage.transform, "QUIT", new Vector2(0f, -60f));
            // Ends the host through the same flag as the quit command.
            quit.onClick.AddListener(() => Program.QuitRequested = true);
            PauseMenuMainPage page = PausePage.AddComponent<PauseMenuMainPage>();
            page.m_resumeButton = resume;
            page.m_settingsButton = settings;
            page.m_quitButton = quit;
            Gui.pauseMenuMainPage = page;
            new GameObject("CursorHandler").AddComponent<CursorHandler>();

            for (int i = 0; i < LuggageCount; i++)
            {
                var go = new GameObject("Luggage" + i);
                // The luggage stands in a row 0.2 apart along x at z = 1, from x = 1 to 2.4 for
                // eight pieces.
                go.transform.position = new Vector3(1f + i * 0.2f, 0f, 1f);
                go.AddComponent<PhotonView>().ViewID = 10 + i;
                _luggage.Add(go.AddComponent<Luggage>());
            }
            // After a scene reload inside a room, current members are spawned again here; on first
            // join OnJoinedRoom does it.
            if (PhotonNetwork.InRoom)
                foreach (NetPlayer p in PhotonNetwork.CurrentRoom.Players.Values) Spawn(p);
        }

        private static TextMeshProUGUI CreateLabel(Transform parent, string name, string text, string key)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.font = TMP_Settings.defaultFontAsset;
            tmp.text = text;
            // With a key, the label also gets a LocalizedText holding that key; the shown text
            // starts as the given string.
            if (key != null) go.AddComponent<LocalizedText>().index = key;
            return tmp;
        }

        private static Button CreateButton(Transform parent, string key, Vector2 position)
        {
            // The object is named after its localization key, and its label's starting text is
            // that key too, as with "RESUME".
            var go = new GameObject(key, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().anchoredPosition = position;
            CreateLabel(go.transform, "Text", key, key);
            return go.GetComponent<Button>();
        }

        /// <summary>A character and a player for a room member, with empty pockets and a worn backpack.</summary>
        private void Spawn(NetPlayer who)
        {
            // A member already present, as when both OnJoinedRoom and BuildScene spawn members, is
            // not spawned twice.
            if (_characters.ContainsKey(who.ActorNumber)) return;
            // View IDs come from the actor number: actor 2 gets 1020 for the character and 1021
            // for its player, a block of ten per actor.
            int view = 1000 + who.ActorNumber * 10;
            var pgo = new GameObject("Player " + who.NickName);
            var pv = pgo.AddComponent<PhotonView>();
            pv.ViewID = view + 1;
            pv.OwnerActorNr = who.ActorNumber;
            GamePlayer player = pgo.AddComponent<GamePlayer>();

            var cgo = new GameObject("Character " + who.NickName);
            // Characters stand 2 units apart along x by actor number; the torso body part sits 1
            // unit above the character's origin.
            cgo.transform.position = new Vector3(who.ActorNumber * 2f, 0f, 0f);
            var cv = cgo.AddComponent<PhotonView>();
            cv.ViewID = view;
            cv.OwnerActorNr = who.ActorNumber;
            var torso = new GameObject("Torso");
            torso.transform.SetParent(cgo.transform, false);
            torso.transform.localPosition = new Vector3(0f, 1f, 0f);
            torso.AddComponent<Bodypart>().partType = BodypartType.Torso;
            Character character = cgo.AddComponent<Character>();
            character.player = player;
            // Only the local member's character and player become the static ones that Inventory,
            // InputState and OpenLuggage read.
            if (who.IsLocal)
            {
                Character.localCharacter = character;
                GamePlayer.localPlayer = player;
            }
            _characters[who.ActorNumber] = character;
            WearBackpack(character);
        }

        private void WearBackpack(Character character)
        {
            Item pack;
            // Does nothing before the database exists, without a player, or when the slot already
            // holds something, so repeated calls never replace a worn backpack.
            if (_db == null || character.player == null || !character.player.backpackSlot.IsEmpty()) return;
            // ID 11 is the Backpack in Items; each worn backpack gets a fresh instance id.
            if (ItemDatabase.TryGetItem(11, out pack))
                character.player.backpackSlot.SetItem(pack, new ItemInstanceData(Guid.NewGuid()));
        }

        private void Despawn(NetPlayer who)
        {
            Character c;
            // The entry goes even when its objects are already gone; Unity's overloaded == treats
            // a destroyed character as null.
            if (!_characters.TryGetValue(who.ActorNumber, out c)) return;
            _characters.Remove(who.ActorNumber);
            if (c == null) return;
            if (c.player != null) UnityEngine.Object.Destroy(c.player.gameObject);
            UnityEngine.Object.Destroy(c.gameObject);
        }

        /// <summary>The local character opens the next closed luggage beside it.</summary>
        public bool OpenLuggage()
        {
            // Takes the first closed piece in creation order, so repeated calls open them one by
            // one until none is left and false comes back.
            Luggage next = _luggage.Find(l => l != null && !l.isOpen);
            if (next == null || Character.localCharacter == null) return false;
            next.Interact(Character.localCharacter);
            return true;
        }

        /// <summary>Pockets, backpack, hands and the ground, as the inventory screen would list them.</summary>
        public static IEnumerable<string> Inventory()
        {
            Character c = Character.localCharacter;
            GamePlayer p = c != null ? c.player : null;
            // Without a local character or player, the listing is this single line.
            if (p == null) { yield return "no character"; yield break; }
            for (int i = 0; i < p.itemSlots.Length; i++) yield return "pocket " + (i + 1) + ": " + SlotName(p.itemSlots[i]);
            yield return "backpack: " + SlotName(p.backpackSlot);
            BackpackData pack;
            // Bag slots are listed only when the worn backpack carries backpack data; a worn
            // backpack without it prints "bag: empty".
            if (!p.backpackSlot.IsEmpty() && p.backpackSlot.data.TryGetDataEntry(DataEntryKey.BackpackData, out pack))
                for (int i = 0; i < pack.itemSlots.Length; i++) yield return "  bag " + (i + 1) + ": " + SlotName(pack.itemSlots[i]);
            else if (!p.backpackSlot.IsEmpty()) yield return "  bag: empty";
            yield return "hands: " + (c.data.currentItem != null ? ItemName(c.data.currentItem) : "empty");
            var ground = new List<string>();
            // Any item found that no character holds is listed as on the ground.
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
                if (item.holderCharacter == null) ground.Add(ItemName(item));
            yield return "ground: " + (ground.Count == 0 ? "nothing" : string.Join(", ", ground));
        }

        /// <summary>Whether the local character may act (its last CanDoInput), the GUI manager's window flags and the cursor.</summary>
        public static string InputState()
        {
            Character c = Character.localCharacter;
            GUIManager gm = GUIManager.instance;
            return "can do input: " + (c != null && c.lastCanDoInput ? "yes" : "no")
                + ", window blocking input: " + (gm != null && gm.windowBlockingInput ? "yes" : "no")
                + ", showing cursor: " + (gm != null && gm.windowShowingCursor ? "yes" : "no")
                + ", cursor: " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden");
        }

        private static string SlotName(ItemSlot slot)
        {
            // A null slot counts as empty.
            return slot == null || slot.IsEmpty() ? "empty" : ItemName(slot.prefab);
        }

        private static string ItemName(Item item)
        {
            return item.GetName();
        }

        /// <summary>
        /// Spawn ignores members already present and Despawn ignores unknown ones, so these
        /// callbacks may overlap BuildScene's own spawning.
        /// </summary>
        public void OnPlayerEnteredRoom(NetPlayer newPlayer) { Spawn(newPlayer); }
        public void OnPlayerLeftRoom(NetPlayer otherPlayer) { Despawn(otherPlayer); }
        public void OnJoinedRoom() { foreach (NetPlayer p in PhotonNetwork.CurrentRoom.Players.Values) Spawn(p); }
        public void OnLeftRoom() { }
        public void OnMasterClientSwitched(NetPlayer newMasterClient) { }
        public void OnPlayerPropertiesUpdate(NetPlayer targetPlayer, Hashtable changedProps) { }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        /// <summary>
        /// Only a failed join is reported; the other callbacks need nothing here.
        /// </summary>
        public void OnJoinRoomFailed(short returnCode, string message) { Console.WriteLine("Join failed: " + message); }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
    }
}
