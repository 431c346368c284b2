/*
 * Moves its object forward at two units per second of frame time.
 */
using UnityEngine;

public class Debug2: MonoBehaviour
{
    public void Update()
    {
        transform.position += transform.forward * Time.deltaTime * 2;
    }
}
