/*
 * Stores two separate offer lists filled in the inspector, with no logic of its own.
 */
using UnityEngine;
using System.Collections.Generic;

public class OffersList : MonoBehaviour {
	public List<OfferInfo> offersMSA = new List<OfferInfo>();
	public List<OfferInfo> offersBeta = new List<OfferInfo>();
}
