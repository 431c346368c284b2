// Rules the jobs rest on: History's undo/redo of the brush commands that Map records, Postfix's
// evaluation of trigger conditions, MathfEx's axis snapping and quaternion helpers as Map, MapItem
// and GridMouse use them, and the DialogBehaviour flags that Popup honours.
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

public class RulesTests : IDisposable
{
    // The popup tests set the loading screen's state, and the map tests fill the grid and the
    // history: both are put back for the tests that follow.
    static readonly FieldInfo loadingAlpha = typeof(LoadingScreen).GetField("alpha", BindingFlags.Static | BindingFlags.NonPublic);
    readonly object savedAlpha = loadingAlpha.GetValue(null);
    bool usedMap;
    public void Dispose()
    {
        loadingAlpha.SetValue(null, savedAlpha);
        if (usedMap) Map.EraseAll();
    }

    // ---- History, through Map (the brush's set/erase path records every edit) ----

    const string Block = "rules_block", OtherBlock = "rules_block2", Prop = "rules_prop";
    static readonly Vector3 P1 = new Vector3(1f, 0f, 1f), P2 = new Vector3(5f, 0f, 1f);

    // The startup scene with an empty grid and a fresh history, as MainMenu.SwitchToDesign leaves
    // them (Map.EraseAll), and map item prefabs registered the way MapItemBuilder registers its own.
    void EmptyMap()
    {
        usedMap = true;
        Harness.StartGame(null, false);
        EngineHost.RunFrames(2);
        Map.EraseAll();
        AddItem(Block, MapLayer.floor);
        AddItem(OtherBlock, MapLayer.floor);
        AddItem(Prop, MapLayer.prop);
    }

    static void AddItem(string name, MapLayer layer)
    {
        if (AtmoResources.Get(name) != null) return;
        GameObject go = new GameObject(name);
        MapItem mi = go.AddComponent<MapItem>();
        mi.type = MapItemTypeEnum.released;
        mi.layer = layer;
        AtmoResources.AddRuntimePrefab(go);
    }

    static void Place(string name, Vector3 p)
    {
        Map.Set(AtmoResources.Get(name), p, Quaternion.identity, 1f, string.Empty);
    }

    static string At(Vector3 p, MapLayer layer = MapLayer.floor)
    {
        MapItem mi = Map.Get(p, Quaternion.identity, layer);
        return mi ? mi.ResourceName : null;
    }

    [Fact]
    public void UndoAndRedoReplaySetReplaceAndErase()
    {
        EmptyMap();
        Place(Block, P1);
        Place(OtherBlock, P1);              // replaces the block
        Map.Erase(P1, Quaternion.identity, 255);
        Assert.Null(At(P1));

        History.Undo();
        Assert.Equal(OtherBlock, At(P1));
        History.Undo();
        Assert.Equal(Block, At(P1));
        History.Undo();
        Assert.Null(At(P1));
        Assert.Equal(0, Map.GetItemCount(MapLayer.floor));

        History.Redo();
        Assert.Equal(Block, At(P1));
        History.Redo();
        Assert.Equal(OtherBlock, At(P1));
        History.Redo();
        Assert.Null(At(P1));

        // The map calls made by the replay were not recorded as new edits: the same three steps
        // undo again.
        History.Undo();
        History.Undo();
        Assert.Equal(Block, At(P1));
    }

    [Fact]
    public void HistoryKeepsTheLast1000CommandsAndTrimsAGroupWhole()
    {
        EmptyMap();
        // The oldest entries: a bracketed group of two items (4 commands), then 996 single sets.
        History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
        Place(Block, P1);
        Place(Prop, P1);
        History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
        Vector3[] cells = new Vector3[997];
        for (int i = 0; i < cells.Length; i++)
            cells[i] = new Vector3(2f * (i % 40) - 39f, 0f, 2f * (i / 40) + 5f);
        for (int i = 0; i < 996; i++) Place(Block, cells[i]);

        // The 1001st command pushes the whole group out, not just its opening marker.
        Place(Block, cells[996]);
        for (int i = 0; i < 1000; i++) History.Undo();

        Assert.Equal(Block, At(P1));
        Assert.Equal(Prop, At(P1, MapLayer.prop));
        Assert.Equal(1, Map.GetItemCount(MapLayer.floor));
    }

    [Fact]
    public void AnotherPlayersEditInvalidatesOnlyTheOverlappingHistory()
    {
        EmptyMap();
        Place(Block, P1);
        Place(Prop, P2);
        Place(Block, P2);
        NetworkPlayerEx other = new NetworkPlayerEx(NetworkEx.player.actorNr + 7);

        // Another player replaces my floor block at P1 (as Net.OrganizeGameObject sets it) and
        // erases my prop at P2 (as MapNet.Map_EraseCell erases it).
        Map.SetLocal(AtmoResources.Get(OtherBlock), P1, Quaternion.identity, 1f, History.GetHistoryType(other));
        Map.EraseLocalCell(Map.WorldToCellPosition(P2, Quaternion.identity), 1 << (int)MapLayer.prop, History.GetHistoryType(other));

        // My undo only reaches my floor block at P2 (another layer mask than the prop there);
        // nothing of the other player's is undone.
        History.Undo();
        History.Undo();
        History.Undo();
        Assert.Null(At(P2));
        Assert.Equal(OtherBlock, At(P1));
        History.Redo();
        Assert.Equal(Block, At(P2));
        Assert.Null(At(P2, MapLayer.prop));
    }

