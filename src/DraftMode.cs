/*
 * Source of drafts: local, which is the default 0, or online.
 */
using UnityEngine;


public enum DraftMode
{
	LocalDrafts,
	OnlineDrafts,
}
