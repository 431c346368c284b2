/*
 * Pairs an id with the hash of a value's ToString text, taken at construction.
 */
using UnityEngine;

public struct Watch
{
	public int id;
	public int hash;
	
	public Watch(object value, int id) {
        this.id = id;
		hash = value.ToString().GetHashCode();
	}
}
