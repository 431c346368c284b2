/*
 * Asks the hosting page's getToken function for a web token, passing the object name Web and
 * method AssertToken for the reply. AssertToken marks the token ready and stores the parsed
 * result.
 */
using UnityEngine;

public class Web : MonoBehaviour {
	
	static WebToken token;
	static bool tokenReady = false;
	
	public static bool TokenReady { get { return tokenReady; } }
	
	public static WebToken Token { get { return token; } }
	
	public static void RefreshToken() {
		tokenReady = false;
		
		// requests from web
		Application.ExternalCall( "getToken", "Web", "AssertToken", "UnityObject" );
	}
	
	public void AssertToken( string _token ) {
		tokenReady = true;
		// Parse can return null, so Token may be null while TokenReady is true.
		token = WebToken.Parse( _token );
	}
	
}
