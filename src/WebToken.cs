/*
 * Holds login settings from the web page, parsed from one string of eight fields split by {&}, and
 * copies them into the Request and Net settings.
 */
using System;
using UnityEngine;

public class WebToken {
	
	public string securityToken = string.Empty;
	public string serviceURL = string.Empty;
	public string betaKey = string.Empty;
	public string loginName = string.Empty;
	public long id = 0;
	public long levelId = 0;
	public long sessionId = 0;
	public int mode = 0;
	
	public override string ToString() {
		return string.Format( "securityToken: {0} serviceURL: {1} betaKey: {2} id: {3} levelId: {4} sessionId: {5} mode: {6} loginName: {7}", 
			securityToken, serviceURL, betaKey, id, levelId, sessionId, mode, loginName );
	}
	
	public static WebToken Parse( string token ) {
		WebToken r = new WebToken();
		
		string[] vals = token.Split( new string[] { "{&}" }, StringSplitOptions.None );
		
		DebugEx.Log("Token count: "+vals.Length);
		
		// Fields 0, 1, 2, 4, 5 and 6 must be non-empty, while field 3 (login name) and field 7
		// (beta key) may be empty. Any other shape returns null.
		if( vals.Length == 8 && vals[0].Length > 0 && vals[1].Length > 0 && vals[2].Length > 0 && vals[4].Length > 0 && vals[5].Length > 0 && vals[6].Length > 0 ) {
			
			// A security token of "0" leaves securityToken empty.
			if( vals[0] != "0" ) {
				r.securityToken = vals[0];
			}
			
			r.serviceURL = vals[1];
			
			r.betaKey = vals[7];
			
			// my id
			if( !long.TryParse( vals[2], out r.id ) ) {
				// Only the id must parse; a failed levelId, sessionId or mode parse leaves 0.
				return null;
			}
			
			r.loginName = vals[3];
			
			// Field 5 is the level id and field 4 the session id, the reverse of their order in
			// the string.
			long.TryParse( vals[5], out r.levelId );
			long.TryParse( vals[4], out r.sessionId );
			int.TryParse( vals[6], out r.mode );
			
		} else {
			return null;
		}
		
		return r;
	}
	
	public void SetNetVariables() {
		// Empty values keep whatever Request already holds.
		if(!string.IsNullOrEmpty(securityToken)) Request.SecurityToken = securityToken;
		if(!string.IsNullOrEmpty(serviceURL)) Request.ServiceURL = serviceURL;
		if(!string.IsNullOrEmpty(betaKey)) Request.BetaKey = betaKey;
		
		if(id == 0) {
			Net.LoginId = -1;
		} else {
			Net.LoginId = id;
		}
		
		// A level id wins over a session id. With a level id, a mode from 1 to 5 is used,
		// otherwise 1; for example, levelId 7 with mode 6 gives LoginCreateMode 1. With neither
		// id, a positive mode is set alone.
		if(levelId > 0) {
			Net.LoginSession.levelId = levelId;
			if(mode > 0 && mode <= 5) {
				Net.LoginCreateMode = mode;
			} else {
				Net.LoginCreateMode = 1; // detta är bara på alla för att det kan bli fel i nästa steg annars (om mode = 6 tex)
			}
		} else if(sessionId > 0) {
			Net.LoginSession.sessionId = sessionId;
		} else if(mode > 0) {
			Net.LoginCreateMode = mode;
		}
	}
}
