/*
 * Builds and refreshes the wallet-side lists of the shop menu: the contacts column and send panel,
 * the send/request and purchase history lists, the host panels for groups, wallets and lobby
 * players, the add-item picker, and the price and group-name popups. Lists are read from ShopNet
 * (Peers, History, SessionStamp), WalletStore and the catalogs. User actions go back through
 * ShopNet request and host methods, and host edits are followed by ShopNet.HostDataChanged.
 * Contacts and the send panel share _selectedActor: RefreshContacts resets it to 0 when the
 * selected peer disappears, and RefreshSendPanel reads it afterwards. The popups must be built
 * before their open methods can show them, since those methods skip a null popup.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Summit_Supply_Shop
{
    using Player = Photon.Realtime.Player;

    internal sealed partial class ShopMenu : MonoBehaviour
    {
        // ------------------------------------------------------------ contacts

        private void RefreshContacts()
        {
            // Returns before anything else runs when the contacts container has not been built, so
            // _peerBuf, _contacts and _selectedActor are left untouched.
            if (_contactsContent == null) return;
            int local = ShopNet.LocalActorNumber();

            // _peerBuf is reused on every call. The local player is inserted at the front whether
            // or not it is bound; other peers are added only when Bound. Example: Peers [A bound,
            // local, B unbound, C bound] gives [local, A, C].
            _peerBuf.Clear();
            for (int i = 0; i < ShopNet.Peers.Count; i++)
            {
                PeerWalletView peer = ShopNet.Peers[i];
                if (peer == null) continue;
                if (peer.Actor == local)
                {
                    _peerBuf.Insert(0, peer);
                }
                else if (peer.Bound)
                {
                    _peerBuf.Add(peer);
                }
            }

            // Only the actor sequence is compared. When it matches, the existing buttons are kept
            // and only their text and colour are updated below, so balance changes don't recreate
            // the rows.
            bool sameOrder = _peerBuf.Count == _contacts.Count;
            if (sameOrder)
            {
                for (int i = 0; i < _peerBuf.Count; i++)
                {
                    if (_contacts[i].Actor != _peerBuf[i].Actor) { sameOrder = false; break; }
                }
            }
            // With no peers and no rows, the comparison above counts as a match (0 == 0), so
            // nothing would ever build the "Alone" label. Forcing a rebuild creates it once; on
            // later polls childCount is 1 and the rebuild is skipped.
            if (_peerBuf.Count == 0 && _contactsContent.childCount == 0)
            {
                // Keep the empty message without rebuilding every poll.
                sameOrder = false;
            }

            if (!sameOrder)
            {
                // Rows and their GameObjects are cleared together so each _contacts entry always
                // refers to a button that still exists.
                _contacts.Clear();
                Clear(_contactsContent);
                if (_peerBuf.Count == 0)
                {
                    TextMeshProUGUI empty = ShopUi.CreateLabel(_contactsContent, "Alone", "Nobody else with a wallet is in the lobby.",
                        15f, FontStyles.Normal, TextAlignmentOptions.Center);
                    empty.color = ShopUi.CreamDim;
                    empty.enableWordWrapping = true;
                    ShopUi.MakeNonCollapsing(empty.gameObject, 48f);
                }
                for (int i = 0; i < _peerBuf.Count; i++)
                {
                    PeerWalletView peer = _peerBuf[i];
                    // Copying the actor into a loop-local variable gives each button's lambda its
                    // own value rather than a shared one.
                    int actor = peer.Actor;
                    Button row = ShopUi.CreatePlainButton(_contactsContent, ContactLabel(peer, local),
                        () => SelectContact(actor), new Vector2(120f, 52f), 12f);
                    ShopUi.FillParentWidth(row.gameObject, 52f);
                    TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
                    FitContactLabel(label);
                    // The row keeps its label and background so later polls can update them in
                    // place without searching the hierarchy.
                    _contacts.Add(new ContactRow { Actor = actor, Button = row, Label = label, Background = row.GetComponent<Image>() });
                }
            }

            // The selection is dropped when the selected actor is no longer in the list, either
            // because it left or because it lost its wallet. The value 0 means no selection, which
            // FindPeer maps to null.
            bool stillPresent = false;
            for (int i = 0; i < _peerBuf.Count; i++)
            {
                if (_peerBuf[i].Actor == _selectedActor) { stillPresent = true; break; }
            }
            if (!stillPresent) _selectedActor = 0;

            // Each row is matched to its peer by actor rather than by index, so text and highlight
            // stay correct. A row with no match is skipped.
            for (int i = 0; i < _contacts.Count; i++)
            {
                ContactRow slot = _contacts[i];
                PeerWalletView peer = null;
                for (int j = 0; j < _peerBuf.Count; j++)
                {
                    if (_peerBuf[j].Actor == slot.Actor) { peer = _peerBuf[j]; break; }
                }
                if (peer == null) continue;
                if (slot.Label != null)
                {
                    slot.Label.text = ContactLabel(peer, local);
                    FitContactLabel(slot.Label);
                }
                if (slot.Background != null)
                {
                    // The same highlight rule is applied in SelectContact, so a click and a poll
                    // colour the rows the same way.
                    slot.Background.color = (slot.Actor == _selectedActor) ? ShopUi.AccentOn : ShopUi.ButtonColor;
                }
            }
        }

        /// <summary>
        /// Builds two lines: the name, then the balance or "no wallet", with " (you)" after it for
        /// the local player. Example: a bound local peer with balance 250 gives Name, a line break,
        /// then "250 coins (you)".
        /// </summary>
        private static string ContactLabel(PeerWalletView peer, int local)
        {
            if (peer == null) return string.Empty;
            string wallet = peer.Bound ? peer.Balance.ToString(CultureInfo.InvariantCulture) + " coins" : "no wallet";
            string me = peer.Actor == local ? " (you)" : string.Empty;
            return peer.Name + "\n" + wallet + me;
        }

        /// <summary>
        /// Contact labels are sized the same way whether the rows are built fresh or updated in
        /// place.
        /// </summary>
        private static void FitContactLabel(TextMeshProUGUI label)
        {
            ShopUi.FitBoxLabel(label, 7f, 12f);
        }

        /// <summary>
        /// Only bound peers and the local player have rows, and the local row is rejected here, so
        /// a selection can only be another peer with a wallet.
        /// </summary>
        private void SelectContact(int actor)
        {
            if (actor == ShopNet.LocalActorNumber()) return; // no paying yourself
            _selectedActor = actor;
            // The send panel is refreshed first, then the rows are recoloured in place without a
            // rebuild.
            RefreshSendPanel();
            for (int i = 0; i < _contacts.Count; i++)
            {
                ContactRow slot = _contacts[i];
                if (slot.Background != null)
                    slot.Background.color = (slot.Actor == _selectedActor) ? ShopUi.AccentOn : ShopUi.ButtonColor;
            }
        }

        /// <summary>
        /// The hint shows only when nothing is selected, and the panel only when something is.
        /// Paying needs a selected peer that is bound, a local wallet, and a peer other than
        /// yourself. Otherwise the buttons stay visible but disabled.
        /// </summary>
        private void RefreshSendPanel()
        {
            PeerWalletView peer = FindPeer(_selectedActor);
            bool canPay = peer != null && peer.Bound && ShopNet.HasWallet && peer.Actor != ShopNet.LocalActorNumber();

            if (_sendHint != null)
            {
                _sendHint.gameObject.SetActive(peer == null);
                // The wording follows the layout. In the hosted, non-wide layout People sits
                // below, otherwise on the left.
                _sendHint.text = (_hosted && !_phoneWide)
                    ? "Pick someone in People below to send or request coins."
                    : "Pick someone on the left to send or request coins.";
            }
            if (_sendPanel != null) _sendPanel.SetActive(peer != null);
            if (peer == null) return;

            if (_selectedNameLabel != null)
            {
                // Same two-line form as the contact rows, but without the " (you)" marker, since
                // the local player can't be selected.
                _selectedNameLabel.text = peer.Bound
                    ? peer.Name + "\n" + peer.Balance.ToString() + " coins"
                    : peer.Name + "\nno wallet";
                ShopUi.FitBoxLabel(_selectedNameLabel, 8f, 16f);
            }
            if (_sendButton != null) _sendButton.interactable = canPay;
            if (_requestButton != null) _requestButton.interactable = canPay;
        }

        /// <summary>
        /// Searches ShopNet.Peers rather than _peerBuf, so it can return an unbound peer. Any actor
        /// of 0 or below is treated as no selection and returns null.
        /// </summary>
        private static PeerWalletView FindPeer(int actor)
        {
            if (actor <= 0) return null;
            for (int i = 0; i < ShopNet.Peers.Count; i++)
            {
                PeerWalletView peer = ShopNet.Peers[i];
                if (peer != null && peer.Actor == actor) return peer;
            }
            return null;
        }

        /// <summary>
        /// Each list is filled between Begin and End. Walking History from its last index down puts
        /// the last entry first. Money transfers go to one list, purchases to two lists, and any
        /// other entry is skipped.
        /// </summary>
        private void RefreshHistoryLists()
        {
            _moneyLines.Begin();
            _purchaseLines.Begin();
            _storePurchaseLines.Begin();
            IReadOnlyList<LedgerEntry> history = ShopNet.History;
            int moneyCount = 0;
            int purchaseCount = 0;
            for (int i = history.Count - 1; i >= 0; i--)
            {
                LedgerEntry entry = history[i];
                if (entry == null) continue;
                if (entry.IsMoneyTransfer())
                {
                    _moneyLines.Add(entry.Describe(), ShopUi.CreamDim);
                    moneyCount++;
                }
                else if (entry.IsPurchase())
                {
                    _purchaseLines.Add(entry.Describe(), ShopUi.CreamDim);
                    _storePurchaseLines.Add(entry.Describe(), ShopUi.CreamDim);
                    purchaseCount++;
                }
            }
            // Placeholders are added only when no entry of that kind was found, so an empty list
            // still shows a line.
            if (moneyCount == 0) _moneyLines.Add("No send or request history yet.", ShopUi.CreamDim);
            if (purchaseCount == 0) { _purchaseLines.Add("No purchases yet.", ShopUi.CreamDim); _storePurchaseLines.Add("No purchases yet.", ShopUi.CreamDim); }
            _moneyLines.End();
            _purchaseLines.End();
            _storePurchaseLines.End();
        }

        /// <summary>
        /// Ignores invalid targets and yourself. The amount is clamped to at least 1, so an _amount
        /// of 0 or -3 sends 1.
        /// </summary>
        private void SendCoins(int actor)
        {
            if (actor <= 0 || actor == ShopNet.LocalActorNumber()) return;
            int amount = Math.Max(1, _amount);
            // Pre-check locally so we do not bother the host with transfers that would fail.
            if (ShopNet.LocalBalance < amount)
            {
                // Stops with a status message when the local balance is short. In that case the
                // note is kept, since ClearNote is reached only after a request is sent.
                ShopNet.SetStatus("You only have " + ShopNet.LocalBalance.ToString() + " coins.");
                return;
            }
            ShopNet.RequestTransfer(actor, amount, _note);
            ClearNote();
        }

        /// <summary>
        /// No balance check here, because asking for coins doesn't spend any. The amount is clamped
        /// to at least 1, as in SendCoins.
        /// </summary>
        private void AskCoins(int actor)
        {
            if (actor <= 0 || actor == ShopNet.LocalActorNumber()) return;
            ShopNet.RequestMoney(actor, Math.Max(1, _amount), _note);
            ClearNote();
        }

        private void ClearNote()
        {
            _note = string.Empty;
            // SetTextWithoutNotify clears the field without firing its change callback, so the
            // cleared text is not written back through that callback.
            if (_noteField != null) _noteField.SetTextWithoutNotify(string.Empty);
        }

        // ---------------------------------------------------------------- host

        private void RebuildHost()
        {
            // The store is loaded before the three panels read groups and wallets. The session
            // stamp they were built from is saved in _hostUiStamp.
            WalletStore.EnsureLoaded();
            RebuildHostGroups();
            RebuildHostWallets();
            RebuildHostLobby();
            _hostUiStamp = ShopNet.SessionStamp;
        }

        private void RebuildHostGroups()
        {
            if (_hostGroupsContent == null) return;
            Clear(_hostGroupsContent);

            // The session group always gets the first row. The empty message refers only to saved
            // groups, so it appears alongside the session row.
            AddHostGroupRow(WalletStore.SessionGroup, true);
            IReadOnlyList<WalletGroup> groups = WalletStore.AllGroups;
            if (groups.Count == 0)
            {
                TextMeshProUGUI none = ShopUi.CreateLabel(_hostGroupsContent, "Empty", "No saved groups yet.",
                    14f, FontStyles.Normal, TextAlignmentOptions.Center);
                none.color = ShopUi.CreamDim;
                ShopUi.MakeNonCollapsing(none.gameObject, 36f);
            }

            for (int i = 0; i < groups.Count; i++) AddHostGroupRow(groups[i], false);
        }

        /// <summary>
        /// The group id is captured for both click handlers. The active group gets a bullet prefix
        /// and the accent colour. The session row is wider and has no delete button. Each click
        /// changes the store and then calls HostDataChanged.
        /// </summary>
        private void AddHostGroupRow(WalletGroup group, bool session)
        {
            if (group == null) return;
            string id = group.Id;
            bool selected = id == WalletStore.ActiveGroupId;

            GameObject row = new GameObject("G_" + id, typeof(RectTransform));
            row.transform.SetParent(_hostGroupsContent, false);
            ShopUi.MakeNonCollapsing(row, 38f);
            HorizontalLayoutGroup rowLayout = ShopUi.AddHorizontalLayout(row, 4f);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;

            string text = group.Name + (session ? "  (resets)" : string.Empty);
            Button pick = ShopUi.CreatePlainButton(row.transform, (selected ? "● " : "") + text,
                () =>
                {
                    WalletStore.SetActiveGroup(id);
                    ShopNet.HostDataChanged();
                }, new Vector2(session ? 190f : 140f, 32f), 14f);
            (pick.GetComponent<LayoutElement>() ?? pick.gameObject.AddComponent<LayoutElement>()).flexibleWidth = 1f;
            if (selected)
            {
                Image bg = pick.GetComponent<Image>();
                if (bg != null) bg.color = ShopUi.AccentOn;
            }

            if (!session)
            {
                ShopUi.CreatePlainButton(row.transform, "X", () =>
                {
                    WalletStore.DeleteGroup(id);
                    ShopNet.HostDataChanged();
                }, new Vector2(32f, 32f), 14f);
            }
        }

        /// <summary>
        /// Lists only the wallets whose GroupId equals the active group id. Each row shows the
        /// name, the balance and three buttons. Without an active group it shows a prompt and
        /// returns.
        /// </summary>
        private void RebuildHostWallets()
        {
            if (_hostWalletsContent == null) return;
            Clear(_hostWalletsContent);

            if (WalletStore.ActiveGroup == null)
            {
                TextMeshProUGUI none = ShopUi.CreateLabel(_hostWalletsContent, "None", "Select a group.",
                    15f, FontStyles.Normal, TextAlignmentOptions.Center);
                none.color = ShopUi.CreamDim;
                ShopUi.MakeNonCollapsing(none.gameObject, 36f);
                return;
            }

            string activeGroupId = WalletStore.ActiveGroupId;
            IReadOnlyList<Wallet> wallets = WalletStore.AllWallets;
            int shown = 0;
            for (int i = 0; i < wallets.Count; i++)
            {
                Wallet wallet = wallets[i];
                if (wallet == null || wallet.GroupId != activeGroupId) continue;
                shown++;
                string walletId = wallet.Id;

                GameObject row = new GameObject("W_" + walletId, typeof(RectTransform));
                row.transform.SetParent(_hostWalletsContent, false);
                ShopUi.MakeNonCollapsing(row, 36f);
                HorizontalLayoutGroup rowLayout = ShopUi.AddHorizontalLayout(row, 4f);
                rowLayout.childAlignment = TextAnchor.MiddleLeft;

                // The "(you)" marker comes from an ordinal comparison of the wallet's owner key
                // with the local player's key.
                string me = string.Equals(wallet.OwnerKey, WalletStore.OwnerKey(PhotonNetwork.LocalPlayer), StringComparison.Ordinal) ? "  (you)" : string.Empty;
                TextMeshProUGUI nameLabel = ShopUi.CreateLabel(row.transform, "N", wallet.DisplayName + me,
                    14f, FontStyles.Normal, TextAlignmentOptions.Left);
                // A zero preferred width with flexible width 1 lets the name shrink down to 36
                // before the fixed-size balance and buttons are pushed.
                LayoutElement nameLayout = nameLabel.gameObject.AddComponent<LayoutElement>();
                nameLayout.flexibleWidth = 1f;
                nameLayout.preferredWidth = 0f;
                nameLayout.minWidth = 36f;
                ShopUi.FitBoxLabel(nameLabel, 8f, 14f);
                ShopUi.MakeNonCollapsing(ShopUi.CreateLabel(row.transform, "B", wallet.Balance.ToString(CultureInfo.InvariantCulture),
                    14f, FontStyles.Normal, TextAlignmentOptions.Center).gameObject, 28f, 48f);
                // _adjust is read when the button is clicked, not when it is built, and clamped to
                // at least 1. With _adjust 0, + adds 1 and – removes 1.
                ShopUi.CreatePlainButton(row.transform, "+", () => ShopNet.HostAdjust(walletId, Math.Max(1, _adjust)), new Vector2(28f, 28f), 16f);
                ShopUi.CreatePlainButton(row.transform, "–", () => ShopNet.HostAdjust(walletId, -Math.Max(1, _adjust)), new Vector2(28f, 28f), 16f);
                // Delete removes the wallet with the flag set to true and then calls
                // HostDataChanged, like the group delete.
                ShopUi.CreatePlainButton(row.transform, "X", () => { WalletStore.DeleteWallet(walletId, true); ShopNet.HostDataChanged(); }, new Vector2(28f, 28f), 14f);
            }

            if (shown == 0)
            {
                TextMeshProUGUI empty = ShopUi.CreateLabel(_hostWalletsContent, "Empty", "No wallets in this group yet.",
                    15f, FontStyles.Normal, TextAlignmentOptions.Center);
                empty.color = ShopUi.CreamDim;
                ShopUi.MakeNonCollapsing(empty.gameObject, 36f);
            }
        }

        /// <summary>
        /// Each player gets a two-line row: the name, then either a hint when no group is active, a
        /// balance and "In group" status when a wallet exists, or an "Add to group" button.
        /// </summary>
        private void RebuildHostLobby()
        {
            if (_hostLobbyContent == null) return;
            Clear(_hostLobbyContent);

            bool groupReady = WalletStore.ActiveGroup != null;
            List<Player> players = RoomPlayers();
            if (players.Count == 0)
            {
                TextMeshProUGUI empty = ShopUi.CreateLabel(_hostLobbyContent, "Empty", "No players in the lobby.",
                    15f, FontStyles.Normal, TextAlignmentOptions.Center);
                empty.color = ShopUi.CreamDim;
                ShopUi.MakeNonCollapsing(empty.gameObject, 36f);
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;
                // The lookup uses the player's owner key within the active group, the same key
                // used to mark "(you)" in the wallets list.
                Wallet wallet = WalletStore.FindInActiveGroup(WalletStore.OwnerKey(player));

                GameObject row = new GameObject("L_" + player.ActorNumber.ToString(), typeof(RectTransform));
                row.transform.SetParent(_hostLobbyContent, false);
                ShopUi.MakeNonCollapsing(row, 56f);
                ShopUi.AddVerticalLayout(row, 2f, new RectOffset(0, 0, 0, 0));

                ShopUi.MakeNonCollapsing(ShopUi.CreateLabel(row.transform, "N", WalletStore.DisplayName(player),
                    14f, FontStyles.Normal, TextAlignmentOptions.Center).gameObject, 20f);

                if (!groupReady)
                {
                    TextMeshProUGUI hint = ShopUi.CreateLabel(row.transform, "W", "Select a group first",
                        12f, FontStyles.Normal, TextAlignmentOptions.Center);
                    hint.color = ShopUi.CreamDim;
                    ShopUi.MakeNonCollapsing(hint.gameObject, 22f);
                }
                else if (wallet != null)
                {
                    string me = player.ActorNumber == ShopNet.LocalActorNumber() ? "  (you)" : string.Empty;
                    TextMeshProUGUI status = ShopUi.CreateLabel(row.transform, "In",
                        wallet.Balance.ToString(CultureInfo.InvariantCulture) + " coins · In group" + me,
                        12f, FontStyles.Normal, TextAlignmentOptions.Center);
                    status.color = ShopUi.CreamDim;
                    ShopUi.MakeNonCollapsing(status.gameObject, 22f);
                }
                else
                {
                    // player is declared inside the loop, so each button's lambda creates a wallet
                    // for its own player.
                    Button add = ShopUi.CreatePlainButton(row.transform, "Add to group",
                        () => ShopNet.HostCreateWalletFor(player), new Vector2(160f, 26f), 13f);
                    add.interactable = true;
                }
            }
        }

        // ---------------------------------------------------------------- shop

        private void RebuildAddPicker()
        {
            // Offers catalog items that are not yet in the shop and that match the trimmed filter.
            // A null filter counts as empty and shows every such item. Clicking an item adds it at
            // its default price, closes the picker and refreshes everything.
            if (_addContent == null) return;
            Clear(_addContent);
            string filter = (_addFilter ?? string.Empty).Trim();
            IReadOnlyList<CatalogItem> items = ItemCatalog.Items;
            for (int i = 0; i < items.Count; i++)
            {
                CatalogItem item = items[i];
                if (item == null || ShopCatalog.Contains(item.Id)) continue;
                if (filter.Length > 0 && !Matches(item, filter)) continue;
                ShopUi.CreatePlainButton(_addContent, item.ListName, () =>
                {
                    // item is loop-local, so each button adds the item it was built for.
                    ShopCatalog.Add(item.Id, ShopCatalog.DefaultPriceFor(item), item.DisplayName, true);
                    _addOpen = false;
                    RefreshAll();
                }, new Vector2(560f, 36f), 18f);
            }
        }

        private void BuildPricePopup()
        {
            // The popup root covers the whole menu with a dark, raycast-blocking image, so clicks
            // can't reach the controls behind it while it is open.
            _pricePopup = new GameObject("PricePopup", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _pricePopup.transform.SetParent(transform, false);
            ShopUi.Stretch(_pricePopup.GetComponent<RectTransform>(), 0f, 0f);
            Image dim = _pricePopup.GetComponent<Image>();
            dim.sprite = ShopUi.WhiteSprite();
            dim.color = new Color(0f, 0f, 0f, 0.55f);
            dim.raycastTarget = true;

            RectTransform box = ShopUi.CreatePanel(_pricePopup.transform, "Box", new Vector2(420f, 180f), ShopUi.PanelColor);
            ShopUi.AddVerticalLayout(box.gameObject, 10f, new RectOffset(16, 16, 16, 16));
            ShopUi.CreateLabel(box.transform, "T", "Set price", 20f, FontStyles.Normal, TextAlignmentOptions.Center);
            _priceInput = ShopUi.CreateIntField(box.transform, "0", null, 200f);
            ShopUi.MakeNonCollapsing(_priceInput.gameObject, 36f);

            GameObject bar = new GameObject("Btns", typeof(RectTransform));
            bar.transform.SetParent(box.transform, false);
            ShopUi.MakeNonCollapsing(bar, 40f);
            HorizontalLayoutGroup barLayout = ShopUi.AddHorizontalLayout(bar, 10f);
            barLayout.childAlignment = TextAnchor.MiddleCenter;
            // OK goes through ConfirmPrice, which applies the typed value to _priceEditId. Cancel
            // only hides the popup.
            ShopUi.CreatePlainButton(bar.transform, "OK", ConfirmPrice, new Vector2(120f, 36f), 18f);
            ShopUi.CreatePlainButton(bar.transform, "Cancel", () => _pricePopup.SetActive(false), new Vector2(120f, 36f), 18f);
            // Both popups start hidden. The open methods show them; their own buttons, Escape and
            // Back hide them.
            _pricePopup.SetActive(false);
        }

        /// <summary>
        /// Remembers which item is being edited and pre-fills the field with its current price.
        /// SetAsLastSibling draws the popup over the other children of this menu.
        /// </summary>
        private void OpenPricePopup(ushort id, int current)
        {
            _priceEditId = id;
            if (_priceInput != null) _priceInput.text = current.ToString(CultureInfo.InvariantCulture);
            if (_pricePopup != null) { _pricePopup.SetActive(true); _pricePopup.transform.SetAsLastSibling(); }
        }

        /// <summary>
        /// Text that fails to parse leaves the price unchanged but still closes the popup. A
        /// negative value is clamped to 0, so "-5" sets 0 and "abc" changes nothing.
        /// </summary>
        private void ConfirmPrice()
        {
            if (_priceInput != null && int.TryParse(_priceInput.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                ShopCatalog.SetPrice(_priceEditId, Math.Max(0, value));
                ShopNet.HostDataChanged();
            }
            if (_pricePopup != null) _pricePopup.SetActive(false);
        }

        private void BuildGroupPopup()
        {
            // Built the same way as the price popup: a full-screen blocking dim, a box with a
            // title, a text field and Confirm and Cancel buttons.
            _groupPopup = new GameObject("GroupPopup", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _groupPopup.transform.SetParent(transform, false);
            ShopUi.Stretch(_groupPopup.GetComponent<RectTransform>(), 0f, 0f);
            Image dim = _groupPopup.GetComponent<Image>();
            dim.sprite = ShopUi.WhiteSprite();
            dim.color = new Color(0f, 0f, 0f, 0.55f);
            dim.raycastTarget = true;

            RectTransform box = ShopUi.CreatePanel(_groupPopup.transform, "Box", new Vector2(420f, 190f), ShopUi.PanelColor);
            ShopUi.AddVerticalLayout(box.gameObject, 10f, new RectOffset(16, 16, 16, 16));
            ShopUi.CreateLabel(box.transform, "T", "Name this group", 20f, FontStyles.Normal, TextAlignmentOptions.Center);
            _groupNameInput = ShopUi.CreateTextField(box.transform, "Group name", 40);
            ShopUi.MakeNonCollapsing(_groupNameInput.gameObject, 36f);

            GameObject bar = new GameObject("Btns", typeof(RectTransform));
            bar.transform.SetParent(box.transform, false);
            ShopUi.MakeNonCollapsing(bar, 40f);
            HorizontalLayoutGroup barLayout = ShopUi.AddHorizontalLayout(bar, 10f);
            barLayout.childAlignment = TextAnchor.MiddleCenter;
            // Confirm is handled by ConfirmCreateGroup. Cancel only hides the popup, leaving any
            // typed name in the field.
            ShopUi.CreatePlainButton(bar.transform, "Confirm", ConfirmCreateGroup, new Vector2(120f, 36f), 18f);
            ShopUi.CreatePlainButton(bar.transform, "Cancel", () => _groupPopup.SetActive(false), new Vector2(120f, 36f), 18f);
            _groupPopup.SetActive(false);
        }
    }
}
