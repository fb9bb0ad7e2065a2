/*
 * Drives the ward's consecration dialog through its real UI. Shift-use on a ward opens
 * WardSlateDialog on Jotunn's front GUI canvas. The tests find buttons, labels and offering cards
 * there by object name, click them, and then read what changed: the patron and the unlocked rites
 * in the ZDO, the ward's tint and radius, its build cost and the player's inventory. Item prefabs
 * are registered in ObjectDB when first needed. Dispose removes them again, closes the dialog,
 * releases every simulated key, and restores the Menu instance saved when the test object was
 * built.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingWards.Conduits;
using VikingWards.Configuration;
using VikingWards.UI;
using Xunit;

namespace VikingWards.Tests;

public sealed class WardSlateTests : WorldTest
{
    /// <summary>
    /// Only the items this test added to ObjectDB, so Dispose removes those and nothing else.
    /// </summary>
    private readonly List<GameObject> _items = new();
    /// <summary>
    /// Menu.instance as it was before a test created its own Menu object.
    /// </summary>
    private readonly Menu _oldMenu = Menu.instance;

    public WardSlateTests(PluginFixture fixture) : base(fixture)
    {
    }

    public override void Dispose()
    {
        WardSlateDialog.Close();
        foreach (var key in new[] { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.Escape, KeyCode.Tab }) Input.SetKey(key, false);
        foreach (var item in _items) ObjectDB.instance.m_items.Remove(item);
        Menu.instance = _oldMenu;
        base.Dispose();
    }

    /// <summary>
    /// The search includes inactive objects and takes the first match by name, so names must be
    /// unique within the dialog.
    /// </summary>
    private static T Find<T>(string name) where T : Component =>
        GUIManager.CustomGUIFront.GetComponentsInChildren<T>(true).First(c => c.name == name);

    private static void Click(string button) => Find<Button>(button).onClick.Invoke();

    private static string Label(string name) => Find<Text>(name).text;

    /// <summary>
    /// The label is the button's first Text in hierarchy order.
    /// </summary>
    private static string ButtonLabel(string button) => Find<Button>(button).GetComponentsInChildren<Text>(true)[0].text;

    /// <summary>The held/required amount, the name and the icon of one offering card.</summary>
    private static (string Amount, string Name, Image Icon) Card(int index)
    {
        // Cards are named by their index. The first Text holds the held/required amount and the
        // second holds the item name.
        var card = Find<RectTransform>($"ReqCard_{index}");
        var texts = card.GetComponentsInChildren<Text>(true);
        return (texts[0].text, texts[1].text, card.GetComponentsInChildren<Image>(true).First(i => i.name == "Icon"));
    }

    /// <summary>Registers the item prefab once (shared name "$item_prefab", with an icon) and puts items in the inventory.</summary>
    private void Hold(Player player, string prefab, int count, bool known = true)
    {
        // Inventory and known materials use the shared name, not the prefab name: "Iron" becomes
        // "$item_iron".
        string name = "$item_" + prefab.ToLowerInvariant();
        // A prefab is registered only once, so later Hold calls for the same item just add more to
        // the inventory.
        if (ObjectDB.instance.GetItemPrefab(prefab) == null)
        {
            var go = Create(prefab, typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = name;
            shared.m_icons = new[] { new Sprite { name = prefab } };
            ObjectDB.instance.m_items.Add(go);
            _items.Add(go);
        }
        player.GetInventory().AddItem(name, count);
        // Passing known as false leaves the material unknown, and the dialog then hides its name.
        if (known) player.m_knownMaterial.Add(name);
    }

    private static int Count(Player player, string prefab) => player.GetInventory().CountItems("$item_" + prefab.ToLowerInvariant());

    /// <summary>The ward's build cost by item name; a name listed twice throws.</summary>
    private static Dictionary<string, int> Cost(PrivateArea ward) =>
        WardConduitManager.GetPiece(ward).m_resources.ToDictionary(r => r.m_resItem.m_itemData.m_shared.m_name, r => r.m_amount);

    private static bool Use(PrivateArea ward, Humanoid human, KeyCode shift = KeyCode.LeftShift, bool hold = false)
    {
        // Shift is held only for the Interact call and released in finally, so a throw cannot
        // leave it pressed for later tests.
        Input.SetKey(shift, true);
        try
        {
            return ward.Interact(human, hold, false);
        }
        finally
        {
            Input.SetKey(shift, false);
        }
    }

    private (PrivateArea Ward, Player Player) OpenSlate()
    {
        var player = SpawnPlayer(Vector3.zero);
        // The ward is 2 m away and within reach, and the shift-use must report success for the
        // slate to be open.
        var ward = PlaceWard(new Vector3(2f, 0f, 0f));
        Assert.True(Use(ward, player));
        return (ward, player);
    }

    [Fact]
    public void HoverText_ShowsUnconsecratedOrPatronLineWithBaseline_ThenCommuneHint()
    {
        var ward = PlaceWard(Vector3.zero);
        string hint = "[<color=yellow><b>Left Shift + E</b></color>] Commune with the Gods";
        string text = ward.GetHoverText();
        // An undedicated ward shows its active state first, then the Unconsecrated line, then the
        // commune hint last.
        Assert.StartsWith("Ward ( Active )", text);
        Assert.Contains("Divine Conduit: Unconsecrated", text);
        Assert.EndsWith(hint, text);

        Consecrate(ward, DeityType.Odin, 2);
        text = ward.GetHoverText();
        Assert.DoesNotContain("Unconsecrated", text);
        // With Odin and two runes, the patron line shows the runes out of five and the fixed 45 m
        // radius.
        Assert.Contains("<color=#59A6FF>Patron Deity: Odin (Runes: 2/5 | Radius: 45m)</color>", text);
        Assert.Contains($"Baseline Blessing: {ModConfig.GetDeityBaselineDescription(DeityType.Odin)}", text);
        Assert.EndsWith(hint, text);
    }

    [Fact]
    public void ShiftUse_OpensSlate_ShowingSelectedRiteAndOfferings_SkipsMenuAndBlocksInput_UntilEscape()
    {
        // A Menu exists here so the test can show that Escape does not open it while the dialog is
        // up.
        var menu = Create("Menu", typeof(Menu)).GetComponent<Menu>();
        var (ward, player) = OpenSlate();
        Assert.True(WardSlateDialog.IsOpen());
        Assert.True(GUIManager.IsInputBlocked);
        // Opening the slate through shift-use does not toggle the ward.
        Assert.True(WardConduitManager.IsAreaEnabled(ward));

        Hold(player, "Iron", 20);
        Hold(player, "Root", 2, known: false);
        Click("GodBtn_Tyr");
        Click("Slot_2");
        Assert.Equal("Runic Ward of Tyr", Label("Title"));
        Assert.Equal("Shieldwall Rite  <color=#A0A0A0>(Tier 2)</color>", Label("RiteTitle"));
        Assert.Equal(WardRiteRegistry.GetById("tyr_2_armor").Description, Label("RiteDesc"));
        var iron = Card(0);
        // Holding the full 20 of 20 shows the amount in green and leaves the icon in its normal
        // white.
        Assert.Equal(("<color=#55FF55>20</color>/20", "$item_iron"), (iron.Amount, iron.Name));
        Assert.Equal(Color.white, iron.Icon.color);
        var chain = Card(1); // not in the ObjectDB: no icon, none held
        Assert.Equal(("<color=#FF5555>0</color>/10", "???", false), (chain.Amount, chain.Name, chain.Icon.enabled));
        var root = Card(2);
        // Two of five roots are held but the material is not known, so the name is hidden and the
        // icon darkened. Tyr's second rite has only three offerings, so the fourth card is hidden.
        // Any shortfall disables consecrating and labels the button Missing Offerings.
        Assert.Equal(("<color=#FF5555>2</color>/5", "???"), (root.Amount, root.Name));
        Assert.Equal(new Color(0.06f, 0.06f, 0.06f, 0.98f), root.Icon.color);
        Assert.False(Find<RectTransform>("ReqCard_3").gameObject.activeSelf);
        Assert.Equal("Missing Offerings", ButtonLabel("ConsecrateBtn"));
        Assert.False(Find<Button>("ConsecrateBtn").interactable);

        // Escape pressed within the first 0.1 s after opening is swallowed: the dialog stays open
        // and the game menu does not appear.
        Input.SetKey(KeyCode.Escape, true);
        Frame.Run(0.1f);
        Input.SetKey(KeyCode.Escape, false);
        Assert.True(WardSlateDialog.IsOpen());
        Assert.False(menu.m_visible);

        // By 0.3 s after opening, Escape closes the dialog and input blocking is released.
        Frame.Run(0.2f);
        Input.SetKey(KeyCode.Escape, true);
        Frame.Run(0.02f);
        Input.SetKey(KeyCode.Escape, false);
        Assert.False(WardSlateDialog.IsOpen());
        Assert.False(GUIManager.IsInputBlocked);
    }

    [Fact]
    public void Use_OpensOnlyForAPlayerWithShift_OnThePatron_NotOnHold_OtherwiseTogglesTheWard()
    {
        var player = SpawnPlayer(Vector3.zero);
        var ward = PlaceWard(new Vector3(2f, 0f, 0f));
        var viking = Create("Greyling", typeof(Humanoid)).GetComponent<Humanoid>();

        // A held use does nothing and returns false. A Humanoid that is not a Player toggles the
        // ward off even with shift, and a plain use by the player toggles it back on.
        Assert.False(Use(ward, player, hold: true));
        Assert.True(Use(ward, viking));
        Assert.False(WardSlateDialog.IsOpen());
        Assert.False(WardConduitManager.IsAreaEnabled(ward));
        Assert.True(ward.Interact(player, false, false));
        Assert.False(WardSlateDialog.IsOpen());
        Assert.True(WardConduitManager.IsAreaEnabled(ward));

        // Shift-use opens the dialog on the patron's page, and right shift works as well as left.
        WardConduitManager.SetActiveGod(ward, DeityType.Freya);
        Assert.True(Use(ward, player, KeyCode.RightShift));
        Assert.True(WardSlateDialog.IsOpen());
        Assert.True(WardConduitManager.IsAreaEnabled(ward));
        Assert.Equal("Runic Ward of Freya", Label("Title"));
    }

    [Fact]
    public void Slate_ClosesByX_Blocker_TabAfterGrace_Distance_Death_UnblockingInput_AndMenuUpdatesAgain()
    {
        var menu = Create("Menu", typeof(Menu)).GetComponent<Menu>();
        var player = SpawnPlayer(Vector3.zero);
        var ward = PlaceWard(new Vector3(2f, 0f, 0f));
        // Each closer runs on a fresh open: the close button, the background blocker, Tab after
        // the 0.3 s grace, walking to 6.6 m (4.6 m from the ward), and death.
        var closers = new System.Action[]
        {
            () => Click("CloseBtn"),
            () => Click("Blocker"),
            () => { Frame.Run(0.3f); Input.SetKey(KeyCode.Tab, true); Frame.Run(); Input.SetKey(KeyCode.Tab, false); },
            () => { player.transform.position = new Vector3(6.6f, 0f, 0f); Frame.Run(); },
            () => { player.m_health = 0f; Frame.Run(); },
        };
        foreach (var close in closers)
        {
            player.transform.position = Vector3.zero;
            Assert.True(Use(ward, player));
            Assert.True(WardSlateDialog.IsOpen());
            // The dialog must still be open one frame after opening, so the per-frame close checks
            // do not fire straight away.
            Frame.Run();
            Assert.True(WardSlateDialog.IsOpen());
            close();
            Assert.False(WardSlateDialog.IsOpen());
            Assert.False(GUIManager.IsInputBlocked);
        }

        // After the last close, Escape toggles the game menu again, which shows the dialog no
        // longer takes that key.
        bool visible = menu.m_visible;
        Input.SetKey(KeyCode.Escape, true);
        Frame.Run();
        Assert.NotEqual(visible, menu.m_visible);
    }

    [Fact]
    public void Dedicate_MakesSelectedDeityThePatron_ReTintsAndResizes_DisabledForThePatron()
    {
        var (ward, _) = OpenSlate();
        Assert.Equal(32f, ward.m_radius);
        // Selecting Thor and then dedicating stores the deity's name in the ZDO, tints the model,
        // moves the ward and its marker to the fixed 45 m, and shows a message.
        Click("GodBtn_Thor");
        Assert.True(Find<Button>("DedicateBtn").interactable);
        Click("DedicateBtn");

        Assert.Equal(DeityType.Thor, WardConduitManager.GetActiveGod(ward));
        Assert.Equal("Thor", WardConduitManager.GetNetView(ward).GetZDO().GetString(WardConduitManager.ZDO_GodKey));
        Assert.Equal(ModConfig.GetDeityColor(DeityType.Thor), ward.m_model.materials[0].GetColor("_Color"));
        Assert.Equal(45f, ward.m_radius);
        Assert.Equal(45f, ward.m_areaMarker.m_radius);
        Assert.Contains("Ward Dedicated to Thor!", MessageHud.instance.m_shown);
        // For the patron the status reads as active and the dedicate button is disabled; selecting
        // another deity shows inactive and enables it again.
        Assert.StartsWith("<color=#55FF55>ACTIVE PATRON</color>", Label("Status"));
        Assert.Equal("✓ Dedicated to Thor", ButtonLabel("DedicateBtn"));
        Assert.False(Find<Button>("DedicateBtn").interactable);

        Click("GodBtn_Odin");
        Assert.StartsWith("<color=#AAAAAA>INACTIVE</color>", Label("Status"));
        Assert.True(Find<Button>("DedicateBtn").interactable);
    }

    [Fact]
    public void Consecrate_TakesOfferings_StoresRite_AddsRecoverableCost_Resizes_AndCannotBeBoughtAgain()
    {
        // Dynamic radius is on so the new rite shows in the size: one rite takes the ward from 32
        // to 38.
        Set(ModConfig.DynamicRadius, true);
        var player = SpawnPlayer(Vector3.zero);
        var ward = PlaceWard(new Vector3(2f, 0f, 0f));
        // The patron is set directly, so the slate opens on Odin's first rite.
        WardConduitManager.SetActiveGod(ward, DeityType.Odin);
        Hold(player, "GreydwarfEye", 10);
        Hold(player, "Feathers", 6);
        Hold(player, "Ruby", 1);
        Assert.True(Use(ward, player));
        Assert.True(Find<Button>("ConsecrateBtn").interactable);
        Click("ConsecrateBtn");

        // Odin's first rite takes 10 eyes, 5 feathers and 1 ruby, so one of the six feathers is
        // left. The rite's id is then the whole unlock string.
        Assert.Equal((0, 1, 0), (Count(player, "GreydwarfEye"), Count(player, "Feathers"), Count(player, "Ruby")));
        Assert.Equal("odin_1_sanctuary", WardConduitManager.GetNetView(ward).GetZDO().GetString(WardConduitManager.ZDO_UnlocksKey));
        var cost = WardConduitManager.GetPiece(ward).m_resources;
        // The same amounts are added to the ward's build cost, and every entry is marked as
        // recoverable.
        Assert.Equal(new Dictionary<string, int> { ["$item_greydwarfeye"] = 10, ["$item_feathers"] = 5, ["$item_ruby"] = 1 }, Cost(ward));
        Assert.All(cost, r => Assert.True(r.m_recover));
        Assert.Equal(38f, ward.m_radius);
        Assert.Contains("Consecrated: Aegis of the Allfather (ᚩ)", MessageHud.instance.m_shown);
        Assert.Equal("✓ Consecrated", ButtonLabel("ConsecrateBtn"));
        Assert.False(Find<Button>("ConsecrateBtn").interactable);

        // Enough offerings are held again, but a rite already bought cannot be consecrated twice:
        // the counts stay at 10, 5 and 1.
        Hold(player, "GreydwarfEye", 10);
        Hold(player, "Feathers", 4);
        Hold(player, "Ruby", 1);
        Click("ConsecrateBtn");
        Assert.Equal((10, 5, 1), (Count(player, "GreydwarfEye"), Count(player, "Feathers"), Count(player, "Ruby")));
    }

    [Fact]
    public void Consecrate_WithAnOfferingMissingTakesNothing_AndSharedItemsSumOnceAcrossRites()
    {
        var (ward, player) = OpenSlate();
        Hold(player, "GreydwarfEye", 10);
        Hold(player, "Feathers", 7);
        // Without the ruby, nothing is taken from the inventory and no rite is stored.
        Click("ConsecrateBtn");
        Assert.Equal((10, 7), (Count(player, "GreydwarfEye"), Count(player, "Feathers")));
        Assert.Empty(WardConduitManager.GetUnlockedRites(ward));
        Assert.Contains("Missing required offerings in inventory!", MessageHud.instance.m_shown);

        // The ruby completes the first rite. After that, Slot_2 selects the second rite, paid with
        // guck, bone fragments and the two feathers left over.
        Hold(player, "Ruby", 1);
        Click("ConsecrateBtn");
        Hold(player, "Guck", 15);
        Hold(player, "BoneFragments", 10);
        Click("Slot_2");
        Click("ConsecrateBtn");
        Assert.Equal(2, WardConduitManager.GetUnlockedCountForDeity(ward, DeityType.Odin));
        var expected = new Dictionary<string, int>
        {
            ["$item_greydwarfeye"] = 10, ["$item_feathers"] = 7, ["$item_ruby"] = 1, ["$item_guck"] = 15, ["$item_bonefragments"] = 10,
        };
        // Feathers appear once, totalling 7 across both rites; Cost's ToDictionary would throw if
        // an item were listed twice.
        Assert.Equal(expected, Cost(ward));
    }
}
