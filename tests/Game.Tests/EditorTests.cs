// Level editor: brush edits on the Map, undo/redo through History, drafts, the map format
// (MapSerializer), publishing with Map.Upload, and the rules under them.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

public class EditorTests
{
    const string Block = "test_block", Prop = "test_prop";

    // The editor opened from the main menu (MainMenu.SwitchToDesign). The resources come from an
    // included AssetList with no bundles (AtmoResources' own fallback), and the map items are
    // registered the way MapItemBuilder registers the items it builds (AtmoResources.AddRuntimePrefab).
    static void OpenEditor(GameServerProcess server)
    {
        Harness.StartGame(server, false);
        new GameObject("asset_list").AddComponent<AssetList>();
        EngineHost.RunFrames(2);
        AtmoResources.FetchAndLoadAll();
        Harness.Until(() => AtmoResources.IsReady && AtmoResources.AreResourcesLoaded(Exportable.INGAME), 10, "the resources");
        foreach (string name in new string[] { Block, Prop, "mi_floor_1", "mi_path_stop" })
            if (AtmoResources.Get(name) == null) AtmoResources.AddRuntimePrefab(MakeItem(name, name == Prop ? MapLayer.prop : MapLayer.floor));
        MainMenu.SwitchToDesign();
        Harness.Until(() => !LoadingScreen.IsShown, 10, "the loading screen to fade");
        Assert.True(Design.IsActive);
    }

    static GameObject MakeItem(string name, MapLayer layer)
    {
        GameObject go = new GameObject(name);
        MapItem mi = go.AddComponent<MapItem>();
        mi.type = MapItemTypeEnum.released;
        mi.layer = layer;
        mi.title = name;
        return go;
    }

    static Vector3 Cell(int x, int y, int z) { return Map.CellToWorldCenterPosition(new Vector3(x, y, z)); }

    static MapItem At(Vector3 world, MapLayer layer = MapLayer.floor) { return Map.Get(world, Quaternion.identity, layer); }

    static void Put(string name, Vector3 world) { Map.Set(AtmoResources.Get(name), world, Quaternion.identity, 1f, ""); }

    static int Count() { return Map.GameObject.GetComponentsInChildren<MapItem>(true).Length; }

