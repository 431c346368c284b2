/*
 * Alien is an Enemy subtype that adds no members of its own.
 */
using UnityEngine;

public class Alien : Enemy 
{
}