    // A spawner's list entry is written as its item's name, '@' and the item's fields (FieldValue's
    // text for a List<BPInstance>): an item with no fields is "name@", and reads back.
    [Fact]
    public void SpawnEntryOfAnItemWithoutFieldsReadsBackFromItsText()
    {
        EmptyMap();
        string text = new BPInstance(AtmoResources.Get(Prop)).ToString();
        Assert.Equal(Prop + "@", text);
        Assert.Equal(Prop, BPInstance.Parse(text).Name);
    }

    // ---- Postfix: the infix 0/1 strings that Trigger.Operation builds from its conditions ----
    // (Trigger.OnInternal only reaches Postfix in its non-simple branch, which is switched off by
    // a constant, so these go to Postfix directly.)

    static bool Eval(string infix)
    {
        return Postfix.Evaluate(Postfix.ConvertInfixToPostfix(infix));
    }

    [Fact]
    public void PostfixAndBindsTighterThanOrAndBracketsOverrideIt()
    {
        Assert.Equal("010&|", Postfix.ConvertInfixToPostfix("0|[1&0]"));
        Assert.True(Eval("1|0&0"));
        Assert.False(Eval("[1|0]&0"));
        Assert.True(Eval("1&1&1 | 0"));   // anything but operands, operators and brackets is skipped
    }

    [Fact]
    public void PostfixEmptyIsFalseAndAMissingOperandThrows()
    {
        Assert.False(Postfix.Evaluate(string.Empty));
        Assert.Throws<InvalidOperationException>(() => Postfix.Evaluate("1&"));
    }

    [Fact]
    public void PostfixIsBalancedChecksBracketPairsOnly()
    {
        Assert.True(Postfix.IsBalanced("[1&[0|1]]"));
        Assert.True(Postfix.IsBalanced("1&"));
        Assert.False(Postfix.IsBalanced("[1&0"));
        Assert.False(Postfix.IsBalanced("1]&[0"));
        Assert.False(Postfix.IsBalanced(string.Empty));
    }

    // ---- MathfEx, through its callers ----

    static void AssertNear(Vector3 expected, Vector3 actual)
    {
        Assert.True((expected - actual).magnitude < 1e-4f, "expected " + expected + " got " + actual);
    }

    [Fact]
    public void FloorPositionSnapsATiltedUpToItsNearestAxis()
    {
        // Cell size 2: (3, 5, 1) is in the cell centred at (3, 5, 1); the floor is half a cell
        // against the snapped up.
        Vector3 p = new Vector3(3f, 5f, 1f);
        AssertNear(new Vector3(3f, 4f, 1f), Map.ClampWorldFloorPosition(p, Quaternion.Euler(0f, 0f, 30f)));
        AssertNear(new Vector3(4f, 5f, 1f), Map.ClampWorldFloorPosition(p, Quaternion.Euler(0f, 0f, 60f)));
        AssertNear(new Vector3(3f, 6f, 1f), Map.ClampWorldFloorPosition(p, new Vector3(0.2f, -0.9f, 0.1f)));
        AssertNear(p, Map.ClampWorldFloorPosition(p, Vector3.zero));
    }

    [Fact]
    public void CellOfAPointOnAFaceFollowsTheRotationsUp()
    {
        Vector3 onCorner = new Vector3(2f, 2f, 2f);
        AssertNear(new Vector3(1f, 1f, 1f), Map.WorldToCellPosition(onCorner, Quaternion.identity));
        AssertNear(new Vector3(1f, 0f, 1f), Map.WorldToCellPosition(onCorner, Quaternion.Euler(180f, 0f, 0f)));
        AssertNear(new Vector3(0f, 1f, 1f), Map.WorldToCellPosition(onCorner, Quaternion.Euler(0f, 0f, 90f)));
    }

    [Fact]
    public void PlacedItemIsSnappedForSyncAndFreePlacementFollowsTheAxes()
    {
        EmptyMap();
        Map.Set(AtmoResources.Get(Block), new Vector3(1.0004f, 0f, 0.9996f), Quaternion.Euler(0f, 89.7f, 0f), 1.004f, string.Empty);
        MapItem mi = Map.Get(P1, Quaternion.identity, MapLayer.floor);
        Assert.NotNull(mi);
        Assert.Equal(new Vector3(1f, 0f, 1f), mi.WorldPosition);
        Assert.True(MathfEx.Approximately(mi.WorldRotation * Vector3.forward, Vector3.right, 1e-5f), "rotation " + mi.WorldRotation.eulerAngles);
        Assert.Equal(1f, mi.Scale, 4);
        Assert.False(mi.IsFreelyPlaced);

        Map.Set(AtmoResources.Get(Block), P2, Quaternion.Euler(0f, 45f, 0f), 1f, string.Empty);
        Assert.True(Map.Get(P2, Quaternion.identity, MapLayer.floor).IsFreelyPlaced);
    }

