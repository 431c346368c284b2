// Stand-in for UnityEngine's GUILayoutOption: a fixed/min/max size or expand flag given to a GUILayout control.
namespace UnityEngine
{
	public sealed class GUILayoutOption
	{
		internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight }
		internal readonly Type type;
		internal readonly float value;

		internal GUILayoutOption(Type type, float value) { this.type = type; this.value = value; }
	}
}
