/*
 * Creates a copy of TextGO under the object and shows a name on every TextMesh in that copy.
 * ComputeHeight casts a ray down onto the object's own collider to find its top, and Update keeps
 * the label there plus offset while it is rendered. SetVisible switches the label's renderers,
 * SetColor fades alpha toward targetAlpha and picks a shader, and OnSerializeNetworkViewEx carries
 * the name over the network. Awake returns early when TextGO is null, leaving nickMesh unset.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/Nick")]
public class Nick : MonoBehaviourEx
{
    public GameObject TextGO;
    public float offset;

    /// <summary>
    /// Falls back to this object's own transform when no label was created.
    /// </summary>
    public Transform Transform
    {
        get
        {
            if (nickMesh)
                return nickMesh.transform;
            else
                return transform; // avoids null reference exceptions: we fly towards the parent in this case
        }
    }
    TextMesh nickMesh;
    string nickName;
    /// <summary>
    /// The setter writes the same string to every TextMesh under the label, including inactive
    /// ones.
    /// </summary>
    public string Text
    {
        get
        {
            return nickName;
        }
        set
        {
            foreach (TextMesh tm in nickMesh.GetComponentsInChildren<TextMesh>(true))
            {
                tm.text = value;
            }
            nickName = value;
        }
    }

    float height;
    bool heighComputed = false;

    /// <summary>
    /// Reading reports whether the main label renderer is on, but setting only changes the fade
    /// target used by SetColor.
    /// </summary>
    public bool Visible
    {
        get
        {
            return nickMesh && nickMesh.renderer.enabled;
        }
        set
        {
            targetAlpha = value ? 1.0f : 0.0f;
        }
    }

    /// <summary>
    /// Starts true so the first SetVisible(true) changes nothing and the first false hides the
    /// label.
    /// </summary>
    bool lastVisibleValue = true;
    public bool startHidden = false;
    public bool synchronize = false;
    public float targetAlpha;

    private void Awake()
    {
        if (TextGO == null)
        {
            DebugEx.LogError("TextGO is null"); // thatis how we always make sure using Layout
            return;
        }

        GameObject instanceTextGO = (GameObject)Instantiate(TextGO, transform.position, transform.rotation);
        instanceTextGO.transform.parent = transform;
        nickMesh = instanceTextGO.GetComponent<TextMesh>(); // text on top (clan tag / name)

        // Starts every label fully transparent; SetColor later fades them toward targetAlpha.
        if (startHidden)
            foreach (TextMesh tm in nickMesh.GetComponentsInChildren<TextMesh>(true))
                tm.renderer.material.color = new Color(0, 0, 0, 0);

        if (synchronize)
            Net.EnsureObserverdByReliable(this);
    }

    void Start()
    {
        ComputeHeight();
    }

    void Update()
    {
        // Hides the label while a screenshot is taken; SetVisible only acts on a change.
        SetVisible(!Customizer.TakingScreenshot);

        // not done on awake because it CAN render the collider somewhere in between the two cylinders
        if (!heighComputed)
        {
            // Retried every frame until it succeeds, which requires a collider and a set name.
            ComputeHeight();
        }

        if (heighComputed)
            if (nickMesh)
                if (nickMesh.renderer.enabled)
                    if (collider)
                        nickMesh.transform.position = transform.position + transform.up * height;
    }

    public void ComputeHeight()
    {
        if (collider)
        {
            // Waits for a name, so the height is only measured once Text or serialization has
            // provided one.
            if (!string.IsNullOrEmpty(nickName))
            {
                float height = collider.bounds.size.magnitude;
                RaycastHit rch;
                if (collider.Raycast(new Ray(transform.position + transform.up * height, -transform.up), out rch, height))
                {
                    // The ray starts the bounds diagonal above the origin and points down, so the
                    // hit lies that length minus its distance above the origin: a length of 3 and
                    // a hit at 1.2 gives 1.8 plus offset.
                    this.height = height - rch.distance + offset;
                    heighComputed = true;
                }
            }
        }
    }

    public void SetVisible(bool value)
    {
        // Only acts when the value changes, so calling it every frame is cheap.
        if (value != lastVisibleValue)
        {
            // hide full tree
            foreach (TextMesh tm in nickMesh.GetComponentsInChildren<TextMesh>(true))
                tm.renderer.enabled = value;
            lastVisibleValue = value;
        }
    }

    public void SetColor(Color color, bool visibleTroughWalls)
    {
        if (nickMesh)
        {
            // Moves from the current alpha toward targetAlpha at a rate of five times the frame
            // time, so it needs repeated calls to finish the fade.
            float alpha = Mathf.Lerp(nickMesh.renderer.material.color.a, targetAlpha, TimeEx.UpdateDeltaTime * 5);
            foreach (TextMesh h in nickMesh.GetComponentsInChildren<TextMesh>(true))
            {
                // The main label gets the given colour; the other text meshes are black, and all
                // share the same alpha.
                Color c = h == nickMesh ?
                    color :
                    Color.black;
                c.a = alpha;

                // Chooses the shader by whether the label should show through walls; only the
                // other branch also sets _Emission.
                if (visibleTroughWalls)
                {
                    h.renderer.material.shader = Shader.Find("GUI/Text Shader");
                    h.renderer.material.color = c;
                }
                else
                {
                    h.renderer.material.shader = Shader.Find("Transparent/VertexLit");
                    h.renderer.material.color = c;
                    h.renderer.material.SetColor("_Emission", c);
                }
            }
        }
    }
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        // Replaces a null name with an empty string before it goes to the stream.
        if (nickName == null)
            nickName = string.Empty;
        stream.Serialize(ref nickName);

        // This updates the text of all the labels
        foreach (TextMesh h in nickMesh.GetComponentsInChildren<TextMesh>(true))
            h.text = nickName;
    }
}
