/*
 * Each late frame, sets the image's inset to at least screen width by two thirds of screen height,
 * placed so x+width and y+height equal the screen size.
 */
using UnityEngine;

public class ImageTopRigthCrop : MonoBehaviour {
	public GUITexture image;
	private Rect Datarect;

	void LateUpdate () {
		Datarect.y = -Mathf.Max(image.texture.height, Screen.height * .666f) + Screen.height;
		Datarect.x = -Mathf.Max(image.texture.width, Screen.width) + Screen.width;
		Datarect.width = Mathf.Max(image.texture.width, Screen.width);
		Datarect.height = Mathf.Max(image.texture.height, Screen.height * .666f);
		
		image.pixelInset = Datarect;
	}
}
