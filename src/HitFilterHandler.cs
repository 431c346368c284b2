/*
 * Hit filter that returns a bool and can edit the hit info and the block and damage-effect flags
 * through its ref parameters.
 */
using UnityEngine;


public delegate bool HitFilterHandler (ref HitSourceInfo info, ref bool block, ref bool doDamageEffects);
