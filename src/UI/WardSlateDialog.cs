/*
 * Builds and runs a modal dialog where the player picks a deity for a ward, dedicates the ward to
 * that deity, and consecrates the deity's tiered rites by spending offerings from the inventory.
 * The first call to Open creates one shared instance under a GUI parent and builds its whole
 * widget tree. Later calls to Open only swap the target ward and player, then refresh. Every open
 * and every click goes through RefreshUI, which reads ward state from WardConduitManager and rite
 * data from WardRiteRegistry, then rewrites texts, colours and button states. Update closes the
 * dialog when the player dies, walks away or presses a close key, and Show and Hide keep the input
 * block paired with the panel's visibility.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using VikingWards.Conduits;
using VikingWards.Configuration;

namespace VikingWards.UI {
    public sealed class WardSlateDialog : MonoBehaviour {
        /// <summary>
        /// The single shared dialog. It stays null until CreateUI finds a parent; while it is null,
        /// Open does nothing.
        /// </summary>
        private static WardSlateDialog? _instance;
        /// <summary>
        /// Full-screen root that holds this component and every widget. It is built once and
        /// afterwards only hidden and shown, never rebuilt.
        /// </summary>
        private static GameObject? _uiRoot;

        /// <summary>
        /// Set by Open and cleared by Hide. RefreshUI and both click handlers return early while
        /// the ward or the player is null.
        /// </summary>
        private PrivateArea? _targetWard;
        private Player? _player;
        /// <summary>
        /// Deity whose rites are on screen. It need not be the ward's active patron, which
        /// RefreshUI reads separately.
        /// </summary>
        private DeityType _selectedDeity = DeityType.Odin;
        /// <summary>
        /// Index into the selected deity's rite list. It is reset to 0 whenever the deity changes,
        /// so it never points past the end of a shorter list left over from an earlier deity.
        /// </summary>
        private int _selectedSlotIndex = 0;
        /// <summary>
        /// Time.time when Show ran. Update ignores close keys until a quarter second after this.
        /// </summary>
        private float _openTime;

        private GameObject? _dialogPanel;
        private Text? _titleText;
        private Text? _statusText;

        private Text? _riteTitleText;
        private Text? _riteDescText;

        private GameObject? _reqContainer;
        /// <summary>
        /// Fixed pool of four cards built once. RefreshUI repositions, fills or hides them instead
        /// of creating new objects.
        /// </summary>
        private readonly List<RequirementCard> _reqCards = new();

        private readonly List<Button> _godButtons = new();
        private readonly List<Button> _slotButtons = new();
        private readonly List<Text> _slotTexts = new();

        private Button? _dedicateBtn;
        private Text? _dedicateBtnText;
        private Button? _consecrateBtn;
        private Text? _consecrateBtnText;

        /// <summary>
        /// Holds the parts of one pooled card so RefreshUI can rewrite the card without searching
        /// the hierarchy.
        /// </summary>
        private class RequirementCard {
            public GameObject? Root;
            public Image? Icon;
            public Text? AmountText;
            public Text? NameText;
        }

        /// <summary>
        /// True only when the instance exists and its GameObject is active, which Show and Hide
        /// toggle.
        /// </summary>
        public static bool IsOpen() => _instance != null && _instance.gameObject.activeSelf;

        /// <summary>
        /// Builds the UI on first use. If CreateUI finds no parent, the instance is still null and
        /// the call has no effect. The first deity shown is the ward's active god, or Odin when
        /// GetActiveGod reports None, and the first tier is selected.
        /// </summary>
        public static void Open(PrivateArea ward, Player player) {
            if (_instance == null) {
                CreateUI();
            }
            if (_instance != null) {
                _instance._targetWard = ward;
                _instance._player = player;
                var active = WardConduitManager.GetActiveGod(ward);
                _instance._selectedDeity = active != DeityType.None ? active : DeityType.Odin;
                _instance._selectedSlotIndex = 0;
                _instance.Show();
            }
        }

        /// <summary>
        /// Does nothing when the dialog was never created. Otherwise Hide releases the input block
        /// and clears the targets.
        /// </summary>
        public static void Close() {
            if (_instance != null) {
                _instance.Hide();
            }
        }

        /// <summary>
        /// Uses Jotunn's CustomGUIFront as the parent and falls back to the parent of the game
        /// menu. With neither available it returns before creating anything, so a later Open tries
        /// again.
        /// </summary>
        private static void CreateUI() {
            Transform? parent = null;
            if (GUIManager.CustomGUIFront != null) {
                parent = GUIManager.CustomGUIFront.transform;
            } else if (Menu.instance != null) {
                parent = Menu.instance.transform.parent;
            }
            if (parent == null) return;

            _uiRoot = new GameObject("VikingWards_UI", typeof(RectTransform));
            _uiRoot.transform.SetParent(parent, false);
            var rt = _uiRoot.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Anchors from 0 to 1 with a zero size delta stretch the root over its whole parent.
            rt.sizeDelta = Vector2.zero;

            _instance = _uiRoot.AddComponent<WardSlateDialog>();
            _instance.BuildVisualHierarchy();
            // The new GameObject starts active, so this Hide both deactivates it and calls
            // BlockInput(false) once.
            _instance.Hide();
        }

        private void BuildVisualHierarchy() {
            // Falls back to Unity's built-in Arial when Jotunn's font is null. Every Text in the
            // dialog uses this one font.
            Font averiaSerifBold = GUIManager.Instance.AveriaSerifBold ?? Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Full screen semi-transparent blocker
            var blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image), typeof(Button));
            blocker.transform.SetParent(this.transform, false);
            var blockerRt = blocker.GetComponent<RectTransform>();
            blockerRt.anchorMin = Vector2.zero;
            blockerRt.anchorMax = Vector2.one;
            blockerRt.sizeDelta = Vector2.zero;
            blocker.GetComponent<Image>().color = new Color(0, 0, 0, 0.65f);
            // Clicking the darkened area outside the panel closes the dialog. The panel is added
            // after the blocker, so it sits above it and receives clicks made on the panel itself.
            blocker.GetComponent<Button>().onClick.AddListener(Close);

            // Dialog Panel
            _dialogPanel = new GameObject("SlatePanel", typeof(RectTransform), typeof(Image));
            _dialogPanel.transform.SetParent(this.transform, false);
            var panelRt = _dialogPanel.GetComponent<RectTransform>();
            // The panel is 760 by 560 and centred, and the anchoredPosition values below are
            // offsets from its centre. For example, the title at y 245 sits just inside the 280
            // half-height.
            panelRt.sizeDelta = new Vector2(760f, 560f);
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            GUIManager.Instance.ApplyWoodpanelStyle(_dialogPanel.transform);

            // Title
            var title = new GameObject("Title", typeof(RectTransform), typeof(Text));
            title.transform.SetParent(_dialogPanel.transform, false);
            var titleRt = title.GetComponent<RectTransform>();
            titleRt.anchoredPosition = new Vector2(0, 245f);
            titleRt.sizeDelta = new Vector2(700f, 35f);
            _titleText = title.GetComponent<Text>();
            _titleText.font = averiaSerifBold;
            _titleText.fontSize = 24;
            _titleText.alignment = TextAnchor.MiddleCenter;
            _titleText.color = GUIManager.Instance.ValheimOrange;

            // Status
            var status = new GameObject("Status", typeof(RectTransform), typeof(Text));
            status.transform.SetParent(_dialogPanel.transform, false);
            var statusRt = status.GetComponent<RectTransform>();
            statusRt.anchoredPosition = new Vector2(0, 212f);
            statusRt.sizeDelta = new Vector2(700f, 25f);
            _statusText = status.GetComponent<Text>();
            _statusText.font = averiaSerifBold;
            _statusText.fontSize = 13;
            _statusText.alignment = TextAnchor.MiddleCenter;
            _statusText.color = GUIManager.Instance.ValheimBeige;

            // God Selector Row
            float godX = -260f;
            // Five buttons 130 apart starting at -260 land at x -260, -130, 0, 130 and 260,
            // centred on the panel.
            float godStep = 130f;
            var godsOrder = new[] { DeityType.Odin, DeityType.Thor, DeityType.Frey, DeityType.Tyr, DeityType.Freya };
            for (int i = 0; i < godsOrder.Length; i++) {
                var d = godsOrder[i];
                var gObj = new GameObject($"GodBtn_{d}", typeof(RectTransform), typeof(Image), typeof(Button));
                gObj.transform.SetParent(_dialogPanel.transform, false);
                var gRt = gObj.GetComponent<RectTransform>();
                gRt.anchoredPosition = new Vector2(godX + i * godStep, 162f);
                gRt.sizeDelta = new Vector2(115f, 36f);
                var gBtn = gObj.GetComponent<Button>();
                GUIManager.Instance.ApplyButtonStyle(gBtn, 14);

                var gLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
                gLabel.transform.SetParent(gObj.transform, false);
                gLabel.GetComponent<RectTransform>().sizeDelta = gRt.sizeDelta;
                var gText = gLabel.GetComponent<Text>();
                gText.font = averiaSerifBold;
                gText.fontSize = 15;
                gText.alignment = TextAnchor.MiddleCenter;
                gText.text = d.ToString();
                gText.color = ModConfig.GetDeityColor(d);

                // The lambda captures d, which is a new local in each iteration, so each button
                // keeps its own deity. Choosing a deity resets the selection to the first tier
                // before refreshing.
                gBtn.onClick.AddListener(() => {
                    _selectedDeity = d;
                    _selectedSlotIndex = 0;
                    RefreshUI();
                });
                _godButtons.Add(gBtn);
            }

            // Progression Path Line
            float[] slotX = new[] { -250f, -125f, 0f, 125f, 250f };
            // Slot centres run from -250 to 250 in steps of 125. roman supplies the default label
            // for each of the five tiers.
            string[] roman = new[] { "I", "II", "III", "IV", "V" };
            for (int i = 0; i < 4; i++) {
                var arrow = new GameObject($"TierArrow_{i}", typeof(RectTransform), typeof(Text));
                arrow.transform.SetParent(_dialogPanel.transform, false);
                var aRt = arrow.GetComponent<RectTransform>();
                // -187.5 + i * 125 gives -187.5, -62.5, 62.5 and 187.5, which places each of the
                // four arrows halfway between two neighbouring slot centres.
                aRt.anchoredPosition = new Vector2(-187.5f + i * 125f, 78f);
                aRt.sizeDelta = new Vector2(30f, 30f);
                var aText = arrow.GetComponent<Text>();
                aText.font = averiaSerifBold;
                aText.fontSize = 18;
                aText.alignment = TextAnchor.MiddleCenter;
                aText.text = "➔";
                aText.color = new Color(0.7f, 0.62f, 0.45f, 0.65f);
            }

            for (int i = 0; i < 5; i++) {
                // A C# for loop shares one i across all iterations, so the click lambda captures
                // this per-iteration copy instead. Capturing i directly would make every slot
                // select index 5 once the loop ends.
                int localIndex = i;
                var slotObj = new GameObject($"Slot_{i + 1}", typeof(RectTransform), typeof(Image), typeof(Button));
                slotObj.transform.SetParent(_dialogPanel.transform, false);
                var slotRt = slotObj.GetComponent<RectTransform>();
                slotRt.anchoredPosition = new Vector2(slotX[i], 78f);
                slotRt.sizeDelta = new Vector2(100f, 64f);

                var btn = slotObj.GetComponent<Button>();
                GUIManager.Instance.ApplyButtonStyle(btn, 13);

                var txtObj = new GameObject("RuneText", typeof(RectTransform), typeof(Text));
                txtObj.transform.SetParent(slotObj.transform, false);
                // The label takes the button's size. With the default centred anchors it covers
                // the whole button, so its centred text sits in the middle.
                txtObj.GetComponent<RectTransform>().sizeDelta = slotRt.sizeDelta;
                var ruText = txtObj.GetComponent<Text>();
                ruText.font = averiaSerifBold;
                ruText.fontSize = 15;
                ruText.alignment = TextAnchor.MiddleCenter;
                ruText.text = $"Tier {roman[i]}";
                ruText.color = Color.white;

                btn.onClick.AddListener(() => {
                    _selectedSlotIndex = localIndex;
                    RefreshUI();
                });
                _slotButtons.Add(btn);
                _slotTexts.Add(ruText);
            }

            // Rite Title
            var rTitle = new GameObject("RiteTitle", typeof(RectTransform), typeof(Text));
            rTitle.transform.SetParent(_dialogPanel.transform, false);
            var rtRt = rTitle.GetComponent<RectTransform>();
            rtRt.anchoredPosition = new Vector2(0, 15f);
            rtRt.sizeDelta = new Vector2(700f, 28f);
            _riteTitleText = rTitle.GetComponent<Text>();
            _riteTitleText.font = averiaSerifBold;
            _riteTitleText.fontSize = 17;
            _riteTitleText.alignment = TextAnchor.MiddleCenter;
            _riteTitleText.color = GUIManager.Instance.ValheimYellow;

            // Rite Description
            var rDesc = new GameObject("RiteDesc", typeof(RectTransform), typeof(Text));
            rDesc.transform.SetParent(_dialogPanel.transform, false);
            var rdRt = rDesc.GetComponent<RectTransform>();
            rdRt.anchoredPosition = new Vector2(0, -22f);
            rdRt.sizeDelta = new Vector2(700f, 48f);
            _riteDescText = rDesc.GetComponent<Text>();
            _riteDescText.font = averiaSerifBold;
            _riteDescText.fontSize = 13;
            _riteDescText.alignment = TextAnchor.MiddleCenter;
            _riteDescText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long descriptions wrap within the 700 width and are cut off past the 48-unit height,
            // so they do not spill onto the cards below.
            _riteDescText.verticalOverflow = VerticalWrapMode.Truncate;
            _riteDescText.color = GUIManager.Instance.ValheimBeige;

            // Requirements Container
            _reqContainer = new GameObject("ReqContainer", typeof(RectTransform));
            _reqContainer.transform.SetParent(_dialogPanel.transform, false);
            var reqRt = _reqContainer.GetComponent<RectTransform>();
            reqRt.anchoredPosition = new Vector2(0, -95f);
            // The container is centred at y -95. RefreshUI spreads the cards horizontally around
            // its x 0.
            reqRt.sizeDelta = new Vector2(700f, 50f);

            // Only four cards are created, so at most four offerings of a rite can be shown.
            for (int i = 0; i < 4; i++) {
                var card = new GameObject($"ReqCard_{i}", typeof(RectTransform), typeof(Image));
                card.transform.SetParent(_reqContainer.transform, false);
                card.GetComponent<RectTransform>().sizeDelta = new Vector2(130f, 46f);
                card.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.12f, 0.75f);

                var iconFrame = new GameObject("IconFrame", typeof(RectTransform), typeof(Image));
                iconFrame.transform.SetParent(card.transform, false);
                var ifRt = iconFrame.GetComponent<RectTransform>();
                // Within a 130-wide card, the icon frame sits on the left at -42. The amount and
                // name texts stack on the right at y 8 and -9.
                ifRt.anchoredPosition = new Vector2(-42f, 0f);
                ifRt.sizeDelta = new Vector2(38f, 38f);
                iconFrame.GetComponent<Image>().color = new Color(0.18f, 0.18f, 0.18f, 1f);

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(iconFrame.transform, false);
                icon.GetComponent<RectTransform>().sizeDelta = new Vector2(34f, 34f);
                var iconImg = icon.GetComponent<Image>();

                var amt = new GameObject("Amount", typeof(RectTransform), typeof(Text));
                amt.transform.SetParent(card.transform, false);
                var amRt = amt.GetComponent<RectTransform>();
                amRt.anchoredPosition = new Vector2(18f, 8f);
                amRt.sizeDelta = new Vector2(75f, 18f);
                var amtText = amt.GetComponent<Text>();
                amtText.font = averiaSerifBold;
                amtText.fontSize = 13;
                amtText.alignment = TextAnchor.MiddleLeft;

                var name = new GameObject("Name", typeof(RectTransform), typeof(Text));
                name.transform.SetParent(card.transform, false);
                var nRt = name.GetComponent<RectTransform>();
                nRt.anchoredPosition = new Vector2(18f, -9f);
                nRt.sizeDelta = new Vector2(75f, 16f);
                var nameText = name.GetComponent<Text>();
                nameText.font = averiaSerifBold;
                nameText.fontSize = 11;
                nameText.alignment = TextAnchor.MiddleLeft;

                _reqCards.Add(new RequirementCard {
                    Root = card,
                    Icon = iconImg,
                    AmountText = amtText,
                    NameText = nameText
                });
            }

            // Action Buttons
            var dObj = new GameObject("DedicateBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            dObj.transform.SetParent(_dialogPanel.transform, false);
            var dRt = dObj.GetComponent<RectTransform>();
            // Dedicate and Consecrate sit side by side at x -135 and 135 near the bottom edge.
            // RefreshUI sets their labels and interactable state, not this code.
            dRt.anchoredPosition = new Vector2(-135f, -188f);
            dRt.sizeDelta = new Vector2(240f, 40f);
            _dedicateBtn = dObj.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(_dedicateBtn, 14);

            var dLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            dLabel.transform.SetParent(dObj.transform, false);
            dLabel.GetComponent<RectTransform>().sizeDelta = dRt.sizeDelta;
            _dedicateBtnText = dLabel.GetComponent<Text>();
            _dedicateBtnText.font = averiaSerifBold;
            _dedicateBtnText.fontSize = 14;
            _dedicateBtnText.alignment = TextAnchor.MiddleCenter;
            _dedicateBtnText.color = GUIManager.Instance.ValheimYellow;

            _dedicateBtn.onClick.AddListener(OnDedicateClicked);

            var cObj = new GameObject("ConsecrateBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            cObj.transform.SetParent(_dialogPanel.transform, false);
            var cRt = cObj.GetComponent<RectTransform>();
            cRt.anchoredPosition = new Vector2(135f, -188f);
            cRt.sizeDelta = new Vector2(240f, 40f);
            _consecrateBtn = cObj.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(_consecrateBtn, 14);

            var cLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            cLabel.transform.SetParent(cObj.transform, false);
            cLabel.GetComponent<RectTransform>().sizeDelta = cRt.sizeDelta;
            _consecrateBtnText = cLabel.GetComponent<Text>();
            _consecrateBtnText.font = averiaSerifBold;
            _consecrateBtnText.fontSize = 14;
            _consecrateBtnText.alignment = TextAnchor.MiddleCenter;
            _consecrateBtnText.color = Color.white;

            _consecrateBtn.onClick.AddListener(OnConsecrateClicked);

            // Close Button
            var closeBtnObj = new GameObject("CloseBtn", typeof(RectTransform), typeof(Image), typeof(Button));
            closeBtnObj.transform.SetParent(_dialogPanel.transform, false);
            var cbRt = closeBtnObj.GetComponent<RectTransform>();
            // x 345 and y 245 put the close button in the top-right corner, level with the title.
            cbRt.anchoredPosition = new Vector2(345f, 245f);
            cbRt.sizeDelta = new Vector2(35f, 35f);
            var closeBtn = closeBtnObj.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(closeBtn, 14);

            var closeLabel = new GameObject("Label", typeof(RectTransform), typeof(Text));
            closeLabel.transform.SetParent(closeBtnObj.transform, false);
            closeLabel.GetComponent<RectTransform>().sizeDelta = cbRt.sizeDelta;
            var closeText = closeLabel.GetComponent<Text>();
            closeText.font = averiaSerifBold;
            closeText.fontSize = 16;
            closeText.alignment = TextAnchor.MiddleCenter;
            closeText.text = "X";
            closeText.color = Color.white;

            closeBtn.onClick.AddListener(Close);
        }

        private void Update() {
            // Runs every frame but does no work while the dialog is hidden.
            if (!IsOpen()) return;

            // Closes when either target has been cleared or the player has died.
            if (_player == null || _targetWard == null || _player.IsDead()) {
                Close();
                return;
            }

            float dist = Vector3.Distance(_player.transform.position, _targetWard.transform.position);
            // Distance is measured in world units from the player to the ward. Beyond 4.5 the
            // dialog closes, so it does not stay open once the player walks off.
            if (dist > 4.5f) {
                Close();
                return;
            }

            // Close keys are ignored for 0.25 seconds after Show, but the death and distance
            // checks above still run during that window.
            if (Time.time < _openTime + 0.25f) return;

            // Escape and Tab are read through both Unity's Input and the game's ZInput, and the
            // gamepad B button also closes.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Tab) ||
                ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB")) {
                Close();
            }
        }

        /// <summary>
        /// Makes the selected deity the ward's active god without any offering check and shows a
        /// centre message. The refresh then turns the dedicate button into its disabled "Dedicated"
        /// state.
        /// </summary>
        private void OnDedicateClicked() {
            if (_targetWard == null || _player == null) return;
            WardConduitManager.SetActiveGod(_targetWard, _selectedDeity);
            _player.Message(MessageHud.MessageType.Center, $"Ward Dedicated to {_selectedDeity}!");
            RefreshUI();
        }

        /// <summary>
        /// Consecrates the rite in the selected slot. It returns silently if the slot is past the
        /// deity's rite count or the rite is already unlocked. Affordability is checked again
        /// against the current inventory, and the UI is refreshed only when UnlockRite reports
        /// success.
        /// </summary>
        private void OnConsecrateClicked() {
            if (_targetWard == null || _player == null) return;
            var godRites = WardRiteRegistry.GetForDeity(_selectedDeity);
            if (_selectedSlotIndex >= godRites.Count) return;
            var rite = godRites[_selectedSlotIndex];

            if (WardConduitManager.IsRiteUnlocked(_targetWard, rite.Id)) return;

            if (CanPlayerUnlockRite(_player, rite, out _)) {
                if (WardConduitManager.UnlockRite(_targetWard, _player, rite)) {
                    RefreshUI();
                }
            } else {
                _player.Message(MessageHud.MessageType.Center, "Missing required offerings in inventory!");
            }
        }

        /// <summary>
        /// Per-cost snapshot passed from CanPlayerUnlockRite to RefreshUI to fill one requirement
        /// card.
        /// </summary>
        private struct OfferingDisplayData {
            public string LocalizedName;
            public Sprite? Icon;
            public bool IsKnown;
            public int RequiredAmount;
            public int CurrentAmount;
        }

        /// <summary>
        /// Decides affordability and collects display data in a single pass over every cost. A rite
        /// with no costs returns true with an empty list. Example: costs of 5 and 2 against 5 and 1
        /// in the inventory give CurrentAmount 5 and 1; the second cost sets canUnlock to false, so
        /// the result is false.
        /// </summary>
        private bool CanPlayerUnlockRite(Player player, WardRiteDefinition rite, out List<OfferingDisplayData> offeringList) {
            offeringList = new List<OfferingDisplayData>();
            var inventory = player.GetInventory();
            var objDB = ObjectDB.instance;
            bool canUnlock = true;

            foreach (var cost in rite.Costs) {
                // When ObjectDB or the prefab is missing, the name falls back to the raw prefab
                // string, no icon is set and the count is 0. A cost with a positive amount then
                // cannot be met.
                var prefab = objDB != null ? objDB.GetItemPrefab(cost.ItemPrefab) : null;
                var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                string itemName = itemDrop != null ? itemDrop.m_itemData.m_shared.m_name : cost.ItemPrefab;
                string localized = itemDrop != null ? Localization.instance.Localize(itemName) : cost.ItemPrefab;
                var icon = itemDrop != null ? itemDrop.m_itemData.GetIcon() : null;
                // The known-material check uses the item's shared name, or the prefab string on
                // fallback. When it is false, RefreshUI masks the name and darkens the icon.
                bool isKnown = player.IsKnownMaterial(itemName);
                int current = inventory != null && itemDrop != null ? inventory.CountItems(itemName) : 0;

                // No early exit, so every cost still gets an entry and all cards can show counts
                // even after one cost fails.
                if (current < cost.Amount) {
                    canUnlock = false;
                }

                offeringList.Add(new OfferingDisplayData {
                    LocalizedName = localized,
                    Icon = icon,
                    IsKnown = isKnown,
                    RequiredAmount = cost.Amount,
                    CurrentAmount = current
                });
            }

            return canUnlock;
        }

        /// <summary>
        /// Activates the panel, records the time for Update's key delay, blocks game input, then
        /// fills the widgets from the current ward state.
        /// </summary>
        private void Show() {
            gameObject.SetActive(true);
            _openTime = Time.time;
            GUIManager.BlockInput(true);
            RefreshUI();
        }

        /// <summary>
        /// Releases the input block only when the panel was visible, so repeated Close calls do not
        /// call BlockInput(false) again. Clearing the targets makes RefreshUI and the click
        /// handlers no-ops until the next Open.
        /// </summary>
        private void Hide() {
            if (gameObject.activeSelf) {
                GUIManager.BlockInput(false);
                gameObject.SetActive(false);
            }
            _targetWard = null;
            _player = null;
        }

        /// <summary>
        /// Releases the input block if the object is destroyed while the dialog is still showing,
        /// because Hide is not called on this path.
        /// </summary>
        private void OnDestroy() {
            if (IsOpen()) {
                GUIManager.BlockInput(false);
            }
        }

        /// <summary>
        /// Rewrites every dynamic text, colour and button state from the ward and the selected
        /// deity. After construction, only this method and the click handlers that call it change
        /// the widgets.
        /// </summary>
        private void RefreshUI() {
            if (_targetWard == null || _player == null) return;

            var activeGod = WardConduitManager.GetActiveGod(_targetWard);
            // The unlocked count of the selected deity, not of the active one, drives both the
            // "x/5" figure and the radius that ModConfig returns for that count.
            int unlockedCount = WardConduitManager.GetUnlockedCountForDeity(_targetWard, _selectedDeity);
            float radius = ModConfig.GetWardRadius(unlockedCount);

            _titleText!.text = $"Runic Ward of {_selectedDeity}";
            // Unity rich-text colour tags mark the patron state inside one Text.
            string activeText = activeGod == _selectedDeity ? "<color=#55FF55>ACTIVE PATRON</color>" : "<color=#AAAAAA>INACTIVE</color>";
            _statusText!.text = $"{activeText}  |  Consecrated Runes: {unlockedCount}/5  |  Zone Radius: {radius:F0}m";

            // Dedicating again to the current patron is blocked by disabling the button.
            if (activeGod == _selectedDeity) {
                _dedicateBtnText!.text = $"✓ Dedicated to {_selectedDeity}";
                _dedicateBtn!.interactable = false;
            } else {
                _dedicateBtnText!.text = $"Dedicate to {_selectedDeity}";
                _dedicateBtn!.interactable = true;
            }

            // These are the same labels used at construction, so index i matches slot i.
            string[] roman = new[] { "I", "II", "III", "IV", "V" };
            var godRites = WardRiteRegistry.GetForDeity(_selectedDeity);

            for (int i = 0; i < _slotButtons.Count; i++) {
                // Slots beyond the deity's rite count are hidden, so no text or colour from a
                // previous deity shows.
                _slotButtons[i].gameObject.SetActive(i < godRites.Count);
                // Slot i shows the deity's i-th rite from the registry list.
                if (i >= godRites.Count) continue;
                var r = godRites[i];
                bool unlocked = WardConduitManager.IsRiteUnlocked(_targetWard, r.Id);
                var img = _slotButtons[i].GetComponent<Image>();
                Text txt = _slotTexts[i];

                bool isSelected = (i == _selectedSlotIndex);

                // The selected slot is fully opaque white. Other slots are light grey when
                // consecrated and a darker, more transparent grey when not.
                if (isSelected) {
                    img.color = new Color(1f, 1f, 1f, 1f);
                } else {
                    img.color = unlocked ? new Color(0.85f, 0.85f, 0.85f, 0.95f) : new Color(0.6f, 0.6f, 0.6f, 0.8f);
                }

                // Consecrated slots get a smaller second line and the deity's colour, or white
                // while selected. Locked slots show only the tier label, yellow while selected and
                // grey otherwise.
                if (unlocked) {
                    txt.text = $"Tier {roman[i]}\n<size=11><color=#55FF55>✓ Consecrated</color></size>";
                    txt.color = isSelected ? Color.white : ModConfig.GetDeityColor(_selectedDeity);
                } else {
                    txt.text = $"Tier {roman[i]}";
                    txt.color = isSelected ? GUIManager.Instance.ValheimYellow : new Color(0.6f, 0.6f, 0.6f);
                }
            }

            // Rite details, cards and the consecrate button update only when the selected index
            // lies within the deity's rites.
            if (_selectedSlotIndex >= 0 && _selectedSlotIndex < godRites.Count) {
                var selRite = godRites[_selectedSlotIndex];
                bool selUnlocked = WardConduitManager.IsRiteUnlocked(_targetWard, selRite.Id);
                bool canAfford = CanPlayerUnlockRite(_player, selRite, out var offerings);

                // The header uses the rite's own Tier value rather than the slot's roman numeral.
                _riteTitleText!.text = $"{selRite.Name}  <color=#A0A0A0>(Tier {selRite.Tier})</color>";
                _riteDescText!.text = selRite.Description;

                int count = offerings.Count;
                float spacing = 140f;
                // Places the cards 140 apart, centred on 0. With 3 offerings, startX = -210 + 70 =
                // -140, giving -140, 0 and 140; a single offering sits at 0.
                float startX = -((count * spacing) / 2f) + (spacing / 2f);

                // Runs over the pool, not the offerings. Cards past the offering count are hidden,
                // and offerings past the fourth get no card.
                for (int i = 0; i < _reqCards.Count; i++) {
                    var card = _reqCards[i];
                    if (i < count) {
                        card.Root!.SetActive(true);
                        card.Root.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + (i * spacing), 0);

                        var data = offerings[i];
                        // When an icon exists, an unknown item shows as a near-black silhouette
                        // named "???". Without an icon, the image is disabled and an unknown name
                        // is still masked.
                        if (data.Icon != null) {
                            card.Icon!.sprite = data.Icon;
                            card.Icon.enabled = true;
                            if (data.IsKnown) {
                                card.Icon.color = Color.white;
                                card.NameText!.text = data.LocalizedName;
                                card.NameText.color = GUIManager.Instance.ValheimBeige;
                            } else {
                                card.Icon.color = new Color(0.06f, 0.06f, 0.06f, 0.98f);
                                card.NameText!.text = "???";
                                card.NameText.color = new Color(0.6f, 0.6f, 0.6f);
                            }
                        } else {
                            card.Icon!.enabled = false;
                            card.NameText!.text = data.IsKnown ? data.LocalizedName : "???";
                        }

                        // The current amount is green when it meets the requirement and red
                        // otherwise; the required amount stays plain. For example, 3 of 5 shows a
                        // red 3 followed by /5.
                        string amtColor = data.CurrentAmount >= data.RequiredAmount ? "#55FF55" : "#FF5555";
                        card.AmountText!.text = $"<color={amtColor}>{data.CurrentAmount}</color>/{data.RequiredAmount}";
                    } else {
                        card.Root!.SetActive(false);
                    }
                }

                // Three states: already consecrated (disabled), affordable (enabled, green label),
                // missing offerings (disabled). The consecrated state wins even when the player
                // could afford the rite again.
                if (selUnlocked) {
                    _consecrateBtnText!.text = "✓ Consecrated";
                    _consecrateBtn!.interactable = false;
                } else if (canAfford) {
                    _consecrateBtnText!.text = "<color=#55FF55>Consecrate Offering</color>";
                    _consecrateBtn!.interactable = true;
                } else {
                    _consecrateBtnText!.text = "Missing Offerings";
                    _consecrateBtn!.interactable = false;
                }
            }
        }
    }
}
