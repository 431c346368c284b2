// Stand-in for UnityEngine's GUIUtility: keyboard focus, GUI-to-screen points and the pivot helpers that change GUI.matrix.
namespace UnityEngine
{
	public class GUIUtility
	{
		public static int keyboardControl
		{
			get { return GUIFrame.s_KeyboardControl; }
			set { GUIFrame.s_KeyboardControl = value; if (value == 0) GUIFrame.s_FocusName = null; }
		}

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint) { return GUI.matrix.MultiplyPoint3x4(GUIFrame.ToScreen(guiPoint)); }

		public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
		{
			Vector2 v = GUIFrame.ToScreen(pivotPoint);
			GUI.matrix = Matrix4x4.TRS(v, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-v, Quaternion.identity, Vector3.one) * GUI.matrix;
		}
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
		{
			Vector2 v = GUIFrame.ToScreen(pivotPoint);
			GUI.matrix = Matrix4x4.TRS(v, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-v, Quaternion.identity, Vector3.one) * GUI.matrix;
		}
	}
}
