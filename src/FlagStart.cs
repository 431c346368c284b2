/*
 * Start flag with no behaviour beyond the base Flag.
 */
using UnityEngine;

public class FlagStart : Flag 
{
}
