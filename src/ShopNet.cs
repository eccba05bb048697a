/*
 * Runs a host-authoritative coin shop over Photon room events. The master client, or any player
 * outside a room, owns the wallet and catalog stores; other clients send requests to it and apply
 * the snapshots, histories, toasts and status lines it sends back. Every message uses one event
 * code and an object array: the magic string, the protocol number and a message byte come first,
 * and that message's payload starts at index 3. Host changes run inside a nesting batch, and the
 * outermost end rebuilds the peer views and broadcasts them. Clients stay unsynced until a full
 * snapshot answers their Hello.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Summit_Supply_Shop
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Implements Photon's event, in-room and matchmaking callback interfaces. Only OnEvent, room
    /// join and leave, player enter and leave, and master switch do any work; the other interface
    /// members are empty.
    /// </summary>
    internal sealed class ShopNet : MonoBehaviour, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// The only event code the shop uses. OnEvent drops every other code, so the message kinds
        /// are told apart by the byte at index 2 of the payload.
        /// </summary>
        public const byte EventCode = 182;
        /// <summary>
        /// Index 0 of every payload is compared against this by exact string equality, and a
        /// mismatch drops the event.
        /// </summary>
        public const string Magic = "telvedex.Summit_Supply_Shop";
        /// <summary>
        /// Sent boxed as an int at index 1. A payload whose index 1 is not an int, or holds a
        /// different value, is ignored, so both sides must carry the same value.
        /// </summary>
        public const int Protocol = 1;

        /// <summary>
        /// Message kinds, sent boxed as a byte at index 2. Hello, Buy, Checkout, Transfer, Ask,
        /// AskReply and LuggageClaim go from a client to the host. Snapshot and WalletSnap go out
        /// as broadcasts. The rest go to a single actor, or are applied in place when that actor is
        /// the host.
        /// </summary>
        private const byte Hello = 1;
        private const byte Snapshot = 2;
        private const byte Buy = 3;
        private const byte BuyResult = 4;
        private const byte Transfer = 5;
        private const byte Ask = 6;
        private const byte AskOffer = 7;
        private const byte AskReply = 8;
        private const byte Status = 9;
        private const byte HistoryEvt = 10;
        private const byte Toast = 11;
        /// <summary>
        /// Toast variants, carried at index 5 of a Toast payload. ApplyToast treats a payload
        /// without index 5 as ToastPopup.
        /// </summary>
        private const int ToastPopup = 0;
        private const int ToastGift = 1;
        private const int ToastLuggage = 2;

        /// <summary>
        /// Sent from a client to the host; index 3 holds a luggage id, which is passed on with the
        /// sender's actor number.
        /// </summary>
        private const byte LuggageClaim = 12;

        /// <summary>
        /// A wallet-only snapshot with no catalog arrays, so its peer arrays sit at indices 4-9
        /// instead of 7-12.
        /// </summary>
        private const byte WalletSnap = 13;

        /// <summary>
        /// Index 3 holds the item ids and index 4 holds a parallel array of quantities.
        /// </summary>
        private const byte Checkout = 14;

        /// <summary>
        /// Host-side record of one money request: FromActor asks ToActor to pay Amount. It is kept
        /// until a reply carrying its Id arrives.
        /// </summary>
        private sealed class PendingAsk
        {
            public string Id;
            public int FromActor;
            public int ToActor;
            public int Amount;
            public string Note;
        }

        /// <summary>
        /// Open requests on the host, keyed by Guid id with ordinal comparison. Entries are added
        /// in HostHandleAsk and removed in HostHandleAskReply.
        /// </summary>
        private readonly Dictionary<string, PendingAsk> _asks = new Dictionary<string, PendingAsk>(StringComparer.Ordinal);
        /// <summary>
        /// The running Hello loop, kept so that a later join or an arriving snapshot can stop it
        /// before another loop starts.
        /// </summary>
        private Coroutine _handshake;
        private bool _subscribed;
        /// <summary>
        /// Nesting depth of host work. While it is above zero, store change callbacks only set the
        /// dirty flags, and the flush waits for the outermost EndHostWork.
        /// </summary>
        private int _hostBatch;
        /// <summary>
        /// Set when the wallet or catalog stores changed on the host. FlushHostWork does nothing
        /// unless this is set.
        /// </summary>
        private bool _hostDirty;
        /// <summary>
        /// When set at flush time, the host broadcasts a full Snapshot with the catalog instead of
        /// a wallet-only WalletSnap.
        /// </summary>
        private bool _hostCatalogDirty;

        /// <summary>
        /// Set once by Ensure and cleared by OnDestroy. Every static entry point returns early
        /// while it is null.
        /// </summary>
        public static ShopNet Instance { get; private set; }
        /// <summary>
        /// True once this client holds host state. The host sets it on join or flush; a client sets
        /// it only when a Snapshot arrives. Leaving a room sets it true again, because outside a
        /// room this instance acts as host.
        /// </summary>
        public static bool Synced { get; private set; }
        public static string StatusText { get; private set; } = string.Empty;
        public static string GroupName { get; private set; } = string.Empty;
        /// <summary>
        /// The local player's wallet view. On the host it comes from RebuildLocalSession; on a
        /// client it comes from ApplyWalletArrays.
        /// </summary>
        public static int LocalBalance { get; private set; }
        public static bool HasWallet { get; private set; }
        /// <summary>
        /// The single request shown to this player. A new AskOffer replaces any earlier one.
        /// </summary>
        public static MoneyAskView IncomingAsk { get; private set; }
        /// <summary>
        /// Incremented by every RaiseState, so the menu can detect that the shown data changed.
        /// </summary>
        public static int SessionStamp { get; private set; }
        /// <summary>
        /// One view per room player, cleared and rebuilt on every host flush and every received
        /// snapshot. The host also uses it to map wallets to actors and to address history pushes.
        /// </summary>
        public static readonly List<PeerWalletView> Peers = new List<PeerWalletView>(8);
        /// <summary>
        /// The local wallet's recent ledger entries. The host loads or sends at most 40.
        /// </summary>
        public static readonly List<LedgerEntry> History = new List<LedgerEntry>(40);

        /// <summary>
        /// Outside a room every instance counts as host, so offline play takes the same host paths
        /// against the local stores.
        /// </summary>
        public static bool IsHost
        {
            get { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
        }

        /// <summary>
        /// Creates the single network object once. If a room is already joined, it runs the join
        /// logic at once, because that earlier join would otherwise never be handled by this
        /// component.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null)
            {
                return;
            }
            GameObject go = new GameObject("SSS_Net");
            // Keeps the network object and its coroutines alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<ShopNet>();
            if (PhotonNetwork.InRoom)
            {
                Instance.OnJoinedRoom();
            }
        }

        /// <summary>
        /// The _subscribed guard keeps a repeated enable from registering twice with Photon or the
        /// store events. The same guard means the save loop is started only by an enable that
        /// subscribes.
        /// </summary>
        private void OnEnable()
        {
            if (_subscribed)
            {
                return;
            }
            PhotonNetwork.AddCallbackTarget(this);
            WalletStore.Changed += OnWalletChanged;
            ShopCatalog.Changed += OnCatalogChanged;
            _subscribed = true;
            StartCoroutine(SaveLoop());
        }

        /// <summary>
        /// Mirrors OnEnable, so a disabled component neither receives events nor reacts to store
        /// changes.
        /// </summary>
        private void OnDisable()
        {
            if (!_subscribed)
            {
                return;
            }
            PhotonNetwork.RemoveCallbackTarget(this);
            WalletStore.Changed -= OnWalletChanged;
            ShopCatalog.Changed -= OnCatalogChanged;
            _subscribed = false;
        }

        /// <summary>
        /// Clears Instance only when it still points here, so a newer instance is not lost.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Host only. Loads both stores and seeds the catalog inside one batch, then sets both
        /// dirty flags so the batch end broadcasts a full snapshot with the new catalog.
        /// </summary>
        public static void NotifyCatalogReady()
        {
            if (Instance == null || !IsHost)
            {
                return;
            }
            Instance.RunHostWork(delegate
            {
                WalletStore.EnsureLoaded();
                ShopCatalog.EnsureLoaded();
                ShopCatalog.SeedFromCatalog();
                Instance._hostCatalogDirty = true;
                Instance._hostDirty = true;
            });
        }

        /// <summary>
        /// Checks the envelope in order: code, an array of at least three items, magic string, int
        /// protocol, byte message. Anything malformed is dropped without notice. Requests are acted
        /// on only by the host. Snapshot and WalletSnap are applied only by non-hosts, so the host
        /// never overwrites its state from its own broadcast.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EventCode)
            {
                return;
            }
            // The cast gives null for any payload that is not an object array, and the length
            // check below then rejects it.
            object[] data = photonEvent.CustomData as object[];
            if (data == null || data.Length < 3)
            {
                return;
            }
            string magic = data[0] as string;
            if (magic == null || magic != Magic)
            {
                return;
            }
            object protocolObj = data[1];
            int protocol;
            if (protocolObj is int)
            {
                protocol = (int)protocolObj;
            }
            else
            {
                return;
            }
            if (protocol != Protocol)
            {
                return;
            }
            object msgObj = data[2];
            byte msg;
            if (msgObj is byte)
            {
                msg = (byte)msgObj;
            }
            else
            {
                return;
            }
            // Photon's sender actor number. Host handlers look up the wallet bound to this number,
            // so a request can only spend from the sender's own wallet.
            int sender = photonEvent.Sender;
            switch (msg)
            {
                // A client's handshake. The host answers with a full snapshot to everyone else,
                // and then pushes each peer's history.
                case Hello:
                    if (IsHost)
                    {
                        BroadcastSnapshot();
                        PushHistory();
                    }
                    break;
                case Snapshot:
                    if (!IsHost)
                    {
                        ApplySnapshot(data);
                    }
                    break;
                case WalletSnap:
                    if (!IsHost)
                    {
                        ApplyWalletSnap(data);
                    }
                    break;
                case Buy:
                    if (IsHost)
                    {
                        HostHandleBuy(sender, data);
                    }
                    break;
                case Checkout:
                    if (IsHost)
                    {
                        HostHandleCheckout(sender, data);
                    }
                    break;
                // Applied in any role. The host itself reaches ApplyBuyResult for its own
                // purchases through a direct call.
                case BuyResult:
                    ApplyBuyResult(data);
                    break;
                case Transfer:
                    if (IsHost)
                    {
                        HostHandleTransfer(sender, data);
                    }
                    break;
                case Ask:
                    if (IsHost)
                    {
                        HostHandleAsk(sender, data);
                    }
                    break;
                case AskOffer:
                    ApplyAskOffer(data);
                    break;
                case AskReply:
                    if (IsHost)
                    {
                        HostHandleAskReply(sender, data);
                    }
                    break;
                case HistoryEvt:
                    ApplyHistory(data);
                    break;
                // Index 3 must be a string; any other status payload is ignored.
                case Status:
                    if (data.Length > 3 && data[3] is string)
                    {
                        StatusText = (string)data[3];
                        RaiseState();
                    }
                    break;
                case Toast:
                    ApplyToast(data);
                    break;
                case LuggageClaim:
                    if (IsHost && data.Length > 3)
                    {
                        LuggageCoins.HostPay(sender, Convert.ToInt32(data[3]));
                    }
                    break;
            }
        }

        /// <summary>
        /// Also reused on master-client switch, so it must work mid-session. On the host, one batch
        /// loads the stores, seeds the catalog, binds every room player and sets both flags;
        /// EndHostWork then rebuilds Peers and broadcasts a full snapshot. On a client, it marks
        /// the client unsynced and starts the Hello loop.
        /// </summary>
        public void OnJoinedRoom()
        {
            // Request ids are known only to the host that issued them, so a request shown before a
            // join or host switch is dropped.
            IncomingAsk = null;
            if (IsHost)
            {
                BeginHostWork();
                try
                {
                    WalletStore.EnsureLoaded();
                    ShopCatalog.EnsureLoaded();
                    ShopCatalog.SeedFromCatalog();
                    AutoBindRoom();
                    _hostCatalogDirty = true;
                    _hostDirty = true;
                }
                finally
                {
                    EndHostWork();
                }
                // PushHistory walks Peers, which the flush in EndHostWork has just rebuilt, so it
                // must come after the batch.
                PushHistory();
                Synced = true;
            }
            else
            {
                Synced = false;
                StatusText = "Waiting for host shop...";
                StartHandshake();
            }
            RaiseState();
        }

        /// <summary>
        /// Resets the room views. HasWallet stays false until the next host rebuild fills it from
        /// the local stores.
        /// </summary>
        public void OnLeftRoom()
        {
            StopHandshake();
            IncomingAsk = null;
            Synced = true;
            HasWallet = false;
            LocalBalance = 0;
            Peers.Clear();
            History.Clear();
            RaiseState();
        }

        /// <summary>
        /// Binds the newcomer to an existing or newly created wallet. The catalog flag is not set
        /// here, so the flush sends wallets only; the newcomer gets the catalog when its Hello is
        /// answered.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (!IsHost)
            {
                return;
            }
            BeginHostWork();
            try
            {
                TryAutoBind(newPlayer);
                _hostDirty = true;
            }
            finally
            {
                EndHostWork();
            }
            // Runs after the batch so that the rebuilt Peers list, which includes the newcomer, is
            // used.
            PushHistory();
        }

        /// <summary>
        /// Host only. Drops the binding for the departed actor number inside a batch, so any
        /// resulting store change flushes once at the end.
        /// </summary>
        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            if (IsHost && otherPlayer != null)
            {
                RunHostWork(delegate
                {
                    WalletStore.UnbindActor(otherPlayer.ActorNumber);
                });
            }
        }

        /// <summary>
        /// Every client reruns the join logic. The new master becomes host and works from its own
        /// stores, and the others restart the handshake against it.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            OnJoinedRoom();
        }

        public void OnCreatedRoom() { }
        public void OnCreateRoomFailed(short returnCode, string message) { }
        public void OnJoinRoomFailed(short returnCode, string message) { }
        public void OnJoinRandomFailed(short returnCode, string message) { }
        public void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }

        /// <summary>
        /// The host calls its handler directly with its own actor number and a payload shaped like
        /// the network one; clients send the request to the master. The id is widened to int before
        /// boxing, and ToUshort on the host accepts either width.
        /// </summary>
        public static void RequestBuy(ushort itemId)
        {
            if (Instance == null)
            {
                return;
            }
            int id = itemId;
            if (IsHost)
            {
                Instance.HostHandleBuy(LocalActor(), new object[] { Magic, Protocol, Buy, id });
                return;
            }
            Send(new object[] { Magic, Protocol, Buy, id }, ReceiverGroup.MasterClient);
        }

        /// <summary>
        /// Rejects empty or mismatched parallel arrays before sending. The host repeats the same
        /// checks on receipt.
        /// </summary>
        public static void RequestCheckout(int[] ids, int[] qtys)
        {
            if (Instance == null || ids == null || qtys == null || ids.Length == 0 || ids.Length != qtys.Length)
            {
                return;
            }
            if (IsHost)
            {
                Instance.HostHandleCheckout(LocalActor(), new object[] { Magic, Protocol, Checkout, ids, qtys });
                return;
            }
            Send(new object[] { Magic, Protocol, Checkout, ids, qtys }, ReceiverGroup.MasterClient);
        }

        /// <summary>
        /// Non-positive amounts and self-targets are rejected here and again by the host, which
        /// does not rely on this check.
        /// </summary>
        public static void RequestTransfer(int targetActor, int amount, string note)
        {
            if (Instance == null || amount <= 0 || targetActor == LocalActor())
            {
                return;
            }
            note = SanitizeNote(note);
            if (IsHost)
            {
                Instance.HostHandleTransfer(LocalActor(), new object[] { Magic, Protocol, Transfer, targetActor, amount, note });
                return;
            }
            Send(new object[] { Magic, Protocol, Transfer, targetActor, amount, note }, ReceiverGroup.MasterClient);
        }

        /// <summary>
        /// Sends a request asking the target to pay; no coins move until the target accepts.
        /// </summary>
        public static void RequestMoney(int targetActor, int amount, string note)
        {
            if (Instance == null || amount <= 0 || targetActor == LocalActor())
            {
                return;
            }
            note = SanitizeNote(note);
            if (IsHost)
            {
                Instance.HostHandleAsk(LocalActor(), new object[] { Magic, Protocol, Ask, targetActor, amount, note });
                return;
            }
            Send(new object[] { Magic, Protocol, Ask, targetActor, amount, note }, ReceiverGroup.MasterClient);
        }

        /// <summary>
        /// IncomingAsk is cleared before the reply is sent, so the prompt cannot be answered twice.
        /// The host removes the request on the first reply.
        /// </summary>
        public static void ReplyMoneyAsk(bool accept)
        {
            if (IncomingAsk == null || Instance == null)
            {
                return;
            }
            string id = IncomingAsk.Id;
            IncomingAsk = null;
            if (IsHost)
            {
                Instance.HostHandleAskReply(LocalActor(), new object[] { Magic, Protocol, AskReply, id, accept });
                RaiseState();
                return;
            }
            Send(new object[] { Magic, Protocol, AskReply, id, accept }, ReceiverGroup.MasterClient);
            RaiseState();
        }

        /// <summary>
        /// Finds or creates a zero-balance wallet in the active group for the player's owner key,
        /// then binds the actor to it; there must be an active group. History is pushed after the
        /// batch so that Peers includes the new binding.
        /// </summary>
        public static void HostCreateWalletFor(Player player)
        {
            if (!IsHost || player == null || Instance == null || WalletStore.ActiveGroup == null)
            {
                return;
            }
            Instance.RunHostWork(delegate
            {
                string key = WalletStore.OwnerKey(player);
                Wallet w = WalletStore.FindInActiveGroup(key);
                if (w == null)
                {
                    w = WalletStore.CreateWallet(key, WalletStore.DisplayName(player), 0);
                }
                WalletStore.BindActor(player.ActorNumber, w.Id);
            });
            Instance.PushHistoryFor(player.ActorNumber);
        }

        /// <summary>
        /// ok and targetActor are set inside the batch and read after it, because PushHistoryFor
        /// needs Peers as rebuilt by the flush. ActorForWallet runs before the flush, against the
        /// earlier Peers. An unbound wallet gives actor 0, which SendToast and PushHistoryFor
        /// ignore.
        /// </summary>
        public static void HostAdjust(string walletId, int delta)
        {
            if (!IsHost || Instance == null)
            {
                return;
            }
            int targetActor = 0;
            bool ok = false;
            Instance.RunHostWork(delegate
            {
                int unused;
                if (!WalletStore.TryAdjust(walletId, delta, out unused))
                {
                    return;
                }
                ok = true;
                WalletStore.Record(walletId, LedgerEntry.Host, delta, "Host", string.Empty, string.Empty);
                targetActor = ActorForWallet(walletId);
                Instance.SendToast(targetActor, delta, "from the host");
            });
            if (ok)
            {
                Instance.PushHistoryFor(targetActor);
            }
        }

        /// <summary>
        /// Credits the active group, then records and toasts every wallet whose GroupId matches. A
        /// wallet with no bound actor still gets its ledger entry, but its toast is skipped because
        /// ActorForWallet returns 0.
        /// </summary>
        public static void HostGiveAll(int amount)
        {
            if (!IsHost || Instance == null)
            {
                return;
            }
            Instance.RunHostWork(delegate
            {
                WalletStore.GiveAllInActiveGroup(amount);
                string groupId = WalletStore.ActiveGroupId;
                IReadOnlyList<Wallet> all = WalletStore.AllWallets;
                for (int i = 0; i < all.Count; i++)
                {
                    Wallet w = all[i];
                    if (w == null || w.GroupId != groupId)
                    {
                        continue;
                    }
                    WalletStore.Record(w.Id, LedgerEntry.Host, amount, "Host", "Give all", string.Empty);
                    Instance.SendToast(ActorForWallet(w.Id), amount, "from the host");
                }
            });
            Instance.PushHistory();
        }

        /// <summary>
        /// Returns 0 when there is no local player. The send helpers treat 0 as no actor.
        /// </summary>
        public static int LocalActorNumber()
        {
            return PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
        }

        /// <summary>
        /// Updates only the status line through the menu. Unlike RaiseState, it does not bump
        /// SessionStamp.
        /// </summary>
        public static void SetStatus(string message)
        {
            StatusText = message ?? string.Empty;
            ShopMenu.RefreshStatusIfOpen();
        }

        /// <summary>
        /// The host pays itself at once; a client sends the luggage id to the master for payment.
        /// </summary>
        public static void ClaimLuggageCoins(int luggageId)
        {
            if (Instance == null)
            {
                return;
            }
            if (IsHost)
            {
                LuggageCoins.HostPay(LocalActor(), luggageId);
                return;
            }
            Send(new object[] { Magic, Protocol, LuggageClaim, luggageId }, ReceiverGroup.MasterClient);
        }

        /// <summary>Runs an action after a real-time delay.</summary>
        public static void RunAfter(float seconds, Action action)
        {
            if (Instance == null || action == null)
            {
                return;
            }
            Instance.StartCoroutine(Instance.Delayed(seconds, action));
        }

        /// <summary>
        /// Waits in unscaled real time, so a zero time scale does not stall it. An exception from
        /// the action is logged instead of escaping the coroutine.
        /// </summary>
        private IEnumerator Delayed(float seconds, Action action)
        {
            yield return new WaitForSecondsRealtime(seconds);
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Delayed shop action failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the bound wallet, or falls back to HostEnsureWallet; if neither gives a wallet, the
        /// player gets a status line instead of coins. The integer Random.Range excludes its upper
        /// bound, hence max + 1: min 5 and max 10 can pay anything from 5 to 10.
        /// </summary>
        public static void HostGrantLuggageCoins(int actor)
        {
            if (!IsHost || Instance == null || actor <= 0)
            {
                return;
            }
            bool paid = false;
            Instance.RunHostWork(delegate
            {
                Wallet wallet = WalletStore.GetBound(actor) ?? HostEnsureWallet(actor);
                if (wallet == null)
                {
                    Instance.SendStatus(actor, "Open a wallet with the host to collect luggage coins.");
                    return;
                }
                int min = Plugin.LuggageMinCoinsValue();
                int max = Plugin.LuggageMaxCoinsValue();
                int amount = UnityEngine.Random.Range(min, max + 1);
                // A zero or negative roll, possible only when the configured range allows it, pays
                // nothing and sends no toast.
                if (amount <= 0)
                {
                    return;
                }
                int bal;
                if (!WalletStore.TryAdjust(wallet.Id, amount, out bal))
                {
                    return;
                }
                WalletStore.Record(wallet.Id, LedgerEntry.Luggage, amount, string.Empty, "Luggage", string.Empty);
                Instance.SendLuggageToast(actor, amount);
                paid = true;
            });
            // paid is set inside the batch, and the history push runs after it so the rebuilt
            // Peers is used.
            if (paid)
            {
                Instance.PushHistoryFor(actor);
            }
        }

        /// <summary>
        /// Rebinds all room players after the stores changed outside the normal handlers, then
        /// pushes every peer's history.
        /// </summary>
        public static void HostDataChanged()
        {
            if (Instance == null || !IsHost)
            {
                return;
            }
            Instance.RunHostWork(AutoBindRoom);
            Instance.PushHistory();
        }

        /// <summary>
        /// Marks the host state dirty. Outside a batch it flushes at once; inside a batch the flush
        /// waits for the outermost EndHostWork.
        /// </summary>
        private void OnWalletChanged()
        {
            if (!IsHost)
            {
                return;
            }
            _hostDirty = true;
            if (_hostBatch == 0)
            {
                FlushHostWork();
            }
        }

        /// <summary>
        /// The open store menu is rebuilt on every role, before the host check. Only the host also
        /// marks both flags, so the next flush sends the new catalog.
        /// </summary>
        private void OnCatalogChanged()
        {
            ShopMenu.RebuildStoreIfOpen();
            if (!IsHost)
            {
                return;
            }
            _hostDirty = true;
            _hostCatalogDirty = true;
            if (_hostBatch == 0)
            {
                FlushHostWork();
            }
        }

        /// <summary>
        /// The try/finally ensures that an exception in the action still lowers the depth and
        /// flushes.
        /// </summary>
        private void RunHostWork(Action action)
        {
            BeginHostWork();
            try
            {
                if (action != null)
                {
                    action();
                }
            }
            finally
            {
                EndHostWork();
            }
        }

        private void BeginHostWork()
        {
            _hostBatch++;
        }

        /// <summary>
        /// Clamping at zero keeps a stray extra End from leaving the depth at -1. If it did, the
        /// next Begin would land at 0, and change callbacks inside that batch would flush early.
        /// </summary>
        private void EndHostWork()
        {
            _hostBatch--;
            if (_hostBatch <= 0)
            {
                _hostBatch = 0;
                FlushHostWork();
            }
        }

        /// <summary>
        /// Only the host flushes, only at depth zero, and only when something is dirty. Both flags
        /// are cleared before the rebuild. Peers is rebuilt from the stores before broadcasting,
        /// because both broadcast methods read Peers.
        /// </summary>
        private void FlushHostWork()
        {
            if (!IsHost || _hostBatch > 0 || !_hostDirty)
            {
                return;
            }
            _hostDirty = false;
            bool pushCatalog = _hostCatalogDirty;
            _hostCatalogDirty = false;
            RebuildLocalSession();
            if (pushCatalog)
            {
                BroadcastSnapshot();
            }
            else
            {
                BroadcastWallets();
            }
        }

        /// <summary>
        /// Once a second of real time, only while this instance is host, calls Tick on both stores.
        /// </summary>
        private IEnumerator SaveLoop()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return wait;
                if (IsHost)
                {
                    WalletStore.Tick();
                    ShopCatalog.Tick();
                }
            }
        }

        /// <summary>
        /// Stops any earlier loop first, so only one Hello loop runs at a time.
        /// </summary>
        private void StartHandshake()
        {
            StopHandshake();
            _handshake = StartCoroutine(HandshakeLoop());
        }

        private void StopHandshake()
        {
            if (_handshake == null)
            {
                return;
            }
            StopCoroutine(_handshake);
            _handshake = null;
        }

        /// <summary>
        /// Sends Hello every 2 seconds for up to 12, which makes six attempts, at 0, 2, 4, 6, 8 and
        /// 10 seconds. It stops early once a snapshot sets Synced, or when the client leaves or
        /// becomes master. If it is still unsynced in the room afterwards, the status line reports
        /// that the host lacks the shop.
        /// </summary>
        private IEnumerator HandshakeLoop()
        {
            float elapsed = 0f;
            while (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !Synced && elapsed < 12f)
            {
                Send(new object[] { Magic, Protocol, Hello }, ReceiverGroup.MasterClient);
                yield return new WaitForSecondsRealtime(2f);
                elapsed += 2f;
            }
            if (!Synced && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                StatusText = "Host does not have Summit Supply Shop.";
                RaiseState();
            }
            _handshake = null;
        }

        /// <summary>
        /// Outside a room, only the local player is bound.
        /// </summary>
        private static void AutoBindRoom()
        {
            if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.Players == null)
            {
                TryAutoBind(PhotonNetwork.LocalPlayer);
                return;
            }
            foreach (KeyValuePair<int, Player> pair in PhotonNetwork.CurrentRoom.Players)
            {
                TryAutoBind(pair.Value);
            }
        }

        /// <summary>
        /// Reuses the wallet found by owner key in the active group. A new wallet, with starting
        /// coins, is created only when auto-create is on and the active group is not persistent;
        /// otherwise the player stays unbound.
        /// </summary>
        private static void TryAutoBind(Player player)
        {
            if (player == null)
            {
                return;
            }
            string key = WalletStore.OwnerKey(player);
            Wallet w = WalletStore.FindInActiveGroup(key);
            if (w == null && Plugin.GetAutoCreateWallets() && !WalletStore.ActiveIsPersistent)
            {
                w = WalletStore.CreateWallet(key, WalletStore.DisplayName(player), Plugin.StartingCoinsValue());
            }
            if (w != null)
            {
                WalletStore.BindActor(player.ActorNumber, w.Id);
            }
        }

        /// <summary>
        /// Follows the same creation rules as TryAutoBind, but returns the wallet, or null when the
        /// actor is gone or no wallet may be created. It binds the actor even when the wallet
        /// already existed.
        /// </summary>
        private static Wallet HostEnsureWallet(int actor)
        {
            Player p = FindPlayer(actor);
            if (p == null)
            {
                return null;
            }
            string key = WalletStore.OwnerKey(p);
            Wallet w = WalletStore.FindInActiveGroup(key);
            if (w == null)
            {
                if (!Plugin.GetAutoCreateWallets() || WalletStore.ActiveIsPersistent)
                {
                    return null;
                }
                w = WalletStore.CreateWallet(key, WalletStore.DisplayName(p), Plugin.StartingCoinsValue());
            }
            WalletStore.BindActor(actor, w.Id);
            return w;
        }

        /// <summary>
        /// Rebuilds the shared views on the host. In a room, it adds one entry per player from that
        /// actor's bound wallet and picks out the local player's balance and wallet id. Outside a
        /// room, it adds a single local entry. It then loads the local history from the store and
        /// marks the state synced.
        /// </summary>
        private void RebuildLocalSession()
        {
            WalletStore.EnsureLoaded();
            ShopCatalog.EnsureLoaded();
            WalletGroup group = WalletStore.ActiveGroup;
            GroupName = group == null ? string.Empty : group.Name;
            Peers.Clear();
            HasWallet = false;
            LocalBalance = 0;

            int actor = LocalActor();
            string localWalletId = null;
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players != null)
            {
                foreach (KeyValuePair<int, Player> pair in PhotonNetwork.CurrentRoom.Players)
                {
                    Player pl = pair.Value;
                    if (pl == null)
                    {
                        continue;
                    }
                    Wallet w = WalletStore.GetBound(pl.ActorNumber);
                    PeerWalletView view = new PeerWalletView
                    {
                        Actor = pl.ActorNumber,
                        Name = WalletStore.DisplayName(pl),
                        OwnerKey = WalletStore.OwnerKey(pl),
                        WalletId = w == null ? string.Empty : w.Id,
                        Balance = w == null ? 0 : w.Balance,
                        Bound = w != null
                    };
                    Peers.Add(view);
                    if (pl.ActorNumber == actor)
                    {
                        HasWallet = w != null;
                        LocalBalance = view.Balance;
                        localWalletId = view.WalletId;
                    }
                }
            }
            else
            {
                // Outside a room, the wallet is found by owner key rather than by actor binding,
                // so it shows even when no binding exists.
                Player lp = PhotonNetwork.LocalPlayer;
                string key = WalletStore.OwnerKey(lp);
                Wallet w = WalletStore.FindInActiveGroup(key);
                HasWallet = w != null;
                LocalBalance = w == null ? 0 : w.Balance;
                localWalletId = w == null ? null : w.Id;
                Peers.Add(new PeerWalletView
                {
                    Actor = actor,
                    Name = WalletStore.DisplayName(lp),
                    OwnerKey = key,
                    WalletId = w == null ? string.Empty : w.Id,
                    Balance = LocalBalance,
                    Bound = w != null
                });
            }
            LoadLocalHistory(localWalletId);
            Synced = true;
            RaiseState();
        }

        /// <summary>
        /// Sends the catalog arrays from ShopCatalog.Pack at indices 4-6 and six parallel peer
        /// arrays at 7-12; ApplySnapshot needs at least 13 slots. The target is Others, so the host
        /// does not receive its own snapshot. Null strings are replaced with empty ones.
        /// </summary>
        private void BroadcastSnapshot()
        {
            if (!IsHost)
            {
                return;
            }
            int[] ids;
            int[] prices;
            string[] names;
            ShopCatalog.Pack(out ids, out prices, out names);

            int n = Peers.Count;
            string[] wallets = new string[n];
            string[] owners = new string[n];
            string[] peerNames = new string[n];
            int[] actors = new int[n];
            int[] balances = new int[n];
            bool[] bounds = new bool[n];
            for (int i = 0; i < n; i++)
            {
                PeerWalletView p = Peers[i];
                wallets[i] = p.WalletId ?? string.Empty;
                owners[i] = p.OwnerKey ?? string.Empty;
                peerNames[i] = p.Name ?? string.Empty;
                actors[i] = p.Actor;
                balances[i] = p.Balance;
                bounds[i] = p.Bound;
            }

            Send(new object[]
            {
                Magic, Protocol, Snapshot,
                GroupName ?? string.Empty,
                ids, prices, names,
                wallets, owners, peerNames, actors, balances, bounds
            }, ReceiverGroup.Others);
        }

        /// <summary>
        /// Uses the same peer arrays as the snapshot, shifted to indices 4-9. Although it goes to
        /// All, OnEvent ignores WalletSnap on the host.
        /// </summary>
        private void BroadcastWallets()
        {
            if (!IsHost)
            {
                return;
            }
            int n = Peers.Count;
            string[] wallets = new string[n];
            string[] owners = new string[n];
            string[] peerNames = new string[n];
            int[] actors = new int[n];
            int[] balances = new int[n];
            bool[] bounds = new bool[n];
            for (int i = 0; i < n; i++)
            {
                PeerWalletView p = Peers[i];
                wallets[i] = p.WalletId ?? string.Empty;
                owners[i] = p.OwnerKey ?? string.Empty;
                peerNames[i] = p.Name ?? string.Empty;
                actors[i] = p.Actor;
                balances[i] = p.Balance;
                bounds[i] = p.Bound;
            }
            Send(new object[]
            {
                Magic, Protocol, WalletSnap,
                GroupName ?? string.Empty,
                wallets, owners, peerNames, actors, balances, bounds
            }, ReceiverGroup.All);
        }

        /// <summary>
        /// Ignored until a full Snapshot has synced this client, so wallet data never replaces
        /// peers before the catalog has arrived. Keeps the old group name if index 3 is not a
        /// string.
        /// </summary>
        private void ApplyWalletSnap(object[] data)
        {
            if (data == null || data.Length < 10 || !Synced)
            {
                return;
            }
            GroupName = data[3] as string ?? GroupName;
            string[] wallets = data[4] as string[];
            string[] owners = data[5] as string[];
            string[] peerNames = data[6] as string[];
            int[] actors = data[7] as int[];
            int[] balances = data[8] as int[];
            bool[] bounds = data[9] as bool[];
            ApplyWalletArrays(wallets, owners, peerNames, actors, balances, bounds);
            RaiseState();
        }

        /// <summary>
        /// Ends the handshake, then replaces the catalog and the peer list, then sets Synced. A
        /// client whose own entry is unbound gets a status line saying the host has not made its
        /// wallet.
        /// </summary>
        private void ApplySnapshot(object[] data)
        {
            if (data.Length < 13)
            {
                return;
            }
            StopHandshake();
            GroupName = data[3] as string ?? string.Empty;
            // Accepts either int[] or ushort[] and returns null for any other type.
            int[] ids = ToIntArray(data[4]);
            int[] prices = ToIntArray(data[5]);
            string[] names = data[6] as string[];
            ShopCatalog.ReplaceFromNetwork(ids, prices, names);

            string[] wallets = data[7] as string[];
            string[] owners = data[8] as string[];
            string[] peerNames = data[9] as string[];
            int[] actors = data[10] as int[];
            int[] balances = data[11] as int[];
            bool[] bounds = data[12] as bool[];
            ApplyWalletArrays(wallets, owners, peerNames, actors, balances, bounds);

            Synced = true;
            StatusText = HasWallet ? string.Empty : "Host has not created your wallet yet.";
            RaiseState();
        }

        /// <summary>
        /// The actors array sets the count. Shorter or missing companion arrays fall back to
        /// defaults: the name Player, empty ids, zero balance, unbound. With 3 actors and 2 names,
        /// for example, the third entry is named Player.
        /// </summary>
        private void ApplyWalletArrays(string[] walletIds, string[] ownerKeys, string[] peerNames, int[] actors, int[] balances, bool[] bound)
        {
            Peers.Clear();
            HasWallet = false;
            LocalBalance = 0;
            int actor = LocalActor();
            int count = actors == null ? 0 : actors.Length;
            for (int i = 0; i < count; i++)
            {
                PeerWalletView view = new PeerWalletView
                {
                    Actor = actors[i],
                    Name = peerNames != null && i < peerNames.Length ? peerNames[i] : "Player",
                    OwnerKey = ownerKeys != null && i < ownerKeys.Length ? ownerKeys[i] : string.Empty,
                    WalletId = walletIds != null && i < walletIds.Length ? walletIds[i] : string.Empty,
                    Balance = balances != null && i < balances.Length ? balances[i] : 0,
                    Bound = bound != null && i < bound.Length && bound[i]
                };
                Peers.Add(view);
                if (view.Actor == actor)
                {
                    HasWallet = view.Bound;
                    LocalBalance = view.Balance;
                }
            }
        }

        /// <summary>
        /// Checks the wallet and listing first. Inside one batch it spends the price and grants the
        /// item, and if the grant fails it refunds the same price and returns. Every return inside
        /// the try still runs EndHostWork, so the balance change is flushed. Notices go out after
        /// the batch, so PushHistoryFor sees the rebuilt Peers.
        /// </summary>
        private void HostHandleBuy(int sender, object[] data)
        {
            if (data.Length < 4)
            {
                return;
            }
            ushort id = ToUshort(data[3]);
            Wallet w = WalletStore.GetBound(sender);
            if (w == null)
            {
                SendStatus(sender, "No wallet.");
                return;
            }
            ShopListing listing;
            if (!ShopCatalog.TryGet(id, out listing))
            {
                SendStatus(sender, "That item is not in the shop.");
                return;
            }

            GrantResult grant = GrantResult.Failed;
            bool walletWrite = false;
            BeginHostWork();
            try
            {
                int balance;
                if (!WalletStore.TrySpend(w.Id, listing.Price, out balance))
                {
                    SendStatus(sender, "Not enough coins.");
                    return;
                }
                walletWrite = true;
                grant = ItemGrant.GiveToActor(sender, id);
                if (grant == GrantResult.Failed)
                {
                    int ignore;
                    WalletStore.TryAdjust(w.Id, listing.Price, out ignore);
                    SendStatus(sender, "The shop could not deliver that item. You were refunded.");
                    return;
                }
                string itemLabel = string.IsNullOrEmpty(listing.Name) ? ItemCatalog.GetName(id) : listing.Name;
                WalletStore.Record(w.Id, LedgerEntry.Buy, listing.Price, string.Empty, string.Empty, itemLabel);
            }
            finally
            {
                EndHostWork();
            }

            if (!walletWrite || grant == GrantResult.Failed)
            {
                return;
            }

            // Uses the listing's own name when it has one, and otherwise the catalog name for the
            // id.
            string itemName = string.IsNullOrEmpty(listing.Name) ? ItemCatalog.GetName(id) : listing.Name;
            SendToast(sender, -listing.Price, "for " + itemName);
            // ItemGrant.Describe gives an empty string when the grant needs no extra note, and
            // then no status is sent.
            string placeNote = ItemGrant.Describe(grant);
            if (placeNote.Length > 0)
            {
                SendStatus(sender, placeNote);
            }
            // A nonzero item id marks a single purchase. Id 0 is reserved for a finished checkout.
            object[] result = new object[] { Magic, Protocol, BuyResult, true, (int)id };
            if (sender == LocalActor())
            {
                ApplyBuyResult(result);
            }
            else
            {
                SendTo(sender, result);
            }
            PushHistoryFor(sender);
        }

        /// <summary>
        /// Prices the whole cart first. Lines with zero or fewer items are skipped, and the cart is
        /// dropped if any id is not listed or the total would pass int.MaxValue. It charges the
        /// total once, grants units one by one, and refunds each undelivered unit. For example, 3
        /// of a 10-coin item where the second grant fails: charge 30, deliver 1, record 10, refund
        /// 20.
        /// </summary>
        private void HostHandleCheckout(int sender, object[] data)
        {
            if (data == null || data.Length < 5)
            {
                return;
            }
            int[] idInts = ToIntArray(data[3]);
            int[] qtys = ToIntArray(data[4]);
            if (idInts == null || qtys == null || idInts.Length == 0 || idInts.Length != qtys.Length)
            {
                return;
            }

            Wallet w = WalletStore.GetBound(sender);
            if (w == null)
            {
                SendStatus(sender, "No wallet.");
                return;
            }

            int total = 0;
            List<ShopListing> lines = new List<ShopListing>(idInts.Length);
            List<int> lineQty = new List<int>(idInts.Length);
            for (int i = 0; i < idInts.Length; i++)
            {
                // The cast keeps only the low 16 bits of the sent id.
                ushort id = (ushort)idInts[i];
                int q = qtys[i];
                if (q <= 0)
                {
                    continue;
                }
                ShopListing listing;
                if (!ShopCatalog.TryGet(id, out listing))
                {
                    SendStatus(sender, "That item is not in the shop.");
                    return;
                }
                // The line total is computed as a long and compared with the room left below
                // int.MaxValue, so the running sum cannot wrap. An oversized cart is dropped
                // without a status message.
                long lineTotal = (long)listing.Price * q;
                if (lineTotal > int.MaxValue - total)
                {
                    return;
                }
                total += (int)lineTotal;
                lines.Add(listing);
                lineQty.Add(q);
            }
            if (lines.Count == 0)
            {
                return;
            }

            BeginHostWork();
            bool walletWrite = false;
            int paid = 0;
            int delivered = 0;
            try
            {
                int bal;
                if (!WalletStore.TrySpend(w.Id, total, out bal))
                {
                    SendStatus(sender, "Not enough coins.");
                    return;
                }
                walletWrite = true;
                for (int i = 0; i < lines.Count; i++)
                {
                    ShopListing listing = lines[i];
                    int q = lineQty[i];
                    int got = 0;
                    // Stops granting this line at the first failure, so got counts the units
                    // delivered before it.
                    for (int n = 0; n < q; n++)
                    {
                        if (ItemGrant.GiveToActor(sender, listing.Id) == GrantResult.Failed)
                        {
                            break;
                        }
                        got++;
                    }
                    // linePaid cannot overflow, because got is at most q and price times q already
                    // passed the long check.
                    int linePaid = listing.Price * got;
                    paid += linePaid;
                    delivered += got;
                    if (got > 0)
                    {
                        string label = string.IsNullOrEmpty(listing.Name) ? ItemCatalog.GetName(listing.Id) : listing.Name;
                        if (got > 1)
                        {
                            label = got + "x " + label;
                        }
                        WalletStore.Record(w.Id, LedgerEntry.Buy, linePaid, string.Empty, string.Empty, label);
                    }
                    int missed = q - got;
                    if (missed > 0)
                    {
                        int ignore;
                        WalletStore.TryAdjust(w.Id, listing.Price * missed, out ignore);
                    }
                }
            }
            finally
            {
                EndHostWork();
            }

            if (!walletWrite)
            {
                return;
            }
            // When nothing was delivered, every line was refunded in full, so only a status is
            // sent.
            if (delivered <= 0)
            {
                SendStatus(sender, "The shop could not deliver those items. You were refunded.");
                return;
            }
            // The toast shows the net amount charged after refunds. A count of one reads as "for
            // your cart".
            SendToast(sender, -paid, delivered == 1 ? "for your cart" : "for " + delivered + " items");
            // paid below total means at least one unit was refunded.
            if (paid < total)
            {
                SendStatus(sender, "Some items could not be delivered and were refunded.");
            }
            object[] done = new object[] { Magic, Protocol, BuyResult, true, 0 };
            if (sender == LocalActor())
            {
                ApplyBuyResult(done);
            }
            else
            {
                SendTo(sender, done);
            }
            PushHistoryFor(sender);
        }

        /// <summary>
        /// Id 0 means a whole cart and sets the one-shot checkout flag; any other id names the item
        /// bought. A false ok changes no text but still refreshes the menu.
        /// </summary>
        private static void ApplyBuyResult(object[] data)
        {
            if (data.Length < 5)
            {
                return;
            }
            bool ok = data[3] is bool && (bool)data[3];
            ushort id = ToUshort(data[4]);
            if (ok)
            {
                if (id == 0)
                {
                    StatusText = "Purchase complete.";
                    _checkoutOk = true;
                }
                else
                {
                    StatusText = "Purchased " + ItemCatalog.GetName(id) + ".";
                }
            }
            RaiseState();
        }

        /// <summary>
        /// Set by a finished checkout, then read and cleared by TakeCheckoutSuccess, so each
        /// success is reported once.
        /// </summary>
        private static bool _checkoutOk;
        public static bool TakeCheckoutSuccess()
        {
            bool v = _checkoutOk;
            _checkoutOk = false;
            return v;
        }

        /// <summary>
        /// The sender comes from Photon, so coins can only leave the wallet bound to that actor.
        /// Names are resolved before the batch. The transfer and both ledger entries happen inside
        /// it. After the batch, the recipient gets a gift toast and a status line, and the sender
        /// gets a negative toast.
        /// </summary>
        private void HostHandleTransfer(int sender, object[] data)
        {
            if (data.Length < 5)
            {
                return;
            }
            int target = Convert.ToInt32(data[3]);
            int amount = Convert.ToInt32(data[4]);
            // The note is sanitized again on the host, because the payload may come from any
            // client.
            string note = data.Length > 5 ? SanitizeNote(data[5] as string) : string.Empty;
            if (target == sender || amount <= 0)
            {
                return;
            }
            Wallet from = WalletStore.GetBound(sender);
            Wallet to = WalletStore.GetBound(target);
            if (from == null || to == null)
            {
                SendStatus(sender, "Both players need wallets.");
                return;
            }
            string fromName = WalletStore.DisplayName(FindPlayer(sender));
            string toName = WalletStore.DisplayName(FindPlayer(target));
            BeginHostWork();
            try
            {
                int fromBalance, toBalance;
                if (!WalletStore.TryTransfer(from.Id, to.Id, amount, out fromBalance, out toBalance))
                {
                    SendStatus(sender, "Not enough coins.");
                    return;
                }
                WalletStore.Record(from.Id, LedgerEntry.Sent, amount, toName, note, string.Empty);
                WalletStore.Record(to.Id, LedgerEntry.Received, amount, fromName, note, string.Empty);
            }
            finally
            {
                EndHostWork();
            }

            SendGiftNotice(target, fromName, amount, note);
            SendToast(sender, -amount, "to " + toName);
            SendStatus(target, fromName + " sent you " + amount + " coins" + (note.Length > 0 ? ": " + note : "."));
            PushHistoryFor(sender);
            PushHistoryFor(target);
        }

        /// <summary>
        /// Moves no coins. It stores the request, records outgoing and incoming ask entries on both
        /// wallets, and delivers an AskOffer to the target, applied in place when the target is the
        /// host. Both players must have bound wallets when asking.
        /// </summary>
        private void HostHandleAsk(int sender, object[] data)
        {
            if (data.Length < 5)
            {
                return;
            }
            int target = Convert.ToInt32(data[3]);
            int amount = Convert.ToInt32(data[4]);
            string note = data.Length > 5 ? SanitizeNote(data[5] as string) : string.Empty;
            if (target == sender || amount <= 0)
            {
                return;
            }
            Wallet from = WalletStore.GetBound(sender);
            Wallet to = WalletStore.GetBound(target);
            if (from == null || to == null)
            {
                SendStatus(sender, "Both players need wallets.");
                return;
            }
            // The id is a new Guid in hex form without hyphens, and the reply must echo it back to
            // find this request.
            PendingAsk ask = new PendingAsk
            {
                Id = Guid.NewGuid().ToString("N"),
                FromActor = sender,
                ToActor = target,
                Amount = amount,
                Note = note
            };
            _asks[ask.Id] = ask;
            WalletStore.Record(from.Id, LedgerEntry.AskSent, amount, WalletStore.DisplayName(FindPlayer(target)), note, string.Empty);
            WalletStore.Record(to.Id, LedgerEntry.AskReceived, amount, WalletStore.DisplayName(FindPlayer(sender)), note, string.Empty);
            object[] offer = new object[]
            {
                Magic, Protocol, AskOffer, ask.Id, sender, WalletStore.DisplayName(FindPlayer(sender)), amount, note
            };
            if (target == LocalActor())
            {
                ApplyAskOffer(offer);
            }
            else
            {
                SendTo(target, offer);
            }
            SendStatus(sender, "Request sent.");
            // Refreshes the history of every peer, not only the two players involved.
            PushHistory();
        }

        /// <summary>
        /// Replaces any earlier offer and sanitizes the note again on receipt. A 25-coin request
        /// with the note snacks produces a status reading "&lt;sender&gt; requested 25 coins:
        /// snacks".
        /// </summary>
        private static void ApplyAskOffer(object[] data)
        {
            if (data.Length < 7)
            {
                return;
            }
            IncomingAsk = new MoneyAskView
            {
                Id = data[3] as string,
                FromActor = Convert.ToInt32(data[4]),
                FromName = data[5] as string ?? "Player",
                Amount = Convert.ToInt32(data[6]),
                Note = data.Length > 7 ? SanitizeNote(data[7] as string) : string.Empty
            };
            StatusText = IncomingAsk.FromName + " requested " + IncomingAsk.Amount + " coins" + (IncomingAsk.Note.Length > 0 ? ": " + IncomingAsk.Note : ".");
            RaiseState();
        }

        /// <summary>
        /// Finds the request by id and removes it, then acts only when the reply comes from the
        /// asked actor. Both wallets are read again from the current bindings, since either player
        /// may have left. A denial records AskDenied on whichever wallets still exist. An
        /// acceptance moves Amount from the payer to the requester inside one batch.
        /// </summary>
        private void HostHandleAskReply(int sender, object[] data)
        {
            if (data.Length < 5)
            {
                return;
            }
            string id = data[3] as string;
            bool accept = data[4] is bool && (bool)data[4];
            PendingAsk ask;
            if (string.IsNullOrEmpty(id) || !_asks.TryGetValue(id, out ask))
            {
                return;
            }
            _asks.Remove(id);
            if (ask.ToActor != sender)
            {
                return;
            }

            Wallet payerWallet = WalletStore.GetBound(ask.ToActor);
            Wallet requesterWallet = WalletStore.GetBound(ask.FromActor);
            string requesterName = WalletStore.DisplayName(FindPlayer(ask.FromActor));
            string payerName = WalletStore.DisplayName(FindPlayer(ask.ToActor));
            string note = ask.Note ?? string.Empty;

            if (!accept)
            {
                if (payerWallet != null) WalletStore.Record(payerWallet.Id, LedgerEntry.AskDenied, ask.Amount, requesterName, note, string.Empty);
                if (requesterWallet != null) WalletStore.Record(requesterWallet.Id, LedgerEntry.AskDenied, ask.Amount, payerName, note, string.Empty);
                SendStatus(ask.FromActor, "Request denied.");
                PushHistory();
                return;
            }
            // An accepted request with a missing wallet only tells the requester that it failed;
            // no ledger entries are written.
            if (payerWallet == null || requesterWallet == null)
            {
                SendStatus(ask.FromActor, "Request failed.");
                return;
            }

            BeginHostWork();
            try
            {
                int payerBalance, requesterBalance;
                // When the transfer is refused, both sides are told: the requester that it failed,
                // and the payer that the coins ran short.
                if (!WalletStore.TryTransfer(payerWallet.Id, requesterWallet.Id, ask.Amount, out payerBalance, out requesterBalance))
                {
                    SendStatus(ask.FromActor, "Request failed.");
                    SendStatus(ask.ToActor, "Not enough coins.");
                    return;
                }
                WalletStore.Record(payerWallet.Id, LedgerEntry.AskAccepted, ask.Amount, requesterName, note, string.Empty);
                WalletStore.Record(requesterWallet.Id, LedgerEntry.Received, ask.Amount, payerName, note, string.Empty);
            }
            finally
            {
                EndHostWork();
            }

            SendGiftNotice(ask.FromActor, payerName, ask.Amount, note);
            SendToast(ask.ToActor, -ask.Amount, "to " + requesterName);
            SendStatus(ask.FromActor, "Request accepted.");
            PushHistoryFor(ask.FromActor);
            PushHistoryFor(ask.ToActor);
        }

        /// <summary>
        /// Walks Peers, so it reaches only players present at the last rebuild.
        /// </summary>
        private void PushHistory()
        {
            if (!IsHost)
            {
                return;
            }
            for (int i = 0; i < Peers.Count; i++)
            {
                PushHistoryFor(Peers[i].Actor);
            }
        }

        /// <summary>
        /// Sends the last 40 ledger entries of the wallet that Peers lists for the actor; the host
        /// applies its own directly. An actor missing from Peers gets nothing, which is why callers
        /// push only after the batch flush has rebuilt Peers.
        /// </summary>
        private void PushHistoryFor(int actor)
        {
            if (!IsHost || actor <= 0)
            {
                return;
            }
            int localActor = LocalActor();
            for (int i = 0; i < Peers.Count; i++)
            {
                PeerWalletView peer = Peers[i];
                if (peer.Actor != actor)
                {
                    continue;
                }
                object[] packed = PackHistory(WalletStore.Recent(peer.WalletId, 40));
                if (peer.Actor == localActor)
                {
                    ApplyHistory(packed);
                }
                else
                {
                    SendTo(peer.Actor, packed);
                }
                return;
            }
        }

        /// <summary>
        /// Packs the entries into five parallel arrays at indices 3-7, with nulls turned into empty
        /// strings.
        /// </summary>
        private static object[] PackHistory(List<LedgerEntry> entries)
        {
            int n = entries == null ? 0 : entries.Count;
            byte[] kinds = new byte[n];
            int[] amounts = new int[n];
            string[] others = new string[n];
            string[] notes = new string[n];
            string[] items = new string[n];
            for (int i = 0; i < n; i++)
            {
                LedgerEntry e = entries[i];
                kinds[i] = e.Kind;
                amounts[i] = e.Amount;
                others[i] = e.OtherName ?? string.Empty;
                notes[i] = e.Note ?? string.Empty;
                items[i] = e.ItemName ?? string.Empty;
            }
            return new object[] { Magic, Protocol, HistoryEvt, kinds, amounts, others, notes, items };
        }

        /// <summary>
        /// Clears the list first, so a short or malformed payload leaves it empty. The kinds array
        /// sets the count, and missing companion values fall back to 0 or empty strings.
        /// </summary>
        private static void ApplyHistory(object[] data)
        {
            History.Clear();
            if (data == null || data.Length < 8)
            {
                RaiseState();
                return;
            }
            byte[] kinds = data[3] as byte[];
            int[] amounts = data[4] as int[];
            string[] others = data[5] as string[];
            string[] notes = data[6] as string[];
            string[] items = data[7] as string[];
            int n = kinds == null ? 0 : kinds.Length;
            for (int i = 0; i < n; i++)
            {
                History.Add(new LedgerEntry
                {
                    Kind = kinds[i],
                    Amount = amounts != null && i < amounts.Length ? amounts[i] : 0,
                    OtherName = others != null && i < others.Length ? others[i] : string.Empty,
                    Note = notes != null && i < notes.Length ? notes[i] : string.Empty,
                    ItemName = items != null && i < items.Length ? items[i] : string.Empty
                });
            }
            RaiseState();
        }

        /// <summary>
        /// The host's own history, read straight from the store. With no wallet id the list stays
        /// empty.
        /// </summary>
        private static void LoadLocalHistory(string walletId)
        {
            History.Clear();
            if (string.IsNullOrEmpty(walletId))
            {
                return;
            }
            List<LedgerEntry> recent = WalletStore.Recent(walletId, 40);
            for (int i = 0; i < recent.Count; i++)
            {
                History.Add(recent[i]);
            }
        }

        /// <summary>
        /// Pipes become slashes and line breaks become spaces. The text is then trimmed, cut to 80
        /// characters and trimmed again, so a cut leaves no trailing space. For example, "a|b"
        /// followed by a newline becomes "a/b".
        /// </summary>
        internal static string SanitizeNote(string note)
        {
            if (string.IsNullOrEmpty(note))
            {
                return string.Empty;
            }
            note = note.Replace("|", "/").Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (note.Length > 80)
            {
                note = note.Substring(0, 80).Trim();
            }
            return note;
        }

        /// <summary>
        /// A linear search of Peers for a bound entry with that wallet id, compared ordinally.
        /// Returns 0 when none matches, which the send helpers treat as nobody.
        /// </summary>
        private static int ActorForWallet(string walletId)
        {
            if (string.IsNullOrEmpty(walletId))
            {
                return 0;
            }
            for (int i = 0; i < Peers.Count; i++)
            {
                PeerWalletView p = Peers[i];
                if (p.Bound && string.Equals(p.WalletId, walletId, StringComparison.Ordinal))
                {
                    return p.Actor;
                }
            }
            return 0;
        }

        /// <summary>
        /// A plain popup. Purchases and sent transfers pass negative amounts, so the toast shows
        /// coins spent.
        /// </summary>
        private void SendToast(int actor, int amount, string reason)
        {
            if (actor <= 0)
            {
                return;
            }
            object[] data = new object[] { Magic, Protocol, Toast, amount, reason ?? string.Empty, ToastPopup };
            if (actor == LocalActor())
            {
                ApplyToast(data);
            }
            else
            {
                SendTo(actor, data);
            }
        }

        /// <summary>
        /// The reason text contains "luggage", which ApplyToast also matches, as well as the kind.
        /// </summary>
        private void SendLuggageToast(int actor, int amount)
        {
            if (actor <= 0 || amount == 0)
            {
                return;
            }
            object[] data = new object[] { Magic, Protocol, Toast, amount, "found in the luggage", ToastLuggage };
            if (actor == LocalActor())
            {
                ApplyToast(data);
            }
            else
            {
                SendTo(actor, data);
            }
        }

        /// <summary>
        /// Here index 4 carries the sender's name instead of a reason, and index 6 carries the
        /// note.
        /// </summary>
        private void SendGiftNotice(int actor, string fromName, int amount, string note)
        {
            if (actor <= 0 || amount == 0)
            {
                return;
            }
            object[] data = new object[] { Magic, Protocol, Toast, amount, fromName ?? string.Empty, ToastGift, note ?? string.Empty };
            if (actor == LocalActor())
            {
                ApplyToast(data);
            }
            else
            {
                SendTo(actor, data);
            }
        }

        /// <summary>
        /// Takes one of three routes. Luggage, matched by kind or by "luggage" in the reason
        /// ignoring case, always uses the coin toast. A gift first offers the phone app and
        /// otherwise shows a "from" toast. Any other toast with an amount also tries the phone app
        /// first. A zero amount plays no sound and shows only the reason text.
        /// </summary>
        private static void ApplyToast(object[] data)
        {
            if (data == null || data.Length < 5)
            {
                return;
            }
            int amount = Convert.ToInt32(data[3]);
            string reason = data[4] as string ?? string.Empty;
            int kind = data.Length > 5 ? Convert.ToInt32(data[5]) : ToastPopup;
            string note = data.Length > 6 ? data[6] as string ?? string.Empty : string.Empty;

            if (kind == ToastLuggage || reason.IndexOf("luggage", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (amount != 0)
                {
                    CoinSfx.Play();
                }
                if (amount != 0)
                {
                    CoinToast.ShowCoins(amount, reason);
                }
                else
                {
                    CoinToast.ShowMessage(reason);
                }
                return;
            }

            if (kind == ToastGift)
            {
                if (PhoneShopApp.TryNotifyGift(reason, amount, note))
                {
                    return;
                }
                if (amount != 0)
                {
                    CoinSfx.Play();
                }
                CoinToast.ShowCoins(amount, "from " + reason);
                return;
            }

            if (amount != 0 && PhoneShopApp.TryNotifyShopMoney(amount, reason))
            {
                return;
            }
            if (amount != 0)
            {
                CoinSfx.Play();
            }
            if (amount != 0)
            {
                CoinToast.ShowCoins(amount, reason);
            }
            else
            {
                CoinToast.ShowMessage(reason);
            }
        }

        /// <summary>
        /// The host's own status is set directly instead of being sent as an event.
        /// </summary>
        private void SendStatus(int actor, string message)
        {
            if (actor == LocalActor())
            {
                StatusText = message ?? string.Empty;
                RaiseState();
                return;
            }
            SendTo(actor, new object[] { Magic, Protocol, Status, message ?? string.Empty });
        }

        /// <summary>
        /// Outside a room, any actor number maps to the local player. In a room, the result is null
        /// for an actor who is no longer present.
        /// </summary>
        private static Player FindPlayer(int actor)
        {
            if (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.Players == null)
            {
                return PhotonNetwork.LocalPlayer;
            }
            Player p;
            PhotonNetwork.CurrentRoom.Players.TryGetValue(actor, out p);
            return p;
        }

        private static int LocalActor()
        {
            return LocalActorNumber();
        }

        /// <summary>
        /// The int conversion is followed by an unchecked cast, so values outside 0-65535 wrap:
        /// 65537 becomes 1.
        /// </summary>
        private static ushort ToUshort(object value)
        {
            if (value is ushort)
            {
                return (ushort)value;
            }
            return (ushort)Convert.ToInt32(value);
        }

        private static int[] ToIntArray(object value)
        {
            int[] ints = value as int[];
            if (ints != null)
            {
                return ints;
            }
            ushort[] ushorts = value as ushort[];
            if (ushorts != null)
            {
                int[] converted = new int[ushorts.Length];
                for (int i = 0; i < ushorts.Length; i++)
                {
                    converted[i] = ushorts[i];
                }
                return converted;
            }
            return null;
        }

        /// <summary>
        /// Does nothing outside a room. Events are sent reliably, and send errors are logged
        /// instead of being thrown to the caller.
        /// </summary>
        private static void Send(object[] payload, ReceiverGroup group)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }
            try
            {
                PhotonNetwork.RaiseEvent(EventCode, payload, new RaiseEventOptions { Receivers = group }, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Photon shop send failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Targets exactly one actor. Actor numbers of zero or less are dropped.
        /// </summary>
        private static void SendTo(int actor, object[] payload)
        {
            if (actor <= 0 || !PhotonNetwork.InRoom)
            {
                return;
            }
            try
            {
                PhotonNetwork.RaiseEvent(EventCode, payload, new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Photon shop send-to failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Every view change goes through here, bumping SessionStamp and refreshing the menu if it
        /// is open.
        /// </summary>
        private static void RaiseState()
        {
            SessionStamp++;
            ShopMenu.RefreshIfOpen();
        }
    }

    /// <summary>
    /// One player's wallet as shown to everyone. When Bound is false, WalletId is empty and Balance
    /// is zero.
    /// </summary>
    internal sealed class PeerWalletView
    {
        public int Actor;
        public string Name;
        public string WalletId;
        public string OwnerKey;
        public int Balance;
        public bool Bound;
    }

    /// <summary>
    /// The request currently offered to this player. Id must be echoed back in the reply for the
    /// host to find it.
    /// </summary>
    internal sealed class MoneyAskView
    {
        public string Id;
        public int FromActor;
        public string FromName;
        public int Amount;
        public string Note;
    }
}
