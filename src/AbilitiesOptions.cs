/*
 * Turns an abilities setting into a '#'-separated string and back. The state's enum number comes
 * first. In Custom state only, each custom ability name follows.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

public class AbilitiesOptions
{
    public enum AbilitiesState{Off,On,Custom}
    public AbilitiesState currentState = AbilitiesState.On;
    public List<string> customAbilities = new List<string>();

    public override string ToString ()
    {
        StringBuilder sb = new StringBuilder();
        // The state is written as its enum number (Off 0, On 1, Custom 2), so Custom with
        // abilities a and b gives 2#a#b.
        sb.Append((int)currentState);
        if(currentState == AbilitiesState.Custom) {
            foreach(string customAbility in customAbilities) {
                sb.Append('#');
                sb.Append(customAbility);
            }
        }
        return sb.ToString();
    }


    public static AbilitiesOptions Parse(string toParse) {
        AbilitiesOptions ao = new AbilitiesOptions();
        string[] options = toParse.Split('#');
        if (options.Length == 0) {
            DebugEx.LogWarning("There was an error when parsing AbilitiesOptions.");
            return ao;
        }
        int _stateValue;
        // If the first field is not a number, the object is returned with its defaults: state On
        // and no custom abilities.
        if (!int.TryParse(options[0],out _stateValue)) {
            DebugEx.LogWarning("There was an error when parsing AbilitiesOptions (state)");
            return ao;
        }
        ao.currentState = (AbilitiesState)_stateValue;

        // Fields after the first are read as ability names only in Custom state. Otherwise they
        // are ignored, matching ToString.
        if (ao.currentState == AbilitiesState.Custom && options.Length > 1) {
            for (int idx = 1; idx < options.Length; idx++) {
                ao.customAbilities.Add(options[idx]);
            }
        }
        return ao;
    }
}