    // The editor's brush, undo/redo and draft as the user uses them, in the Player with the launcher's
    // argument (on its 900x600 screen): DESIGN from the main menu, the first flag picked in the
    // palette (under its category buttons) and placed by clicks in the view (a click that moves the
    // mouse there may go), a second one turned (R and a click on it), the first erased (Ctrl+click),
    // UNDO, REDO, a PAN drag (a second click on PAN lets go) after which a click on the second places
    // one more, then SAVE as a draft, read back here; then the second erased too and LOAD picks the
    // draft. A click on the palette's category button with a flag chosen places nothing.
    [Fact]
    public void ClicksPlaceTurnEraseUndoRedoAndSaveADraft()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            string data = StartTests.NewData(), first = "clickat:350,400", second = "clickat:650,400";
            StartTests.Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort, data, 470,
                "1:wait:PLAY AS A GUEST", "2:wait:!Now Loading", "3:click:PLAY AS A GUEST", "4:wait:!PLAY AS A GUEST", "5:click:DESIGN",
                "6:wait:FLAG", "66:click:FLAG", "86:clickat:1,481", "96:click:FLAG", "106:" + first, "126:" + first, "146:" + second, "166:" + second,
                "186:key:R", "196:" + second, "216:key:LeftControl", "216:" + first, "236:click:UNDO", "256:click:REDO",
                "276:click:PAN", "286:move:650,400", "296:key:Mouse0", "297:key:Mouse0", "297:move:700,400", "298:key:Mouse0", "298:move:750,400",
                "308:click:PAN", "318:" + second, "338:" + second,
                "376:click:SAVE", "377:wait:Draft name", "378:type:Draft name=clicked", "388:click:SAVE", "389:wait:is saved", "390:click:CLOSE",
                "410:key:LeftControl", "410:" + second, "430:click:LOAD", "431:wait:clicked", "432:click:clicked", "442:click:LOAD", "443:wait:!BACKUP");

            OpenEditor(null);
            if (AtmoResources.Get("mi_flag_finish") == null) AtmoResources.AddRuntimePrefab(MakeItem("mi_flag_finish", MapLayer.interactive));
            using (Stream stream = File.OpenRead(Path.Combine(data, "drafts", "clicked.atmo")))
            {
                MapSerializer.Deserialize(stream);
                Harness.Until(() => !MapSerializer.IsLoading, 10, "the draft");
            }
            MapItem[] items = Map.GameObject.GetComponentsInChildren<MapItem>(true);
            Assert.Equal(2, items.Length);
            Assert.All(items, i => Assert.Equal(90f, i.WorldRotation.eulerAngles.y, 1));
        }
    }

    // A level built as the user builds it: a row of three floor tiles (four clicks along the
    // view that fall on three cells), the Start Flag (third in the FLAG palette, by title) and the Finish
    // Flag (first) on its ends and a coin between, then TEST. With no input the character stands on the
    // floor well past the time a fall costs a life, then D walks it over the coin to the finish flag, all
    // lives kept.
    [Fact]
    public void BuiltLevel_TestPlaysOnItsFloor_AndIsWon()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            List<string> script = new List<string> { "1:wait:PLAY AS A GUEST", "2:wait:!Now Loading", "3:click:PLAY AS A GUEST",
                "4:wait:!PLAY AS A GUEST", "5:click:DESIGN", "6:wait:FLAG", "66:click:FLOOR", "86:clickat:1,481" };
            int frame = 96;
            foreach (string x in new string[] { "350", "450", "550", "650" })
                script.AddRange(new string[] { (frame += 10) + ":clickat:" + x + ",400", (frame += 10) + ":clickat:" + x + ",400" });
            script.AddRange(new string[] { "186:click:FLAG", "206:clickat:199,481", "226:clickat:350,400", "236:clickat:350,400",
                "246:clickat:1,481", "256:clickat:650,400", "266:clickat:650,400", "276:click:TREASURE", "286:clickat:1,481",
                "296:clickat:550,400", "306:clickat:550,400", "326:click:TEST", "330:wait:LIVES", "331:wait:!Now Loading" });
            for (int f = 1000; f < 1300; f++) script.Add(f + ":key:D");
            List<StartTests.Shown> shown = StartTests.Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort,
                StartTests.NewData(), 1400, script.ToArray());
            Assert.True(StartTests.First(shown, 0, "LEVEL COMPLETE!", "3 x 1000", "150 x 1", "BACK TO DESIGN") > 0, "won with 3 lives");
        }
    }

    // Undo and redo single edits, and a MultiCommand group as one step.
    [Fact]
    public void UndoAndRedoSingleEditsAndGroups()
    {
        OpenEditor(null);
        Put(Block, Cell(0, 0, 0));
        Put(Prop, Cell(0, 0, 0));
        History.Undo();
        Assert.Null(At(Cell(0, 0, 0), MapLayer.prop));
        Assert.NotNull(At(Cell(0, 0, 0)));
        History.Redo();
        Assert.NotNull(At(Cell(0, 0, 0), MapLayer.prop));

        // a pasted group, bracketed as GridMouse brackets it
        History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
        Put(Block, Cell(3, 0, 0));
        Put(Block, Cell(4, 0, 0));
        Map.Erase(Cell(0, 0, 0), Quaternion.identity, 255);
        History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
        Assert.Equal(2, Count());
        History.Undo();
        Assert.Equal(2, Count());
        Assert.NotNull(At(Cell(0, 0, 0)));
        Assert.NotNull(At(Cell(0, 0, 0), MapLayer.prop));
        Assert.Null(At(Cell(3, 0, 0)));
        History.Redo();
        Assert.Equal(2, Count());
        Assert.NotNull(At(Cell(4, 0, 0)));
        Assert.Null(At(Cell(0, 0, 0)));

        // an edit after an undo drops the redo list
        History.Undo();
        Put(Block, Cell(5, 0, 0));
        History.Redo();
        Assert.Null(At(Cell(3, 0, 0)));
    }

    // A draft saved to the drafts folder loads back with the same items; so does the backup draft.
    [Fact]
    public void DraftSavesAndLoadsBack()
    {
        OpenEditor(null);
        Put(Block, Cell(1, 0, 1));
        Map.Set(AtmoResources.Get(Prop), Cell(2, 1, 1), Quaternion.Euler(0, 180, 0), 1f, "");
        bool saved = false;
        Map.Instance.StartCoroutine(Map.SaveDraft(new MapInfo("my draft"), false, () => saved = true));
        Harness.Until(() => saved, 5, "the draft");
        Assert.True(File.Exists(MapSerializer.DraftsPath + "my draft.atmo"));

        Map.EraseAll();
        Assert.Equal(0, Count());
        Map.LoadLocal("my draft", false);
        Assert.Equal(string.Empty, Map.LastLoadDraftError);
        Assert.Equal(2, Count());
        Assert.Equal(Block, At(Cell(1, 0, 1)).ResourceName);
        Assert.Equal(180f, At(Cell(2, 1, 1), MapLayer.prop).WorldRotation.eulerAngles.y, 1);

        Map.LoadLocal("no such draft", false);
        Assert.Equal("draft not found", Map.LastLoadDraftError);
        Assert.Equal(0, Count());

        // an edit allows the editor's backup draft (in the cookies), which loads back
        Put(Block, Cell(4, 0, 4));
        Design.AutoSave();
        Harness.Until(() => !Map.IsSaving, 5, "the backup draft");
        Map.EraseAll();
        Design.LoadBackupDraft();
        Harness.Until(() => !Map.IsBusy, 10, "the backup draft to load");
        Assert.Equal(string.Empty, Map.LastLoadDraftError);
        Assert.Equal(Block, At(Cell(4, 0, 4)).ResourceName);
    }

    // The map format round trip, compressed (uploads, drafts) and not (rulebook sync).
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MapSerializesAndReadsBack(bool compress)
    {
        OpenEditor(null);
        Map.Set(AtmoResources.Get(Block), Cell(-3, 2, 4), Quaternion.Euler(0, 270, 0), 2f, "");
        Put(Prop, Cell(-3, 2, 4));
        Stream stream = MapSerializer.Serialize(Map.GameObject, compress, true);
        Map.EraseAllLocal();
        stream.Position = 0;
        MapSerializer.Deserialize(stream);
        Assert.Null(MapSerializer.error);
        Assert.Equal(2, Count());
        MapItem block = At(Cell(-3, 2, 4));
        Assert.Equal(270f, block.WorldRotation.eulerAngles.y, 1);
        Assert.Equal(2f, block.Scale);
        Assert.Equal(Prop, At(Cell(-3, 2, 4), MapLayer.prop).ResourceName);
    }

    // A level published with Map.Upload (as Design's publish does) is listed on the server.
    [Fact]
    public void PublishedLevelIsListed()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            OpenEditor(server);
            Assert.True(Harness.Call((ok, err) => Request.GetLogin("tester", "secret1", false, ok, err)));
            Game.OfflineMode = false;
            Put(Block, Cell(0, 0, 0));
            Put(Block, Cell(1, 0, 0));
            Design.Instance.editCount = 3;
            MapInfo map = new MapInfo("Editor Test Level");
            map.designerId = Net.LoginId;
            map.designerName = Net.LoginName;
            map.ImageOverview = new Texture2D(400, 280);
            Map.currentMap = map;
            Map.SetMapConfig(map.configInfo);
            Map.Upload(map);
            Harness.Until(() => !Map.IsUploading, 20, "the upload");
            Assert.False(Map.uploadedWithError);
            Assert.True(map.id > 0);

            List<MapInfo> maps = new List<MapInfo>();
            AllLevelsByUserFilter filter = new AllLevelsByUserFilter();
            filter.uid = Net.LoginId;
            filter.Apply();
            Assert.True(Harness.Call((ok, err) => Request.GetMapList(maps, filter, ok, err)));
            MapInfo listed = maps.Find(m => m.id == map.id);
            Assert.NotNull(listed);
            Assert.Equal("Editor Test Level", listed.name);
        }
    }

    // History keeps 1000 commands: the oldest go first, and a bracketed group goes whole.
    // Another player's edit on a cell (HistoryType.invalidate) removes the local commands there.
    // The map format: a short stream or a wrong header loads nothing (the header error goes to the
    // caller's callback, as does a map cut short after its header, and the next map still loads);
    // maps before version 3 store the scale in tenths, before 4 have no abilities.
    [Fact]
    public void MapFormatChecksHeaderAndVersion()
    {
        OpenEditor(null);
        bool failed = false;
        MapSerializer.Deserialize(new MemoryStream(new byte[10]), false, false, false, false, () => failed = true);
        Assert.False(failed);
        MemoryStream wrong = new MemoryStream();
        new BinaryWriter(wrong).Write("NotAMap-------------------------------");
        wrong.Position = 0;
        MapSerializer.Deserialize(wrong, false, false, false, false, () => failed = true);
        Assert.True(failed);
        Assert.Equal("It's not an AtmoMap!", MapSerializer.error);
        Assert.Equal(0, Count());
        MemoryStream cut = new MemoryStream();
        BinaryWriter c = new BinaryWriter(cut);
        c.Write(MapSerializer.header); c.Write("4"); c.Write(false); c.Write(3); c.Write(Block + "-----------------");
        cut.Position = 0;
        failed = false;
        MapSerializer.Deserialize(cut, false, false, false, false, () => failed = true);
        Assert.True(failed);

        Rulebook.abilities.currentState = AbilitiesOptions.AbilitiesState.On;
        MemoryStream v2 = new MemoryStream();
        BinaryWriter w = new BinaryWriter(v2);
        w.Write(MapSerializer.header); w.Write("2"); w.Write(false);
        w.Write(1); w.Write(Block);
        w.Write("0"); w.Write(1f); w.Write(1f); w.Write(1f); w.Write((byte)0); w.Write((byte)45); w.Write((byte)0); w.Write(20f); w.Write((byte)0);
        w.Write("EOF"); w.Write((byte)0);
        v2.Position = 0;
        MapSerializer.Deserialize(v2);
        Assert.Null(MapSerializer.error);
        MapItem item = At(new Vector3(1f, 1f, 1f));
        Assert.Equal(2f, item.Scale);
        Assert.Equal(90f, item.WorldRotation.eulerAngles.y, 1);
        Assert.Equal(AbilitiesOptions.AbilitiesState.Off, Rulebook.abilities.currentState);
    }

    // Map.TestEditMode: the designer may edit, anyone may edit an Everyone level, a FriendsOnly
    // level only the designer's friends, a JustMe level nobody else.
    [Fact]
    public void EditPermissionFollowsTheLevelEditMode()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            OpenEditor(server);
            Assert.True(Harness.Call((ok, err) => Request.GetLogin("portal_user", "portal1", false, ok, err)));
            Assert.True(Harness.Call((ok, err) => Request.AddPlayerFriend(3, 1, ok, err)));
            Assert.True(Harness.Call((ok, err) => Request.GetLogin("tester", "secret1", false, ok, err)));
            Assert.Equal(1, Net.LoginId);

            Assert.True(CanEdit(1, MapEditMode.JustMe));
            Assert.True(CanEdit(4, MapEditMode.Everyone));
            Assert.False(CanEdit(4, MapEditMode.JustMe));
            Assert.True(CanEdit(3, MapEditMode.FriendsOnly));
            Assert.False(CanEdit(4, MapEditMode.FriendsOnly));
        }
    }

    static bool CanEdit(long designer, MapEditMode mode)
    {
        MapInfo map = new MapInfo("level");
        map.designerId = designer;
        map.editMode = mode;
        bool? result = null;
        Map.TestEditMode(map, (m, r) => result = r);
        Harness.Until(() => result.HasValue, 10, "the edit permission");
        return result.Value;
    }
}
