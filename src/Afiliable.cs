/*
 * Tracks which team a game object belongs to through a networked team instance, answers
 * friend-or-foe questions between objects, and syncs the team and a human-control flag over the
 * network. TeamId resolves view IDs into the teamNI reference and raises TeamChanged when a new
 * team is found. The serializer routes incoming team changes through TeamId, so listeners hear
 * about them.
 */
using UnityEngine;


[AddComponentMenu("AtmoGameplay/Afiliable")]
public class Afiliable : MonoBehaviourEx {

	public NetInstance teamNI;
	public bool isControlledByHuman = false;

	public event OnTeamChanged TeamChanged;


	public Team Team {
		
		get { return teamNI != null ? teamNI.GetComponentInChildren<Team>() : null; }
	}
	
	public string TeamName {
		
		get { var t = teamNI == null ? null : teamNI.GetComponentInChildren<Team>(); return t != null ? t.teamName : string.Empty; }
	}

	public NetworkViewIDEx TeamId {

		get { return teamNI != null ? teamNI.viewID : NetworkViewIDEx.unassigned; }

		set {

			// Clearing to unassigned drops the team without raising TeamChanged.
			if( value == NetworkViewIDEx.unassigned ) {

				teamNI = null;
			}
			else if( teamNI == null || teamNI.viewID != value ) {

				var ni = NetInstance.Find( value );
				// An ID that NetInstance.Find cannot resolve leaves the current team and raises
				// nothing.
				if( ni ) {
					teamNI = ni;
					if( TeamChanged != null )
						TeamChanged();
				}
			}
		}
	}


	void Awake() { Net.EnsureObserverdByReliable( this ); }
	
	public bool IsFriendly(GameObject go) {
		
		if(go == null) return false;
		
		Afiliable a = go.GetComponent<Afiliable>();
		if(a == null) return false;
		
		return IsFriendly( a );
	}
	
	public bool IsFriendly(Afiliable a) {
		
		if(gameObject == a.gameObject) return true; // Allways friendlie with myself
		
		// With no team an object is friendly only with itself, so two teamless objects are not
		// friends.
		if(teamNI == null) return false;
		return teamNI == a.teamNI;
	}
	
	public static bool AreFriendly(GameObject go1, GameObject go2) {
		if(go1 == null) return false;
		
		Afiliable a = go1.GetComponent<Afiliable>();
		if(a == null) return false;
		
		// Only go1 needs an Afiliable here; go2 is checked inside IsFriendly(GameObject).
		return a.IsFriendly(go2);
	}

	public override void OnSerializeNetworkViewEx( BitStreamEx stream, NetworkMessageInfoEx info ) {

		stream.Serialize( ref isControlledByHuman );

		var ti = teamNI;

		stream.Serialize( ref teamNI );

		// When reading, Serialize overwrites teamNI. If the value changed, the old one is put back
		// and the received one is applied through TeamId, so the lookup and TeamChanged run as for
		// any other change.
		if( ti != teamNI ) {

			var received = teamNI;
			teamNI = ti;
			TeamId = received ? received.viewID : NetworkViewIDEx.unassigned;
		}
	}
}
