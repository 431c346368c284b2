using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
#if !(UNITY_WP8 || UNITY_WINRT || UNITY_METRO || UNITY_WSA || UNITY_WSA_8_1 || UNITY_WSA_10_0)
using ICSharpCode.SharpZipLib.Zip;
#endif

//-----------------------------------------------------------------------------
public class SetMapConfigRequest : RequestRoutine
{
    private MapInfo map;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public SetMapConfigRequest(MapInfo map,
        Request.RequestCallback success_cb, Request.RequestCallback error_cb) :
        base(typeof(SetMapConfigRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.map = map;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        Hashtable sendConfig = new Hashtable();
        Hashtable sendProps = new Hashtable();

        sendBody.Add("_t", "a_setLcReq");
        sendBody.Add("lc", sendConfig);
        sendConfig.Add("_t", "a_lc");
        sendConfig.Add("id", map.id);
        sendConfig.Add("props", sendProps);

        if (map.configInfo.isLOTD)
        {
            sendProps.Add("is.lotd", "1");
        }
        if (map.configInfo.xpReward >= 0)
        {
            sendProps.Add("xp.reward", map.configInfo.xpReward.ToString());
        }
        if (map.configInfo.canPlaySolo)
        {
            sendProps.Add("gms", "1");
        }
        if (map.configInfo.canHostCoop)    // multiplayer
        {
            sendProps.Add("gmm", "1");
            sendProps.Add("gmmp1", map.configInfo.minCoopPlayers.ToString());
            sendProps.Add("gmmp2", map.configInfo.maxCoopPlayers.ToString());
        }
        if (map.configInfo.findFinishFlag)
        {
            sendProps.Add("gff", "1");
        }
        if (map.configInfo.surviveTimeLimit)    //sustain time limit
        {
            sendProps.Add("gsv", "1");
        }
        if (map.configInfo.beatScore)
        {
            sendProps.Add("gbs", "1");
        }
        if (map.configInfo.defeatEnemies)
        {
            sendProps.Add("gde", "1");
        }
        if (map.configInfo.defeatBosses)
        {
            sendProps.Add("gdb", "1");
        }
        if (map.configInfo.canHostTeamCombat || map.configInfo.canHostCTF || map.configInfo.canHostFreeCombat || map.configInfo.canHostAtmoBall)
        {
            sendProps.Add("gmc", "1");
            sendProps.Add("gmcp1", map.configInfo.minCompPlayers.ToString());
            sendProps.Add("gmcp2", map.configInfo.maxCompPlayers.ToString());
        }
        if (map.configInfo.canHostCTF)
        {
            sendProps.Add("gctf", "1");
        }
        if (map.configInfo.canHostAtmoBall)
        {
            sendProps.Add("gab", "1");
        }
        if (map.configInfo.canHostFreeCombat)
        {
            sendProps.Add("gco", "1");
        }
        if (map.configInfo.canHostTeamCombat)
        {
            sendProps.Add("gtc", "1");
        }
        sendProps.Add("gmcdt", map.configInfo.defaultCompTime.ToString());
        if (map.configInfo.friendLyFireEnabled)
        {
            sendProps.Add("gmcff", "1");
        }
        sendProps.Add("ast", ((int)map.configInfo.abilitiesState).ToString());
        if (map.configInfo.abilitiesState == AbilitiesOptions.AbilitiesState.Custom &&
            map.configInfo.allowedAbilities != null && map.configInfo.allowedAbilities.Length > 0)
        {
            string abilitiesCsv = string.Empty;
            for (int i = 0; i < map.configInfo.allowedAbilities.Length; ++i)
            {
                abilitiesCsv += map.configInfo.allowedAbilities[i];

                if (i != map.configInfo.allowedAbilities.Length - 1)
                    abilitiesCsv += ',';
            }

            sendProps.Add("aal", abilitiesCsv);
        }

        if (map.configInfo.capacityPoints > 0)
        {
            sendProps.Add("dcap", map.configInfo.capacityPoints.ToString());
        }
        if (map.configInfo.mapItemsCount > 0)
        {
            sendProps.Add("dmic", map.configInfo.mapItemsCount.ToString());
        }
        if (map.configInfo.enemiesCount > 0)
        {
            sendProps.Add("denc", map.configInfo.enemiesCount.ToString());
        }
        if (map.configInfo.powerUpsCount > 0)
        {
            sendProps.Add("dpuc", map.configInfo.powerUpsCount.ToString());
        }
        if (map.configInfo.collectablesCount > 0)
        {
            sendProps.Add("dcoc", map.configInfo.collectablesCount.ToString());
        }
        if (map.configInfo.treasuresCount > 0)
        {
            sendProps.Add("dtrc", map.configInfo.treasuresCount.ToString());
        }
        if (map.configInfo.ammoCount > 0)
        {
            sendProps.Add("damc", map.configInfo.ammoCount.ToString());
        }
        if (map.configInfo.physicItemsCount > 0)
        {
            sendProps.Add("dphc", map.configInfo.physicItemsCount.ToString());
        }
        if (map.configInfo.doorsCount > 0)
        {
            sendProps.Add("ddoc", map.configInfo.doorsCount.ToString());
        }
        if (map.configInfo.keysCount > 0)
        {
            sendProps.Add("dkec", map.configInfo.keysCount.ToString());
        }
        if (map.configInfo.gravityChangersCount > 0)
        {
            sendProps.Add("dgcc", map.configInfo.gravityChangersCount.ToString());
        }
        if (map.configInfo.movingPlatformsCount > 0)
        {
            sendProps.Add("dmvc", map.configInfo.movingPlatformsCount.ToString());
        }
        if (map.configInfo.skyboxesCount > 0)
        {
            sendProps.Add("dsbc", map.configInfo.skyboxesCount.ToString());
        }
        if (map.configInfo.hazardsCount > 0)
        {
            sendProps.Add("dhzc", map.configInfo.hazardsCount.ToString());
        }
        if (map.configInfo.musicItemsCount > 0)
        {
            sendProps.Add("dmuc", map.configInfo.musicItemsCount.ToString());
        }
        if (!String.IsNullOrEmpty(map.configInfo.topMapItem))
        {
            sendProps.Add("dtmi", map.configInfo.topMapItem);
        }
		if (map.configInfo.designTime > 0.0f)
		{
			sendProps.Add ("ddtm", FieldBase.ToStringFloat(map.configInfo.designTime));
		}
		if (map.configInfo.testTime > 0.0f)
		{
			sendProps.Add ("dttm", FieldBase.ToStringFloat(map.configInfo.testTime));
		}
        if (map.configInfo.editCount > 0)
        {
            sendProps.Add("dedc", map.configInfo.editCount.ToString());
        }
        if (map.configInfo.testCount > 0)
        {
            sendProps.Add("dtsc", map.configInfo.testCount.ToString());
        }
        if (map.configInfo.operationCount > 0)
        {
            sendProps.Add("dopc", map.configInfo.operationCount.ToString());
        }
        if (map.configInfo.pasteOperationCount > 0)
        {
            sendProps.Add("dpoc", map.configInfo.pasteOperationCount.ToString());
        }
        
        AddBody();

        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("SET LEVELCONFIG REQUEST: " + jsonParams);
            for (int retry = 0; retry < 3; ++retry)
            {
                Measurable m = new Measurable("a_setLcReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                #region check must stop
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }
                #endregion

                if ((wwwRequest.error == null) ||
                    (wwwRequest.error == string.Empty))
                {
                    m.Stop();
                    DebugEx.Log("SET LEVELCONFIG RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    if (retVal != 0)
                    {
                        lastError = "Set LevelConfig Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }

                    wwwRequest.Dispose();
                    if (retVal == 0)
                        lastError = string.Empty;
                    break;
                }

                lastError = "Error requesting the set level config. Retry #" + retry + ", Error: " + wwwRequest.error;
                DebugEx.Log(lastError);
                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
            
                wwwRequest.Dispose();
            }
        }

        if (lastError == string.Empty)
        {
            if (OnSuccess != null)
                OnSuccess();
        }
        else
        {
            DebugEx.LogError(lastError);
            if (OnError != null)
                OnError();
        }

        Finished();
    }
}
