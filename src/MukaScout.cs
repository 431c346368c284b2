/*
 * A Muka with no behaviour of its own.
 */
using UnityEngine;

public class MukaScout : Muka {

	
}
