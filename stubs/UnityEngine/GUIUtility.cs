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

		public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
		{
			Vector2 p = GUIFrame.ToScreen(guiPoint);
			return GUI.matrix.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
		}

		public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { AroundPivot(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one); }
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) { AroundPivot(pivotPoint, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)); }

		static void AroundPivot(Vector2 pivotPoint, Quaternion rotation, Vector3 scale)
		{
			Vector2 p = GUIFrame.ToScreen(pivotPoint);
			Vector3 v = new Vector3(p.x, p.y, 0f);
			GUI.matrix = Matrix4x4.TRS(v, rotation, scale) * Matrix4x4.TRS(-v, Quaternion.identity, Vector3.one) * GUI.matrix;
		}
	}
}
