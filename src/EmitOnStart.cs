/*
 * Calls Emit once at start: when onChildren is set, on every ParticleEmitter in this object and
 * its children, inactive ones included; otherwise only on this object's own emitter.
 */
using UnityEngine;

[AddComponentMenu("Effects/Emit On Start")]
public class EmitOnStart : MonoBehaviour
{
    public bool onChildren = true;

	void Start ()
    {
        if (onChildren) {
            foreach (ParticleEmitter pe in GetComponentsInChildren<ParticleEmitter>(true)) {
                if (pe) {
                    pe.Emit ();
                }
            }
        } else {
            ParticleEmitter pe = GetComponent<ParticleEmitter>();
            if (pe) {
                pe.Emit ();
            }
        }
    }
}
