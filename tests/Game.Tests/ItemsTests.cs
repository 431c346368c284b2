// Items, the character store, customization and the red carpet: the item chain
// that Game.Update runs after the login, equipping and saving the outfit, buying offers, timed
// items, and the red carpet's registration, against the server stand-in. The character resources
// are runtime prefabs named as the client's items (the art is placeholder).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ItemsTests : IDisposable
{
    readonly GameServerProcess server = new GameServerProcess();

    public void Dispose() { server.Dispose(); }

    /// A fresh scene with the character resources the tests use, and no player logged in.
    void StartScene()
    {
        Harness.StartGame(server);
        Harness.Until(() => Request.Instance != null && AtmoResources.Instance != null, 10f, "Request and AtmoResources");
        Login.LogOut();
        Game.requestingItems = Game.requestingItemSets = Game.requestingPlayerItems = Game.requestingMultiplierItems = false;
        Game.multiplierItemsRequested = false;
        RedCarpet.registerNewUserRequest = RedCarpet.buyNewUserItemsRequest = RedCarpet.saveNewUserCharacterRequest = false;
        // the engine is new, the caches of the resources of an earlier scene go
        typeof(AtmoResources).GetField("storeItems", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(AtmoResources).GetField("includedPrefabCache", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        GameObject included = new GameObject("p_included");
        included.AddComponent<Exportable>();
        AtmoResources.Instance.includedPrefabs = new GameObject[] { included };

        CharItem(CharCategory.gender, "ci_gender_male");
        CharItem(CharCategory.upperBody, "ci_raider_shirt_m_atmosphir");
        CharItem(CharCategory.lowerBody, "ci_adventure_shorts_m_blue");
        CharItem(CharCategory.hair, "ci_hair_m_01_brown");
        CharItem(CharCategory.legs, "ci_adventure_boots_m_brown");
        CharItem(CharCategory.meleeWeapon, "ci_w_wooden_sword");
        Resource<StoreItem>("Booster_XP_2x");
        Resource<StoreItem>("Booster_Coins_2x");
    }

    /// A resource as a bundle holds it: an active prefab.
    static T Resource<T>(string name) where T : CResource
    {
        GameObject go = new GameObject(name);
        T res = go.AddComponent<T>();
        res.dependencies = new string[0];
        AtmoResources.AddRuntimePrefab(go);
        go.active = true;
        return res;
    }

    /// A worn item: the slot it shows in (weapons take the right hand).
    static void CharItem(CharCategory category, string name)
    {
        CharItem item = Resource<CharItem>(name);
        item.category = category;
        CharSlots slots = item.gameObject.AddComponent<CharSlots>();
        if (category == CharCategory.meleeWeapon) slots.handRight = SlotType.physic;
        else slots.back = SlotType.visibility;
    }

    /// Logs in as the login dialog does (Login.OnLoginSuccesful) and waits for Game.Update's item chain.
    /// (A player who has not been down the red carpet gets the catalogue and the offers only.)
    void LogIn(string user, string password, bool redCarpetDone = true)
    {
        Login.username = user;
        Login.password = password;
        Request.GetLogin(user, password, false, Login.OnLoginSuccesful, Login.OnLoginFailure);
        Harness.Until(() => Game.profileUpdated && RENSADEXItems.OffersReceived && (!redCarpetDone || RENSADEXItems.PlayerItemsAreReady && RENSADEXItems.MultiplierItemsAreReady), 20f, "the item chain");
    }

    static CResource Res(string name)
    {
        return AtmoResources.GetComponentFromResource<CResource>(name);
    }

    /// The local player's balances and items as the server has them now.
    static void Refresh()
    {
        Assert.True(Harness.Call((ok, err) => Request.GetPlayerAccounts(User.LocalPlayerInfo, ok, err)));
        Assert.True(Harness.Call((ok, err) => Request.GetPlayerItems(User.LocalPlayerInfo, ok, err)));
        RENSADEXItems.UpdateOwnedItems();
        Assert.True(Harness.Call((ok, err) => Request.GetPlayerMultiplierItems(User.LocalPlayerInfo, ok, err)));
    }

    /// The character that the customization dialog works on, dressed as the player's equipped set.
    static Customizer MyCharacter()
    {
        GameObject go = new GameObject("character");
        Customizer c = go.AddComponent<Customizer>();
        Customization.MyCharacterGO = go;
        c.SetResources(RENSADEXItems.EquippedItems);
        return c;
    }

    /// What NetPlayer.SaveCharItems sends: the difference between the character and the equipped set.
    static void SaveOutfit(Customizer c)
    {
        RENSADEXItems.ComputeCurrentItems(c.GetResourcesList(false));
        Assert.True(Harness.Call((ok, err) => Request.UpdatePlayerItems(User.LocalPlayerInfo, ok, err)));
    }

    [Fact]
    public void ItemChain_AfterLogin_FillsCatalogueOffersAndInventory()
    {
        StartScene();
        LogIn("tester", "secret1");

        Assert.Equal(39, RENSADEXItems.Items.Count);
        Assert.Equal(new long[] { 104, 105 }, RENSADEXItems.ItemSets["set_adventurer"].items);
        Assert.Equal(13, RENSADEXItems.AtmosOffersForSale.Count);
        List<long> owned = new List<long> { 101, 102, 103, 107, 110 };
        for (long id = 112; id <= 134; id++) owned.Add(id);   // the free parts, not worn
        Assert.Equal(owned.ToArray(), new List<long>(RENSADEXItems.ItemInstancesByItemId.Keys).ToArray());
        Assert.Equal(new[] { "ci_adventure_shorts_m_blue", "ci_gender_male", "ci_raider_shirt_m_atmosphir", "ci_w_wooden_sword" }, RENSADEXItems.EquippedItemsNames);

        CResource sword = Res("ci_w_wooden_sword");
        Assert.Equal(107, sword.Id);
        Assert.True(sword.Owned);
        CResource hair = Res("ci_hair_m_01_brown");
        Assert.False(hair.Owned);
        Assert.Equal(100, hair.AtmoCost);
        Assert.Equal(301, hair.AtmosOfferId);
        Assert.Equal("Brown hair", hair.Title);
    }

    [Fact]
    public void EquipAndUnequip_SaveTheOutfit()
    {
        StartScene();
        LogIn("tester", "secret1");
        Customizer c = MyCharacter();
        Assert.True(c.IsEquipped("ci_w_wooden_sword"));

        Assert.True(c.TryToUnequip("ci_w_wooden_sword"));
        SaveOutfit(c);
        Assert.Equal(new long[] { RENSADEXItems.ItemInstancesByItemId[107] }, RENSADEXItems.RemovedItems);
        Refresh();
        Assert.DoesNotContain("ci_w_wooden_sword", RENSADEXItems.EquippedItemsNames);

        c.Equip("ci_w_wooden_sword");
        c.Equip("ci_hair_m_01_brown");   // not owned: not saved
        SaveOutfit(c);
        Refresh();
        Assert.Equal(new[] { "ci_adventure_shorts_m_blue", "ci_gender_male", "ci_raider_shirt_m_atmosphir", "ci_w_wooden_sword" }, RENSADEXItems.EquippedItemsNames);
    }

    [Fact]
    public void BuyOffer_TakesThePriceAndTheItemIsOwned()
    {
        StartScene();
        LogIn("tester", "secret1");
        Customizer c = MyCharacter();
        c.Equip("ci_hair_m_01_brown");
        long[] offers = Customization.GetOffersToBuy();
        Assert.Equal(new long[] { 301 }, offers);

        Assert.True(Harness.Call((ok, err) => Request.PurchaseOffers(offers, ok, err)));
        Refresh();
        Assert.Equal(900, User.LocalPlayerInfo.atmoAccount.amount);
        Assert.True(Res("ci_hair_m_01_brown").Owned);
        Assert.DoesNotContain(301L, Customization.GetOffersToBuy());
    }

    [Fact]
    public void BuyOffer_WithTooLittleFails_AndNothingIsTaken()
    {
        StartScene();
        LogIn("portal_user", "portal1", false);
        Customizer c = MyCharacter();
        c.Equip("ci_adventure_boots_m_brown");   // 250 ATMO; the player has 150
        long[] offers = Customization.GetOffersToBuy();
        Assert.Equal(new long[] { 302 }, offers);

        Assert.False(Harness.Call((ok, err) => Request.PurchaseOffers(offers, ok, err)));
        Refresh();
        Assert.Equal(150, User.LocalPlayerInfo.atmoAccount.amount);
        Assert.False(Res("ci_adventure_boots_m_brown").Owned);
    }

    [Fact]
    public void TimedItem_PastItsDuration_ShowsExpired()
    {
        StartScene();
        LogIn("tester", "secret1");
        CResource booster = Res("Booster_XP_2x");   // bought two hours ago, lasts one
        Assert.Equal(3600, booster.Duration);
        Assert.True(booster.PurchasedTimestamp > 0);
        Assert.True(booster.IsExpired);
        Assert.False(booster.Owned);
    }

    /// The red carpet for a new player (REGISTER in the level browser): the steps, the form, then
    /// what Customization's REGISTER button sends with REGISTER_USERS on: RegisterUserRequest, whose
    /// success saves the outfit, puts the weapon on the quick bar and sets the red carpet done.
    [Fact]
    public void RedCarpet_NewPlayerRegisters_SavesAndIsDone()
    {
        StartScene();
        // the game context as the start fetches it (a second context request can stop the first)
        Request.gameContextRequested = false;
        Request.GetGameContext(null, null);
        Harness.Until(() => Request.gameContextRequested, 20f, "the game context");
        Game.OfflineMode = false;   // as the start's answered ping leaves it
        Login.GoToRedCarpet();
        Harness.Until(() => RedCarpet.IsActive && RENSADEXItems.OffersReceived, 20f, "the red carpet and the offers");
        Assert.Equal(RedCarpetStep.welcome, RedCarpet.Step);
        Customizer c = MyCharacter();   // the avatar chosen from the lineup
        c.SetResources("ci_adventure_shorts_m_blue#ci_gender_male#ci_raider_shirt_m_atmosphir#ci_w_wooden_sword#");
        RedCarpet.Step = RedCarpetStep.fillIn;   // SelectAvatar, lite registration, not logged in
        Assert.Equal("Step 4/4: Registration", RedCarpet.RedCarpetStepString());

        RedCarpet.username = "newcomer";
        RedCarpet.password = "secret22";
        RedCarpet.email = "newcomer@example.com";
        Customization.agreedTOS = false;
        RedCarpet.fillInErrors = 0;
        Assert.False(RedCarpet.ValidFillIn());
        Assert.Equal(0x100, RedCarpet.fillInErrors);
        Customization.agreedTOS = true;
        RedCarpet.fillInErrors = 0;
        Assert.True(RedCarpet.ValidFillIn());
        Assert.True(Customization.REGISTER_USERS);

        RedCarpet.registerNewUserRequest = true;
        Request.RegisterNewUser(RedCarpet.username, RedCarpet.password, RedCarpet.email, RedCarpet.OnRegisterSuccessful, RedCarpet.OnRegisterFailure);
        Harness.Until(() => RedCarpet.Step == RedCarpetStep.fillInSucess && !RedCarpet.saveNewUserCharacterRequest, 20f, "the registration");
        Assert.True(Net.LoggedIn);
        Assert.Equal("newcomer", Net.LoginName);
        Assert.Equal("ci_w_wooden_sword", QuickBar.Items[1]);

        ProfileInfo profile = new ProfileInfo(User.LocalPlayerInfo);
        Assert.True(Harness.Call((ok, err) => Request.GetProfile(profile, ok, err)));
        Harness.Until(() => Harness.Call((ok, err) => Request.GetRedCarpet(profile, ok, err)) && profile.redCarpetDone, 10f, "the red carpet done");
        Refresh();
        // lite registration (Game.LiteRegistration) skips the purchase: the sword is not owned and not saved
        Assert.Equal(150, User.LocalPlayerInfo.atmoAccount.amount);
        Assert.Equal(new[] { "ci_adventure_shorts_m_blue", "ci_gender_male", "ci_raider_shirt_m_atmosphir" }, RENSADEXItems.EquippedItemsNames);
    }

    /// A timed store item is locked while another one runs; an item needing another is locked until
    /// that one is owned; a bought booster is owned and not expired.
    [Fact]
    public void Locking_TimedStoreItemsAndDependencies()
    {
        StartScene();
        CharItem hat = Resource<CharItem>("ci_hat_needs_hair");
        hat.dependencies = new[] { "ci_hair_m_01_brown" };
        LogIn("tester", "secret1");
        StoreItem xp = (StoreItem)Res("Booster_XP_2x"), coins = (StoreItem)Res("Booster_Coins_2x");
        Assert.False(xp.IsLocked);   // nothing runs: the expired one and the never bought one
        Assert.True(hat.IsLocked);

        Assert.True(Harness.Call((ok, err) => Request.PurchaseOffers(new long[] { 308, 301 }, ok, err)));
        Refresh();
        Assert.True(coins.Owned);
        Assert.False(coins.IsExpired);
        Assert.True(xp.IsLocked);
        Assert.False(hat.IsLocked);
        Assert.Equal(18, User.LocalPlayerInfo.stratoAccount.amount);
    }

    /// The red carpet on the placeholder art, in the Player with the launcher's argument:
    /// the preset avatars line up ahead of the stage's start flag, a click on one (mid-screen on the
    /// 900x600 screen) picks it, and the form, once its terms are agreed, sets the red carpet done.
    [Fact]
    public void RedCarpet_PickFromTheLineup_ThenTheFormSetsItDone()
    {
        List<StartTests.Shown> shown = StartTests.Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort, StartTests.NewData(), 200,
            "1:wait:LOG IN", "2:wait:!Now Loading", "3:click:LOG IN", "4:wait:Remember Me", "5:type:Username=portal_user", "6:type:Password=portal1",
            "7:click:LOGIN", "8:wait:Please choose a base character", "9:wait:!Now Loading", "100:clickat:371,200", "101:wait:Choose the name",
            "102:click:I agree to the Terms of Service", "112:click:CONTINUE", "113:wait:Your account is ready");
        Assert.True(StartTests.First(shown, 0, "Your account is ready, portal_user!") > 0, "the account ready");
        Harness.StartGame(server);
        LogIn("portal_user", "portal1", false);
        ProfileInfo profile = new ProfileInfo(User.LocalPlayerInfo);
        Assert.True(Harness.Call((ok, err) => Request.GetRedCarpet(profile, ok, err)) && profile.redCarpetDone, "the red carpet done");
    }

    /// WebCC in a developers' build with dev mode on: the guest's character stands on the
    /// stage's start flag, dressed, and the page equips an item on it.
    [Fact]
    public void WebCC_ShowsTheGuestsCharacter_AndEquipsAnItem()
    {
        Harness.StartGame(server);
        ((BuildFlags)UnityEngine.Object.FindObjectOfType(typeof(BuildFlags))).disableDevMode = false;
        Game.DevMode = true;
        Harness.Until(() => Harness.Screen("PLAY AS A GUEST") && !Harness.Screen("Now Loading"), 60f, "the welcome dialog");
        EngineHost.Click("PLAY AS A GUEST");
        Harness.Until(() => Harness.Screen("WebCC") && !Harness.Screen("PLAY AS A GUEST"), 10f, "the main menu");
        EngineHost.Click("WebCC");
        Harness.Until(() => WebCC.IsActive && NetPlayer.MyLastSpawn && !LoadingScreen.IsShown && !Customizer.IsWaitingForResources, 30f, "the character");
        Customizer c = NetPlayer.MyLastSpawn.GetComponent<Customizer>();
        Assert.Equal(9, c.GetResourcesList(false).Count);   // a preset guest avatar
        Assert.InRange(c.transform.position.x, 3f, 5f);   // at the start flag (x 4)
        WebCC.OnWebEquip("ci_w_laser_blue");
        Harness.Until(() => c.IsEquipped("ci_w_laser_blue"), 5f, "the item equipped");
    }
}
