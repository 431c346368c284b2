/*
 * Fetches a map's configuration from the service and copies its properties into map.configInfo,
 * and it also exposes the property parser as a static helper. Run posts an a_getLcReq body keyed
 * by the map id and retries transport failures up to three times with a two-second pause. On a
 * zero error code it calls SetMapConfig on the lc.props table of the reply. SetMapConfig also
 * accepts a search-result row, whose properties sit at the top level under names prefixed with
 * "x". Each property found overwrites one field, a missing table resets the config, and lastError
 * selects the callback before Finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MapConfigRequest : RequestRoutine
{
    public MapConfigRequest(MapInfo map, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(MapConfigRequest).ToString(), false, false, Request.SecurityToken)
    {
        // Both the requested id and the target configInfo come from this map, so results land on
        // the caller's MapInfo.
        this.map = map;

        OnSuccess += success_cb;
        OnError += error_cb;
    }
    private MapInfo map;
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "a_getLcReq");
        sendBody.Add("lid", map.id);

        AddBody();

        // send request
        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            // Encoded once, and the same form is posted again on every attempt.
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            DebugEx.Log("GET LEVELCONFIG REQUEST: " + jsonParams);

            for (int retry = 0; retry < 3; retry++)
            {
                Measurable measurePreGAEMapConfig = new Measurable("a_getLcReq");

                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // This wait checks only isDone, so the transfer runs to completion or failure even
                // when mustStop is set.
                while (!wwwRequest.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }

                if ((wwwRequest.error == null) || (wwwRequest.error == string.Empty))
                {
                    // Measurement is stopped only when a transfer succeeds.
                    measurePreGAEMapConfig.Stop();
                    DebugEx.Log("GET LEVELCONFIG RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = (Hashtable)Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        try
                        {
                            // false selects the lc.props layout of this request's reply rather
                            // than the search-result layout.
                            SetMapConfig(recvBody, map.configInfo, false);

                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Get LevelConfig Request Failed, Error: " + e.Message;
                            DebugEx.LogError(lastError);
                        }
                    }
                    else
                    {
                        lastError = "Get LevelConfig Request Failed, Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogError(lastError);
                    }

                    wwwRequest.Dispose();
                    break;
                }
                else
                {
                    // Every failed attempt overwrites lastError with its own message. After three
                    // failures the error callback therefore sees the last attempt's text, and this
                    // path makes no call to Request.ShowRequestError.
                    lastError = "Error requesting the set level config. Retry #" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.LogWarning(lastError);

                    // sleep for a while
                    float end = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < end)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Disposed after the pause, so the next attempt starts with a fresh request.
                    wwwRequest.Dispose();
                }
            }

            // A success on a later attempt clears lastError, so messages from earlier failed
            // attempts do not block OnSuccess.
            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                {
                    OnSuccess();
                }
            }
            else
            {
                DebugEx.LogError(lastError);
                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }

    #region Helpers
    
    /// <summary>
    /// Copies known properties from a reply into mapConfig. With isSearchResult true, recvBody
    /// itself is the property table and every key carries an "x" prefix; otherwise the table is
    /// recvBody["lc"]["props"]. A property absent from the table leaves its field untouched, so
    /// earlier values survive a partial reply, and only a missing table resets everything.
    /// </summary>
    public static void SetMapConfig(Hashtable recvBody, MapConfigInfo mapConfig, bool isSearchResult)
    {
        Hashtable lc = null;
        Hashtable props = null;

        if (isSearchResult)
        {
            // getsearch returns same object as getlc
            props = recvBody;
        }
        else
        {
            lc = (Hashtable)recvBody["lc"];
            // A reply without lc, or an lc without props, leaves props null and falls through to
            // Reset below.
            props = (lc != null) ? ((Hashtable)lc["props"]) : null;
        }

        if (props != null)
        {
            // set Level config values
            if (props[GetMCPropertyName("is.lotd", isSearchResult)] != null)
            {
                // Compared as text, so only the exact string "1" sets the flag; "01" or "true"
                // clear it.
                mapConfig.isLOTD = (((string)props[GetMCPropertyName("is.lotd", isSearchResult)] == "1") ? true : false);
            }

            if (props[GetMCPropertyName("xp.reward", isSearchResult)] != null)
            {
                // int.TryParse writes 0 to its out argument when parsing fails, so a non-numeric
                // value sets xpReward to 0 rather than keeping the old reward.
                int.TryParse((string)props[GetMCPropertyName("xp.reward", isSearchResult)], out mapConfig.xpReward);
            }

            if (props[GetMCPropertyName("gms", isSearchResult)] != null)
            {
                // For flag properties, int.Parse of "1" gives true and any other number, such as
                // "0" or "2", gives false. Non-numeric text throws FormatException, and a value
                // that is not a string fails the cast with InvalidCastException. Run turns either
                // exception into lastError.
                mapConfig.canPlaySolo = ((int.Parse((string)props[GetMCPropertyName("gms", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gmm", isSearchResult)] != null)
            {
                // Fields are assigned one after another in this order, so an exception stops
                // partway and leaves the earlier fields already updated.
                mapConfig.canHostCoop = ((int.Parse((string)props[GetMCPropertyName("gmm", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gff", isSearchResult)] != null)
            {
                mapConfig.findFinishFlag = ((int.Parse((string)props[GetMCPropertyName("gff", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gsv", isSearchResult)] != null)
            {
                mapConfig.surviveTimeLimit = ((int.Parse((string)props[GetMCPropertyName("gsv", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gbs", isSearchResult)] != null)
            {
                mapConfig.beatScore = ((int.Parse((string)props[GetMCPropertyName("gbs", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gde", isSearchResult)] != null)
            {
                mapConfig.defeatEnemies = ((int.Parse((string)props[GetMCPropertyName("gde", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gdb", isSearchResult)] != null)
            {
                mapConfig.defeatBosses = ((int.Parse((string)props[GetMCPropertyName("gdb", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gctf", isSearchResult)] != null)
            {
                mapConfig.canHostCTF = ((int.Parse((string)props[GetMCPropertyName("gctf", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gab", isSearchResult)] != null)
            {
                mapConfig.canHostAtmoBall = ((int.Parse((string)props[GetMCPropertyName("gab", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gco", isSearchResult)] != null)
            {
                mapConfig.canHostFreeCombat = ((int.Parse((string)props[GetMCPropertyName("gco", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gtc", isSearchResult)] != null)
            {
                mapConfig.canHostTeamCombat = ((int.Parse((string)props[GetMCPropertyName("gtc", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("gmmp1", isSearchResult)] != null)
            {
                // Player counts and times are stored exactly as parsed, with no range check.
                mapConfig.minCoopPlayers = int.Parse((string)props[GetMCPropertyName("gmmp1", isSearchResult)]);
            }

            if (props[GetMCPropertyName("gmmp2", isSearchResult)] != null)
            {
                mapConfig.maxCoopPlayers = int.Parse((string)props[GetMCPropertyName("gmmp2", isSearchResult)]);
            }

            if (props[GetMCPropertyName("gmcp1", isSearchResult)] != null)
            {
                mapConfig.minCompPlayers = int.Parse((string)props[GetMCPropertyName("gmcp1", isSearchResult)]);
            }

            if (props[GetMCPropertyName("gmcp2", isSearchResult)] != null)
            {
                mapConfig.maxCompPlayers = int.Parse((string)props[GetMCPropertyName("gmcp2", isSearchResult)]);
            }

            if (props[GetMCPropertyName("gmcdt", isSearchResult)] != null)
            {
                mapConfig.defaultCompTime = int.Parse((string)props[GetMCPropertyName("gmcdt", isSearchResult)]);
            }

            if (props[GetMCPropertyName("gmcff", isSearchResult)] != null)
            {
                mapConfig.friendLyFireEnabled = ((int.Parse((string)props[GetMCPropertyName("gmcff", isSearchResult)]) == 1) ? true : false);
            }

            if (props[GetMCPropertyName("ast", isSearchResult)] != null)
            {
                int astVal = 0;
                // Parsed into a local first, so a bad value leaves abilitiesState unchanged. A
                // number outside the enum's named values is still cast and stored, because C# enum
                // casts do not validate.
                if (int.TryParse((string)props[GetMCPropertyName("ast", isSearchResult)], out astVal))
                {
                    mapConfig.abilitiesState = (AbilitiesOptions.AbilitiesState)astVal;
                }
            }

            if (props[GetMCPropertyName("aal", isSearchResult)] != null)
            {
                string abeList = (string)props[GetMCPropertyName("aal", isSearchResult)];
                // Example: "3,,x,7" splits into "3", "x" and "7" because empty entries are
                // removed. "x" fails to parse and is skipped, giving the ids [3, 7].
                string[] aacIds = abeList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<long> idList = new List<long>();
                foreach (string s in aacIds)
                {
                    long id = 0;
                    if (long.TryParse(s, out id))
                    {
                        idList.Add(id);
                    }
                }
                // An empty or wholly non-numeric list keeps the previous allowedAbilities instead
                // of storing an empty array.
                if (idList.Count > 0)
                {
                    mapConfig.allowedAbilities = idList.ToArray();
                }
            }

            if (props[GetMCPropertyName("dcap", isSearchResult)] != null)
            {
                mapConfig.capacityPoints = FieldBase.ParseInt((string)props[GetMCPropertyName("dcap", isSearchResult)]);
            }

            // creation info
            if (props[GetMCPropertyName("dmic", isSearchResult)] != null)
            {
                mapConfig.mapItemsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dmic", isSearchResult)]);
            }

            if (props[GetMCPropertyName("denc", isSearchResult)] != null)
            {
                mapConfig.enemiesCount = FieldBase.ParseInt((string)props[GetMCPropertyName("denc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dpuc", isSearchResult)] != null)
            {
                mapConfig.powerUpsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dpuc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dcoc", isSearchResult)] != null)
            {
                mapConfig.collectablesCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dcoc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dtrc", isSearchResult)] != null)
            {
                mapConfig.treasuresCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dtrc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("damc", isSearchResult)] != null)
            {
                mapConfig.ammoCount = FieldBase.ParseInt((string)props[GetMCPropertyName("damc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dphc", isSearchResult)] != null)
            {
                mapConfig.physicItemsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dphc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("ddoc", isSearchResult)] != null)
            {
                mapConfig.doorsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("ddoc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dkec", isSearchResult)] != null)
            {
                mapConfig.keysCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dkec", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dgcc", isSearchResult)] != null)
            {
                mapConfig.gravityChangersCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dgcc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dmvc", isSearchResult)] != null)
            {
                mapConfig.movingPlatformsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dmvc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dsbc", isSearchResult)] != null)
            {
                mapConfig.skyboxesCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dsbc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dhzc", isSearchResult)] != null)
            {
                mapConfig.hazardsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dhzc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dmuc", isSearchResult)] != null)
            {
                mapConfig.musicItemsCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dmuc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dtmi", isSearchResult)] != null)
            {
                // Stored as the raw string, without parsing.
                mapConfig.topMapItem = (string)props[GetMCPropertyName("dtmi", isSearchResult)];
            }

            if (props[GetMCPropertyName("ddtm", isSearchResult)] != null)
            {
                // designTime and testTime are passed as out arguments, so FieldBase.TryParseFloat
                // decides what they hold, including when parsing fails.
                FieldBase.TryParseFloat((string)props[GetMCPropertyName("ddtm", isSearchResult)], out mapConfig.designTime);
            }

            if (props[GetMCPropertyName("dttm", isSearchResult)] != null)
            {
                FieldBase.TryParseFloat((string)props[GetMCPropertyName("dttm", isSearchResult)], out mapConfig.testTime);
            }

            if (props[GetMCPropertyName("dedc", isSearchResult)] != null)
            {
                mapConfig.editCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dedc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dtsc", isSearchResult)] != null)
            {
                mapConfig.testCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dtsc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dopc", isSearchResult)] != null)
            {
                mapConfig.operationCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dopc", isSearchResult)]);
            }

            if (props[GetMCPropertyName("dpoc", isSearchResult)] != null)
            {
                mapConfig.pasteOperationCount = FieldBase.ParseInt((string)props[GetMCPropertyName("dpoc", isSearchResult)]);
            }
        }
        else
        {
            // props == null, means using default values
            mapConfig.Reset();
        }
    }

    /// <summary>
    /// Maps a property name to its key: "gms" stays "gms" in a level-config reply and becomes
    /// "xgms" in a search result.
    /// </summary>
    private static string GetMCPropertyName(string name, bool isFromSearchResults)
    {
        return isFromSearchResults ? ("x" + name) : name;
    }
    #endregion
}
