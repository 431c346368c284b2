/*
 * Reads a property value through reflection, except on iPad. There, for a Rulebook object, it
 * looks the property name up in a fixed table of Rulebook static members and returns that member's
 * value. Any other property or object type on iPad is logged as an error and returns null. On
 * every other platform it calls PropertyInfo.GetValue as usual.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;

public class PropertyInfoEx
{
  static Dictionary<string, int> ho;

  /// <summary>
  /// On the iPad path, the index argument is ignored and obj is used only for its type check.
  /// </summary>
  static public object GetValue(PropertyInfo pi, object obj, object[] index)
  {
    if (Game.isIPad)
    {
      // The values come from static members, so every Rulebook instance gives the same result
      // here.
      if (obj is Rulebook)
      {
        // Names are matched exactly against pi.Name, case included; a Rulebook property with no
        // case here returns null on iPad, so adding one needs a new case.
        switch (pi.Name)
        {
          case "InitialTimer":
            return Rulebook.InitialTimer;
          case "InitialLives":
            return Rulebook.InitialLives;
          case "GravityForce":
            return Rulebook.GravityForce;
          case "ExtraLifeScore":
            return Rulebook.ExtraLifeScore;
          case "ExtraTimeScore":
            return Rulebook.ExtraTimeScore;
          case "JumpSpeed":
            return Rulebook.JumpSpeed;
          case "WalkSpeed":
            return Rulebook.WalkSpeed;
          case "RuleFindFinish":
            return Rulebook.RuleFindFinish;
          case "RuleSurviveGame":
            return Rulebook.RuleSurviveGame;
          case "RuleScoreGame":
            return Rulebook.RuleScoreGame;
          case "TargetScore":
            return Rulebook.TargetScore;
          case "RuleDefeatEnemies":
            return Rulebook.RuleDefeatEnemies;
          case "NumberOfEnemiesToDefeat":
            return Rulebook.NumberOfEnemiesToDefeat;
          case "RuleDefeatBosses":
            return Rulebook.RuleDefeatBosses;
          case "NumberOfBossesToDefeat":
            return Rulebook.NumberOfBossesToDefeat;
          case "MultiplierLivesLeft":
            return Rulebook.MultiplierLivesLeft;
          case "MultiplierTimeLeft":
            return Rulebook.MultiplierTimeLeft;
          case "MultiplierScore":
            return Rulebook.MultiplierScore;
          case "defaultSkybox":
            return Rulebook.defaultSkybox;
          case "previewFog":
            return Rulebook.previewFog;
          case "defaultMusic":
            return Rulebook.defaultMusic;
          case "EnemyScoreMult":
            return Rulebook.EnemyScoreMult;
          case "EnemyGivesPointsOnKillOnly":
            return Rulebook.EnemyGivesPointsOnKillOnly;
          case "showGizmos":
            return Rulebook.showGizmos;
          case "showTriggers":
            return Rulebook.showTriggers;

          case "playerScoreMultiplier":
            return Rulebook.playerScoreMultiplier;
          case "friendlyFireEnabled":
            return Rulebook.friendlyFireEnabled;
          case "canHostSolo":
            return Rulebook.canHostSolo;
          case "canHostCoOp":
            return Rulebook.canHostCoOp;
          case "minAmountPlayersCooperative":
            return Rulebook.minAmountPlayersCooperative;
          case "maxAmountPlayersCooperative":
            return Rulebook.maxAmountPlayersCooperative;

          case "canHostDeathMatch":
            return Rulebook.canHostDeathMatch;
          case "canHostTeamDeathMatch":
            return Rulebook.canHostTeamDeathMatch;
          case "targetFragScore":
            return Rulebook.targetFragScore;

          case "canHostCaptureTheFlag":
            return Rulebook.canHostCaptureTheFlag;
          case "targetCapturedFlag":
            return Rulebook.targetCapturedFlag;

          case "minAmountPlayersCompetitive":
            return Rulebook.minAmountPlayersCompetitive;
          case "maxAmountPlayersCompetitive":
            return Rulebook.maxAmountPlayersCompetitive;

          case "overrideInitialTimer":
            return Rulebook.overrideInitialTimer;
          case "overrideInitialLives":
            return Rulebook.overrideInitialLives;
          case "overrideEnemiesEnabled":
            return Rulebook.overrideEnemiesEnabled;
          case "overrideTargetFragScore":
            return Rulebook.overrideTargetFragScore;
          case "overrideTargetCapturedFlag":
            return Rulebook.overrideTargetCapturedFlag;

        }
      }

      // Reached for an unmatched name or a non-Rulebook object; the message is written to both the
      // Unity log and DebugEx before returning null.
      string message = "PropertyInfoEx.GetValue not defined for: " + pi.Name;
      UnityEngine.Debug.Log(message);
      DebugEx.LogError(message);
      return null;
    }

    // Uses plain reflection, passing obj and index through unchanged.
    return pi.GetValue(obj, index);
  }
}
