using UnityEngine;

/// <summary>
/// This MonoBehaviour will constantly rotate the transform of the game object it is attached to.
/// </summary>
public class AutoRotateTransform : MonoBehaviour {
    /// <summary>
    /// Controls how fast the object rotates around the y-axis
    /// </summary>
    public float speed = 1.0f;

    /// <summary>
    /// Calculate new rotation every update by increasing the y rotation. 
    /// </summary>
    void Update()
    {
        // Right-multiplying turns about the object's own y-axis; speed is degrees per second, so
        // 90 makes a quarter turn each second.
        transform.rotation *= Quaternion.Euler(0, Time.deltaTime * speed, 0);
    }
}
