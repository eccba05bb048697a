/*
 * Builds the shop menu's wallet page and its hidden host tools page, then swaps their columns
 * between a wide side-by-side layout and a single scrolling stack. BuildWalletPage picks one of
 * two builders by frame kind. The wide builder lays out contacts, send-and-history and purchases
 * as columns and adds hidden mobile stacks beside them, while the tall builder stacks every
 * section in one scroll view from the start. Both builders store the same shared fields, such as
 * the amount, note, send and request controls and the list contents, so other handlers in the
 * class can work on either layout. The pack and unpack methods flip which container is active and
 * pass the columns the wide builder stored to PlaceMobileSection or RestoreDesktopSection.
 */
#nullable disable
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

namespace Summit_Supply_Shop {
    internal sealed partial class ShopMenu : MonoBehaviour {
        /// <summary>
        /// Only ShopFrame.PhoneTall gets the single-scroll layout; every other frame kind falls
        /// through to the wide three-column build below. Either way _walletPage ends up holding a
        /// head, the wallet view and a hidden _hostToolsPage.
        /// </summary>
        private void BuildWalletPage() {
            if (_frameKind == ShopFrame.PhoneTall) {
                BuildWalletPageTall();
                return;
            }

            // In this builder the head, tails and mobile stacks are all children of the page, next
            // to _walletHome. The end of this method then moves the head to the top.
            _walletPage = Page("WalletPage");
            // _walletHome is the wide row holding the People, Main and Purchases columns.
            // flexibleHeight 1 lets it take the page height left over after the fixed-height rows.
            _walletHome = new GameObject("WalletHome", typeof(RectTransform));
            _walletHome.transform.SetParent(_walletPage.transform, false);
            _walletHome.AddComponent<LayoutElement>().flexibleHeight = 1f;
            // With force-expand and both control flags on, the layout group sizes the columns
            // itself, stretching each one to the row's height.
            HorizontalLayoutGroup home = ShopUi.AddHorizontalLayout(_walletHome, 8f);
            home.childAlignment = TextAnchor.UpperLeft;
            home.childForceExpandHeight = true;
            home.childControlHeight = true;
            home.childControlWidth = true;
            // The columns are created in People, Main, Purchases order, which fixes their
            // left-to-right order. UnpackWalletMobile restores them in this same order.
            GameObject people = ShopUi.CreateColumn(_walletHome.transform, "Contacts", 150f, true);
            _walletPeopleCol = people;
            TextMeshProUGUI cTitle = ShopUi.CreateLabel(people.transform, "CTitle", "People", 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            cTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(cTitle, 22f);
            ShopUi.CreateScrollView(people.transform, out _contactsContent);
            ShopUi.AddVerticalLayout(_contactsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            // The fitter grows the list to its children's preferred height, so the scroll view
            // scrolls once the contacts overflow. The history and host lists below repeat this
            // setup.
            _contactsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            GameObject sendAndHistory = ShopUi.CreateColumn(_walletHome.transform, "Main", 280f, true);
            _walletMainCol = sendAndHistory;

            // The wide head uses 190 by 34 buttons, so BuildWalletHead makes the row 38 high (34 +
            // 4).
            BuildWalletHead(_walletPage.transform, new Vector2(190f, 34f));

            // The hint is a sibling of _sendPanel, not a child of it. This way it stays visible
            // while the panel starts hidden.
            _sendHint = ShopUi.CreateLabel(sendAndHistory.transform, "Hint", "Pick someone on the left to send or request coins.", 15f, FontStyles.Normal, TextAlignmentOptions.Center);
            _sendHint.color = ShopUi.CreamDim;
            ShopUi.MakeNonCollapsing(_sendHint.gameObject, 24f);
            _sendHint.enableWordWrapping = true;

            // _sendPanel groups the recipient label, the amount and message row, and both action
            // buttons, so one SetActive call shows or hides all of them.
            _sendPanel = new GameObject("SendPanel", typeof(RectTransform));
            _sendPanel.transform.SetParent(sendAndHistory.transform, false);
            ShopUi.AddVerticalLayout(_sendPanel, 6f, new RectOffset(0, 0, 0, 0));
            _selectedNameLabel = ShopUi.CreateLabel(_sendPanel.transform, "Who", "To: ", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_selectedNameLabel.gameObject, 28f);
            ShopUi.FitBoxLabel(_selectedNameLabel, 8f, 16f);

            GameObject inputRow = new GameObject("SendRow", typeof(RectTransform));
            inputRow.transform.SetParent(_sendPanel.transform, false);
            _walletSendRow = inputRow;
            ShopUi.MakeNonCollapsing(inputRow, 40f);
            ShopUi.AddHorizontalLayout(inputRow, 8f).childAlignment = TextAnchor.MiddleLeft;
            ShopUi.CreateLabel(inputRow.transform, "AmtLbl", "Amount", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            // int.TryParse writes 0 to _amount whenever the text fails to parse. For example, "25"
            // gives 25, while "", "abc" or an out-of-range "3000000000" all give 0.
            ShopUi.MakeNonCollapsing(ShopUi.CreateIntField(inputRow.transform, "10", delegate(string s) { int.TryParse(s, out _amount); }, 90f).gameObject, 36f);
            _noteField = ShopUi.CreateTextField(inputRow.transform, "Message", 80);
            ShopUi.MakeNonCollapsing(_noteField.gameObject, 36f);
            // The ?? keeps _note non-null even if the event passes null.
            _noteField.onValueChanged.AddListener(delegate(string s) { _note = s ?? string.Empty; });

            GameObject actions = new GameObject("Actions", typeof(RectTransform));
            actions.transform.SetParent(_sendPanel.transform, false);
            ShopUi.MakeNonCollapsing(actions, 40f);
            ShopUi.AddHorizontalLayout(actions, 8f).childAlignment = TextAnchor.MiddleCenter;
            // Both delegates read _selectedActor at click time, not at build time, so they act on
            // whoever is selected when the button is pressed.
            _sendButton = ShopUi.CreatePlainButton(actions.transform, "Send", delegate { SendCoins(_selectedActor); }, new Vector2(120f, 34f), 18f);
            _requestButton = ShopUi.CreatePlainButton(actions.transform, "Request", delegate { AskCoins(_selectedActor); }, new Vector2(130f, 34f), 18f);
            // The panel starts hidden, so the hint is the first visible item in the Main column.
            _sendPanel.SetActive(false);

            TextMeshProUGUI act = ShopUi.CreateLabel(sendAndHistory.transform, "Act", "Send & request", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            act.color = ShopUi.CreamDim;
            ShopUi.PinTitle(act, 20f);
            ShopUi.CreateScrollView(sendAndHistory.transform, out _moneyHistoryContent);
            ShopUi.AddVerticalLayout(_moneyHistoryContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _moneyHistoryContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Binds _moneyLines to this list's content. The tall builder binds it to its own list
            // in the same way.
            _moneyLines.Attach(_moneyHistoryContent);
            GameObject buyingDetails = ShopUi.CreateColumn(_walletHome.transform, "Purchases", 240f, false);
            _walletBuyCol = buyingDetails;
            TextMeshProUGUI pTitle = ShopUi.CreateLabel(buyingDetails.transform, "PTitle", "Purchases", 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            pTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(pTitle, 22f);
            ShopUi.CreateScrollView(buyingDetails.transform, out _purchaseHistoryContent);
            ShopUi.AddVerticalLayout(_purchaseHistoryContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _purchaseHistoryContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _purchaseLines.Attach(_purchaseHistoryContent);

            // The tail and the mobile stack are added after _walletHome. The stack starts
            // inactive, and PackWalletMobile later swaps it in for _walletHome.
            _walletTail = ShopUi.CreateTail(_walletPage.transform, "WalletTail");
            _walletMobile = BuildMobileStack(_walletPage.transform, out _walletMobileContent);

            // Host tools live inside the wallet page as a sibling of _walletHome. They have their
            // own row, tail and mobile stack, and the page is hidden once its columns are built.
            _hostToolsPage = new GameObject("HostTools", typeof(RectTransform));
            _hostToolsPage.transform.SetParent(_walletPage.transform, false);
            _hostToolsPage.AddComponent<LayoutElement>().flexibleHeight = 1f;
            ShopUi.AddVerticalLayout(_hostToolsPage, 8f, new RectOffset(0, 0, 0, 0));

            // _hostBody is the wide counterpart of _walletHome: a row of Groups, Wallets and Lobby
            // columns that PackHostMobile hides and UnpackHostMobile shows again.
            GameObject hostBody = new GameObject("HostBody", typeof(RectTransform));
            hostBody.transform.SetParent(_hostToolsPage.transform, false);
            _hostBody = hostBody;
            hostBody.AddComponent<LayoutElement>().flexibleHeight = 1f;
            HorizontalLayoutGroup hostRow = ShopUi.AddHorizontalLayout(hostBody, 8f);
            hostRow.childAlignment = TextAnchor.UpperLeft;
            hostRow.childForceExpandHeight = true;
            hostRow.childControlHeight = true;
            hostRow.childControlWidth = true;

            GameObject groupsCol = ShopUi.CreateColumn(hostBody.transform, "Groups", 220f, false);
            _hostGroupsCol = groupsCol;
            TextMeshProUGUI gTitle = ShopUi.CreateLabel(groupsCol.transform, "GTitle", "Groups", 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            gTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(gTitle, 22f);
            ShopUi.CreatePlainButton(groupsCol.transform, "Create group", OpenGroupPopup, new Vector2(190f, 34f), 18f);
            ShopUi.CreateScrollView(groupsCol.transform, out _hostGroupsContent);
            ShopUi.AddVerticalLayout(_hostGroupsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostGroupsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject walletsCol = ShopUi.CreateColumn(hostBody.transform, "Wallets", 280f, true);
            _hostWalletsCol = walletsCol;
            TextMeshProUGUI wTitle = ShopUi.CreateLabel(walletsCol.transform, "WTitle", "Wallets", 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            wTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(wTitle, 22f);
            // This row feeds the host-wide Give all action rather than a single wallet. Its amount
            // is parsed into _adjust, separately from the send amount.
            GameObject adjRow = new GameObject("Amt", typeof(RectTransform));
            adjRow.transform.SetParent(walletsCol.transform, false);
            ShopUi.MakeNonCollapsing(adjRow, 36f);
            ShopUi.AddHorizontalLayout(adjRow, 6f).childAlignment = TextAnchor.MiddleCenter;
            ShopUi.CreateLabel(adjRow.transform, "AmtLbl", "Amount", 14f, FontStyles.Normal, TextAlignmentOptions.Left);
            // This uses the same parsing as the send amount. Text that fails int.TryParse leaves
            // _adjust at 0, so Give all then passes 0 to ShopNet.HostGiveAll.
            ShopUi.CreateIntField(adjRow.transform, "10", delegate(string s) { int.TryParse(s, out _adjust); }, 70f);
            ShopUi.CreatePlainButton(adjRow.transform, "Give all", delegate { ShopNet.HostGiveAll(_adjust); }, new Vector2(90f, 30f), 14f);
            ShopUi.CreateScrollView(walletsCol.transform, out _hostWalletsContent);
            ShopUi.AddVerticalLayout(_hostWalletsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostWalletsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject lobbyCol = ShopUi.CreateColumn(hostBody.transform, "Lobby", 230f, false);
            _hostLobbyCol = lobbyCol;
            TextMeshProUGUI lTitle = ShopUi.CreateLabel(lobbyCol.transform, "LTitle", "Lobby", 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            lTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(lTitle, 22f);
            ShopUi.CreateScrollView(lobbyCol.transform, out _hostLobbyContent);
            ShopUi.AddVerticalLayout(_hostLobbyContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostLobbyContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Hiding the page here, before the tail and mobile stack are added, still hides them,
            // because they are created as children of the now-inactive _hostToolsPage.
            _hostToolsPage.SetActive(false);

            _hostTail = ShopUi.CreateTail(_hostToolsPage.transform, "HostTail");
            _hostMobile = BuildMobileStack(_hostToolsPage.transform, out _hostMobileContent);
            // Only the head moves to the front. The tail, the mobile stack and the host tools keep
            // their creation order after _walletHome.
            if (_walletHead != null) _walletHead.transform.SetAsFirstSibling();
        }

        /// <summary>
        /// Builds the top row with one full-width "Groups &amp; wallets" button wired to
        /// ToggleWalletEdit. The button is kept in _hostToolsButton and its text in _hostToolsLabel
        /// for use elsewhere in the class. The row is 4 taller than the button, so a 32-high button
        /// gives a 36-high row.
        /// </summary>
        private void BuildWalletHead(Transform parent, Vector2 buttonSize) {
            _walletHead = new GameObject("Head", typeof(RectTransform));
            _walletHead.transform.SetParent(parent, false);
            ShopUi.MakeNonCollapsing(_walletHead, buttonSize.y + 4f);
            ShopUi.AddHorizontalLayout(_walletHead, 6f).childAlignment = TextAnchor.MiddleCenter;
            Button edit = ShopUi.CreatePlainButton(_walletHead.transform, "Groups & wallets", ToggleWalletEdit, buttonSize, 18f);
            _hostToolsButton = edit.gameObject;
            // Passing true also searches inactive children, so the label is found even if it is
            // currently hidden.
            _hostToolsLabel = edit.GetComponentInChildren<TextMeshProUGUI>(true);
            // Reuses a LayoutElement the button already has, or adds one. flexibleWidth 1
            // stretches the button across the head, and matching min and preferred heights hold it
            // at buttonSize.y.
            LayoutElement le = _hostToolsButton.GetComponent<LayoutElement>() ?? _hostToolsButton.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minHeight = buttonSize.y;
            le.preferredHeight = buttonSize.y;
        }

        /// <summary>
        /// In the phone layout the head is created first, so it needs no later reordering, and
        /// every wallet section goes into one vertical scroll instead of columns. This builder does
        /// not assign the column fields, tails or mobile stacks that the wide builder sets.
        /// </summary>
        private void BuildWalletPageTall() {
            _walletPage = Page("WalletPage");

            BuildWalletHead(_walletPage.transform, new Vector2(180f, 32f));

            // Every wallet section below is stacked into the scroll view's content, walletContent, in
            // the order it is created.
            _walletHome = ShopUi.CreateScrollView(_walletPage.transform, out RectTransform walletContent).gameObject;
            // Here _walletHome is the scroll view itself, so any code that shows or hides
            // _walletHome toggles the whole phone wallet list.
            ShopUi.FlexFill(_walletHome, 80f);
            ShopUi.AddVerticalLayout(walletContent.gameObject, 8f, new RectOffset(6, 6, 6, 6));
            walletContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _sendHint = ShopUi.CreateLabel(walletContent, "Hint", "Pick someone below to send or request coins.", 14f, FontStyles.Normal, TextAlignmentOptions.Center);
            _sendHint.color = ShopUi.CreamDim;
            ShopUi.MakeNonCollapsing(_sendHint.gameObject, 32f);
            _sendHint.enableWordWrapping = true;

            _sendPanel = new GameObject("SendPanel", typeof(RectTransform));
            _sendPanel.transform.SetParent(walletContent, false);
            ShopUi.AddVerticalLayout(_sendPanel, 6f, new RectOffset(0, 0, 0, 0));
            _selectedNameLabel = ShopUi.CreateLabel(_sendPanel.transform, "Who", "To: ", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            ShopUi.MakeNonCollapsing(_selectedNameLabel.gameObject, 22f);
            ShopUi.FitBoxLabel(_selectedNameLabel, 8f, 16f);

            _walletSendRow = new GameObject("SendRow", typeof(RectTransform));
            _walletSendRow.transform.SetParent(_sendPanel.transform, false);
            // The send row is a 96-high vertical stack here. This is the same axis and height that
            // PackWalletMobile gives the wide row in portrait.
            ShopUi.MakeNonCollapsing(_walletSendRow, 96f);
            ShopUi.SetColumnStack(_walletSendRow, 4f);
            ShopUi.CreateLabel(_walletSendRow.transform, "AmtLbl", "Amount", 14f, FontStyles.Normal, TextAlignmentOptions.Left);
            ShopUi.MakeNonCollapsing(ShopUi.CreateIntField(_walletSendRow.transform, "10", delegate(string s) { int.TryParse(s, out _amount); }, 90f).gameObject, 36f);
            _noteField = ShopUi.CreateTextField(_walletSendRow.transform, "Message", 80);
            ShopUi.MakeNonCollapsing(_noteField.gameObject, 36f);
            _noteField.onValueChanged.AddListener(delegate(string s) { _note = s ?? string.Empty; });

            GameObject actions = new GameObject("Actions", typeof(RectTransform));
            actions.transform.SetParent(_sendPanel.transform, false);
            ShopUi.MakeNonCollapsing(actions, 36f);
            ShopUi.AddHorizontalLayout(actions, 8f).childAlignment = TextAnchor.MiddleCenter;
            _sendButton = ShopUi.CreatePlainButton(actions.transform, "Send", delegate { SendCoins(_selectedActor); }, new Vector2(110f, 32f), 18f);
            _requestButton = ShopUi.CreatePlainButton(actions.transform, "Request", delegate { AskCoins(_selectedActor); }, new Vector2(110f, 32f), 18f);
            _sendPanel.SetActive(false);

            TextMeshProUGUI ctitle = ShopUi.CreateLabel(walletContent, "CTitle", "People", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            ctitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(ctitle, 22f);
            ScrollRect contactsScroll = ShopUi.CreateScrollView(walletContent, out _contactsContent);
            // The nested lists get fixed heights (160 for contacts, 140 for the histories). Each
            // then scrolls inside a set box within the outer scroll, instead of being sized by its
            // own fitted content.
            ShopUi.SetFixedHeight(contactsScroll.gameObject, 160f);
            ShopUi.AddVerticalLayout(_contactsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _contactsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TextMeshProUGUI act = ShopUi.CreateLabel(walletContent, "Act", "Send & request", 16f, FontStyles.Normal, TextAlignmentOptions.Left);
            act.color = ShopUi.CreamDim;
            ShopUi.PinTitle(act, 20f);
            ScrollRect moneyScroll = ShopUi.CreateScrollView(walletContent, out _moneyHistoryContent);
            ShopUi.SetFixedHeight(moneyScroll.gameObject, 140f);
            ShopUi.AddVerticalLayout(_moneyHistoryContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _moneyHistoryContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _moneyLines.Attach(_moneyHistoryContent);

            TextMeshProUGUI purchaseTitle = ShopUi.CreateLabel(walletContent, "PTitle", "Purchases", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            purchaseTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(purchaseTitle, 22f);
            ScrollRect purchaseScroll = ShopUi.CreateScrollView(walletContent, out _purchaseHistoryContent);
            ShopUi.SetFixedHeight(purchaseScroll.gameObject, 140f);
            ShopUi.AddVerticalLayout(_purchaseHistoryContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _purchaseHistoryContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _purchaseLines.Attach(_purchaseHistoryContent);

            _hostToolsPage = new GameObject("HostTools", typeof(RectTransform));
            _hostToolsPage.transform.SetParent(_walletPage.transform, false);
            // As in the wide build, host tools sit beside _walletHome in the page and are hidden
            // at the end of this method.
            ShopUi.FlexFill(_hostToolsPage, 80f);
            ShopUi.AddVerticalLayout(_hostToolsPage, 6f, new RectOffset(0, 0, 0, 0));

            ScrollRect hostScroll = ShopUi.CreateScrollView(_hostToolsPage.transform, out RectTransform hostContent);
            ShopUi.FlexFill(hostScroll.gameObject, 80f);
            ShopUi.AddVerticalLayout(hostContent.gameObject, 8f, new RectOffset(6, 6, 6, 6));
            hostContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Here _hostBody points at the scroll view rather than a row of columns, so showing or
            // hiding _hostBody still covers every host section.
            _hostBody = hostScroll.gameObject;

            TextMeshProUGUI gTitle = ShopUi.CreateLabel(hostContent, "GTitle", "Groups", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            gTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(gTitle, 22f);
            ShopUi.CreatePlainButton(hostContent, "Create group", OpenGroupPopup, new Vector2(180f, 32f), 18f);
            ScrollRect groupsScroll = ShopUi.CreateScrollView(hostContent, out _hostGroupsContent);
            ShopUi.SetFixedHeight(groupsScroll.gameObject, 140f);
            ShopUi.AddVerticalLayout(_hostGroupsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostGroupsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TextMeshProUGUI wTitle = ShopUi.CreateLabel(hostContent, "WTitle", "Wallets", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            wTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(wTitle, 22f);
            GameObject adjRow = new GameObject("Amt", typeof(RectTransform));
            adjRow.transform.SetParent(hostContent, false);
            ShopUi.MakeNonCollapsing(adjRow, 36f);
            ShopUi.AddHorizontalLayout(adjRow, 6f).childAlignment = TextAnchor.MiddleCenter;
            ShopUi.CreateLabel(adjRow.transform, "AmtLbl", "Amount", 14f, FontStyles.Normal, TextAlignmentOptions.Left);
            ShopUi.CreateIntField(adjRow.transform, "10", delegate(string s) { int.TryParse(s, out _adjust); }, 70f);
            ShopUi.CreatePlainButton(adjRow.transform, "Give all", delegate { ShopNet.HostGiveAll(_adjust); }, new Vector2(90f, 30f), 14f);
            ScrollRect walletsScroll = ShopUi.CreateScrollView(hostContent, out _hostWalletsContent);
            ShopUi.SetFixedHeight(walletsScroll.gameObject, 160f);
            ShopUi.AddVerticalLayout(_hostWalletsContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostWalletsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TextMeshProUGUI lTitle = ShopUi.CreateLabel(hostContent, "LTitle", "Lobby", 16f, FontStyles.Normal, TextAlignmentOptions.Center);
            lTitle.color = ShopUi.CreamDim;
            ShopUi.PinTitle(lTitle, 22f);
            ScrollRect lobbyScroll = ShopUi.CreateScrollView(hostContent, out _hostLobbyContent);
            ShopUi.SetFixedHeight(lobbyScroll.gameObject, 140f);
            ShopUi.AddVerticalLayout(_hostLobbyContent.gameObject, 4f, new RectOffset(2, 2, 2, 2));
            _hostLobbyContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _hostToolsPage.SetActive(false);
        }

        /// <summary>
        /// Creates an inactive portrait stack: a vertical layout with spacing 8 and padding 6, plus
        /// a fitter so the content grows with whatever is placed in it. It returns the scroll's
        /// GameObject for showing and hiding, and passes out the content to serve as the parent for
        /// sections.
        /// </summary>
        private static GameObject BuildMobileStack(Transform parent, out RectTransform content) {
            ScrollRect scroll = ShopUi.CreateScrollView(parent, out content);
            ShopUi.AddVerticalLayout(content.gameObject, 8f, new RectOffset(6, 6, 6, 6));
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.gameObject.SetActive(false);
            return scroll.gameObject;
        }

        private void PackWalletMobile() {
            // Both the stack and its content are required. If either is missing, the wide layout
            // is left exactly as it was.
            if (_walletMobile == null || _walletMobileContent == null) return;
            if (_walletHome != null) _walletHome.SetActive(false);
            _walletMobile.SetActive(true);
            // Sections are handed over in Main, People, Purchases order. This differs from the
            // wide People, Main, Purchases order that UnpackWalletMobile restores.
            PlaceMobileSection(_walletMainCol, _walletMobileContent);
            PlaceMobileSection(_walletPeopleCol, _walletMobileContent);
            PlaceMobileSection(_walletBuyCol, _walletMobileContent);
            if (_walletSendRow != null) {
                // In portrait the send row turns vertical, with spacing 4 and height 96, so the
                // label, amount and message stack up. UnpackWalletMobile reverts both settings.
                ShopUi.SetRowAxis(_walletSendRow, false, 4f);
                ShopUi.MakeNonCollapsing(_walletSendRow, 96f);
            }
            // PlaceWalletEdit runs after the columns have moved. Unpacking calls it at the same
            // point.
            PlaceWalletEdit();
            if (_walletMobile != null) ShopUi.FlexFill(_walletMobile, 48f);
        }

        /// <summary>
        /// Switches to portrait and redraws. Because PackWalletMobile can return early,
        /// _walletMobile is activated again here. For example, if the stack exists but
        /// _walletMobileContent is null, packing does nothing, yet this still shows the stack
        /// beside a visible _walletHome. After RefreshWalletHome, layout is rebuilt for the content
        /// first and then the page, so the new sizes apply at once instead of waiting for Unity's
        /// deferred layout pass.
        /// </summary>
        private void RevealPortraitWallet() {
            PackWalletMobile();
            if (_walletMobile != null) _walletMobile.SetActive(true);
            RefreshWalletHome();
            if (_walletMobileContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_walletMobileContent);
            if (_walletPage != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_walletPage.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Returns to the wide layout. Each step checks its own field, so this can run even when
        /// only part of the portrait state exists.
        /// </summary>
        private void UnpackWalletMobile() {
            if (_walletMobile != null) _walletMobile.SetActive(false);
            if (_walletHome != null) _walletHome.SetActive(true);
            // The send row goes back to the wide builder's 40-high horizontal row.
            if (_walletSendRow != null) {
                ShopUi.SetRowAxis(_walletSendRow, true, 8f);
                ShopUi.MakeNonCollapsing(_walletSendRow, 40f);
            }
            // Restores the columns in People, Main, Purchases order, matching the wide build
            // order.
            RestoreDesktopSection(_walletPeopleCol, _walletHome);
            RestoreDesktopSection(_walletMainCol, _walletHome);
            RestoreDesktopSection(_walletBuyCol, _walletHome);
            PlaceWalletEdit();
        }

        /// <summary>
        /// The host counterpart of PackWalletMobile hides _hostBody and hands over Wallets, Groups
        /// and Lobby in that order. Unlike the wallet version, it changes no row axis, calls no
        /// PlaceWalletEdit and applies no FlexFill.
        /// </summary>
        private void PackHostMobile() {
            if (_hostMobile == null || _hostMobileContent == null) return;
            if (_hostBody != null) _hostBody.SetActive(false);
            _hostMobile.SetActive(true);
            PlaceMobileSection(_hostWalletsCol, _hostMobileContent);
            PlaceMobileSection(_hostGroupsCol, _hostMobileContent);
            PlaceMobileSection(_hostLobbyCol, _hostMobileContent);
        }

        /// <summary>
        /// Restores the columns in Groups, Wallets, Lobby order, the order in which the wide
        /// builder created them.
        /// </summary>
        private void UnpackHostMobile() {
            if (_hostMobile != null) _hostMobile.SetActive(false);
            if (_hostBody != null) _hostBody.SetActive(true);
            RestoreDesktopSection(_hostGroupsCol, _hostBody);
            RestoreDesktopSection(_hostWalletsCol, _hostBody);
            RestoreDesktopSection(_hostLobbyCol, _hostBody);
        }
    }
}