    [Fact]
    public void GridNormalAlwaysLandsOnAWorldAxis()
    {
        Harness.StartGame(null, false);
        EngineHost.RunFrames(1);
        GridMouse grid = GridMouse.Instance;
        grid.GridNormal = new Vector3(0.3f, -0.2f, 0.9f);
        AssertNear(Vector3.forward, grid.GridNormal);
        grid.GridNormal = new Vector3(0.1f, -0.8f, 0.3f);
        AssertNear(Vector3.down, grid.GridNormal);
    }

    [Fact]
    public void CuadraticGivesOrderedRealRootsOrNone()
    {
        float t1, t2;
        Assert.True(MathfEx.Cuadratic(-1f, 1f, 2f, out t1, out t2));   // -(t-2)(t+1)
        Assert.Equal(-1f, t1, 4);
        Assert.Equal(2f, t2, 4);
        Assert.False(MathfEx.Cuadratic(1f, 0f, 1f, out t1, out t2));
        Assert.True(MathfEx.Cuadratic(0f, 2f, -4f, out t1, out t2));
        Assert.Equal(2f, t1, 4);
        Assert.Equal(2f, t2, 4);
    }

    [Fact]
    public void QuaternionNormalizeKeepsTheRotationAndLeavesZeroAlone()
    {
        Quaternion q = Quaternion.Euler(10f, 20f, 30f);
        Quaternion scaled = new Quaternion(q.x * 3f, q.y * 3f, q.z * 3f, q.w * 3f);
        MathfEx.QuaternionNormalize(ref scaled);
        Assert.Equal(q.x, scaled.x, 5);
        Assert.Equal(q.w, scaled.w, 5);
        Quaternion zero = new Quaternion(0f, 0f, 0f, 0f);
        MathfEx.QuaternionNormalize(ref zero);
        Assert.Equal(0f, zero.w);
    }

    // ---- Popup: the DialogBehaviour flags, with the set MainMenu's dialogs use ----

    const DialogBehaviour MainMenuDialog = DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal;

    // A script drawing a button behind the popups.
    class Behind : MonoBehaviour
    {
        public int presses;
        void OnGUI()
        {
            if (GUI.Button(new Rect(0f, 0f, 120f, 30f), "Behind")) presses++;
        }
    }

    static DialogAction MessageDialog(Popup popup)
    {
        GUILayout.Label("Rules message");
        return GUILayout.Button("OK") ? DialogAction.Close : DialogAction.None;
    }

    // A bare engine (no LoadingScreen object drawing), with the loading screen's shown state set.
    static Behind BareScreen(bool loadingShown)
    {
        EngineHost.Reset();
        loadingAlpha.SetValue(null, loadingShown ? 1f : 0f);
        GameObject go = new GameObject("Screen");
        return go.AddComponent<Behind>();
    }

    static Popup Open(Behind owner, DialogBehaviour behaviour)
    {
        Popup p = Popup.Create(owner, MessageDialog, new Rect(200f, 200f, 400f, 300f), behaviour);
        EngineHost.RunFrames(2);
        return p;
    }

    [Fact]
    public void PopupThatKillsLoadingScreenClosesWhileItIsShown()
    {
        Behind owner = BareScreen(true);
        Open(owner, MainMenuDialog);
        Assert.False(Harness.Screen("Rules message"));
        Open(owner, MainMenuDialog & ~DialogBehaviour.KillsLoadingScreen);
        Assert.True(Harness.Screen("Rules message"));

        owner = BareScreen(false);
        Open(owner, MainMenuDialog);
        Assert.True(Harness.Screen("Rules message"));
    }

    [Fact]
    public void EscapeClosesOnlyAnEscapableDialog()
    {
        Behind owner = BareScreen(false);
        Open(owner, DialogBehaviour.IsModal);
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.RunFrames(2);
        Assert.True(Harness.Screen("Rules message"));

        owner = BareScreen(false);
        Open(owner, MainMenuDialog);
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.RunFrames(2);
        Assert.False(Harness.Screen("Rules message"));
    }

    [Fact]
    public void ModalDialogBlocksClicksBehindIt()
    {
        Behind owner = BareScreen(false);
        Open(owner, MainMenuDialog);
        EngineHost.Click("Behind");
        EngineHost.RunFrames(2);
        Assert.Equal(0, owner.presses);
        Assert.True(Harness.Screen("Rules message"));

        owner = BareScreen(false);
        Open(owner, MainMenuDialog & ~DialogBehaviour.IsModal);
        EngineHost.Click("Behind");
        EngineHost.RunFrames(2);
        Assert.Equal(1, owner.presses);
    }
}
