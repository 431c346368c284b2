// Stand-in for UnityEngine's GUIElement and GUITexture: screen-space image components; they keep what is set on them.
namespace UnityEngine
{
	public class GUIElement : Behaviour
	{
	}

	public sealed class GUITexture : GUIElement
	{
		public Texture texture { get; set; }
		public Rect pixelInset { get; set; }
	}
}
