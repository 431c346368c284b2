/*
 * Opens a level in the editor when the session names a level id. It waits for GUI resources, then
 * loads that map locally while reporting progress. Next it asks the map whether this player may
 * edit it. If allowed, it switches to design mode and waits for the design loader; if not, it
 * wipes local maps and returns to the level browser with an error. The edit check answers through
 * a callback that sets a private status field, which the coroutine polls every frame.
 */
using UnityEngine;

public class LoaderCaseEdit : CoroutineLoader
{
    /// <summary>
    /// Result of the edit-permission check. running is 0 and so is the field's default, which keeps
    /// the poll loop waiting until the callback writes yes or no.
    /// </summary>
    private enum TestEditStatus
    {
        running = 0,
        yes,
        no
    }

    private LoaderCaseEdit.TestEditStatus testEditStatus;

    public override string GetTitle()
    {
        // The map name is appended only when a map exists and its name is not "Unnamed", giving
        // for example "Editing Level: Castle".
        string text = "Editing Level";
        if (Map.currentMap != null && Map.CurrentMapName != "Unnamed")
        {
            text = text + ": " + Map.CurrentMapName;
        }
        return text;
    }

    protected override System.Collections.IEnumerator Run()
    {
        Login.InitialState = InitialLoadingState.editLevel;
        // The increments below account for 12 of these 13 points: 1 after resources, 10 across map
        // loading and 1 after the edit check.
        base.totalProgressPoints = 13f;
        Game.IsGoingToEditLevelFromWeb = true;

        // Nothing else runs until the GUI resources are loaded; this is checked once per frame.
        while (!AtmoResources.AreResourcesLoaded(Exportable.GUI))
        {
            yield return new WaitForEndOfFrame();
        }

        currentProgressPoints++;
        // A level id of zero or less counts as invalid and goes to the error branch.
        if (Net.LoginSession.levelId > 0L)
        {
            DebugEx.Log("The maps it's about to be loaded");
            Map.LoadLocal(Net.LoginSession.levelId);
            // Map loading fills a 10-point band above the points already banked. With 1 point
            // banked and loading progress 0.4, the total is 1 + 0.4 × 10 = 5; it is set to 11 once
            // the map is ready.
            float startPoints = this.currentProgressPoints;
            float num = 10f;
            while (!Map.IsReady)
            {
                this.currentProgressPoints = startPoints + Map.LoadingProgressWithResourcesLoading * num;
                yield return new WaitForEndOfFrame();
            }
            this.currentProgressPoints = startPoints + num;
            // TestEditMode answers through IsLevelEditable, which moves testEditStatus out of
            // running.
            Map.TestEditMode(Map.currentMap, new Map.TestResultCallback(this.IsLevelEditable));
            while (this.testEditStatus == LoaderCaseEdit.TestEditStatus.running)
            {
                yield return new WaitForEndOfFrame();
            }
            if (this.testEditStatus == LoaderCaseEdit.TestEditStatus.no)
            {
                // When editing is denied, local maps are erased before returning to the browser.
                Map.EraseAllLocal();
                Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
                Interface.ShowError("You are not allowed to edit this level!");
                yield break;
            }

            this.currentProgressPoints++;
            // The web-edit flag is cleared only on this successful path. Both design editing flags
            // are set before switching to design and starting the design loader.
            Game.IsGoingToEditLevelFromWeb = false;
            Design.IsEditing = Design.isEditingFromWeb = true;
            Game.SwitchToDesign();
            yield return StartCoroutine(WaitForLoader(new LoaderDesign(), 1f));
        }
        else
        {
            Map.EraseAllLocal();
            Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
            Interface.ShowError("The specified level Id is not valid");
        }
    }

    /// <summary>
    /// The map argument is ignored; only the boolean decides between yes and no.
    /// </summary>
    private void IsLevelEditable(MapInfo map, bool result)
    {
        this.testEditStatus = ((!result) ? LoaderCaseEdit.TestEditStatus.no : LoaderCaseEdit.TestEditStatus.yes);
    }
}
