// Stand-in for UnityEngine's AnimationCurve: src only holds curves as inspector fields and never evaluates them.
using System;

namespace UnityEngine
{
	[Serializable]
	public class AnimationCurve
	{
	}
}
