/*
 * Draws a two-layer health bar above an object, a background line and a front line whose length
 * follows the Hitable's remaining hitpoints. Awake creates both line renderers from a prefab as
 * hidden children; Update decides visibility and eases a scale toward full or zero; LateUpdate,
 * through Refresh, rebuilds the line geometry and places the bar above the object facing the
 * camera. Show must be called again and again to keep the bar up, since it hides once SHOW_TIME
 * passes without a call.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/HealthBar")]
public class HealthBar : MonoBehaviourEx {

  public float offset;
  public GameObject lineRendererPrefab;

  public bool debugAlwaysShow = false;

  static float visibleProportionSpeed = 10f;

  static float HALF_LENGTH_BACK = 0.5f; // unit scale
  static float HALF_LENGTH_FRONT = 0.49f; // unit scale

  static float WIDTH_BACK = 0.2f;
  static float WIDTH_FRONT = 0.18f;
  static float BARS_SEPARATION_DEPTH = 0.001f;

  /// <summary>
  /// Ignored while disabled; each call restarts the SHOW_TIME window.
  /// </summary>
  public void Show() {
    if (isEnabled) {
      shouldBeVisible = true;
      lastShowTime = Map.WorldTime;
    }
  }

  public void Hide() {
    shouldBeVisible = false;
  }

  public void Enable() {
    isEnabled = true;
  }

  public void Disable() {
    isEnabled = false;
    Hide();
  }

  static float SHOW_TIME = 2f;
  static float SCALING_SPEED_SHOW = 14f;
  static float SCALING_SPEED_HIDE = 10f;

  GameObject lineFront;
  GameObject lineBack;
  LineRenderer lrFront;
  LineRenderer lrBack;

  Transform camTransform;

  float height;
  float lastShowTime = 0f;
  bool heighComputed = false;
  bool isVisible = false;
  bool isEnabled = true;
  bool shouldBeVisible = false;
  float currentScale = 0f;
  float visibleProportion = 0f;

  Hitable hitable;

  void Awake() {
    if (lineRendererPrefab == null) {
      DebugEx.LogError("HealthBar: Required public fields aren't set!");
      return;
    }

    // Line mesh
    lineFront = (GameObject) Instantiate(lineRendererPrefab, transform.position, transform.rotation);
    lineFront.transform.parent = transform;
    lineFront.renderer.sharedMaterial = Materials.HealthBarFront;
    lineFront.renderer.enabled = false;
    lrFront = lineFront.GetComponent<LineRenderer>();
    lrFront.useWorldSpace = false;

    // second line mesh behind the first one (backgound)
    lineBack = (GameObject) Instantiate(lineRendererPrefab, transform.position, transform.rotation);
    lineBack.transform.parent = transform;
    lineBack.renderer.sharedMaterial = Materials.HealthBarBack;
    lineBack.renderer.enabled = false;
    lrBack = lineBack.GetComponent<LineRenderer>();
    lrBack.useWorldSpace = false;

    isVisible = false;
  }


  void Start() {
    ComputeHeight();
    hitable = GetComponent<Hitable>();
  }

  void Update() {
    if (isVisible) {
      // The bar also hides once hitpoints reach zero or the map pauses.
      if (Map.WorldTime - lastShowTime > SHOW_TIME || (hitable && hitable.Hitpoints == 0f) || Map.IsPaused)
        Hide();
    }
    // Scale eases toward 1 when shown and enabled, else toward 0, growing faster than it shrinks.
    currentScale = Mathf.Lerp(currentScale, (shouldBeVisible && isEnabled) ? 1f : 0f, TimeEx.UpdateDeltaTime * (shouldBeVisible ? SCALING_SPEED_SHOW : SCALING_SPEED_HIDE));
    var oldVisible = isVisible;
    // Renderers switch only when the scale crosses 0.1, so a shrinking bar vanishes before
    // reaching zero.
    isVisible = currentScale > 0.1f;
    if (isVisible != oldVisible) {
      lineFront.renderer.enabled = isVisible;
      lineBack.renderer.enabled = isVisible;
    }
  }

  void LateUpdate() {
    Refresh();
  }

  public void Refresh() {
    if (!heighComputed)
      ComputeHeight();
    // Without a Hitable the bar shows full.
    var hitpoints = 100f;
    var startHitPoints = 100f;
    if (hitable) {
      hitpoints = hitable.Hitpoints;
      startHitPoints = hitable.StartHitPoints;
    }
    var vp = hitpoints / startHitPoints;
    // Eases the shown fraction toward the real one, so damage slides the bar down instead of
    // jumping.
    visibleProportion = Mathf.Lerp(visibleProportion, vp, Mathf.Clamp01(TimeEx.UpdateDeltaTime * visibleProportionSpeed));

    if (Camera.main && heighComputed && isVisible) {

      camTransform = Camera.main.transform;

      Vector3 vStart, vEnd;
      float length;
      float width;
      {
        length = HALF_LENGTH_BACK * currentScale;
        width = WIDTH_BACK * currentScale;
        vStart.x = -length;
        vStart.y = 0f;
        vStart.z = 0f;
        vEnd.x = length;
        vEnd.y = 0f;
        vEnd.z = 0f;
        lrBack.SetVertexCount(2);
        lrBack.SetWidth(width, width);
        lrBack.SetPosition(0, vStart);
        lrBack.SetPosition(1, vEnd);
      }
      {
        length = HALF_LENGTH_FRONT * currentScale;
        width = WIDTH_FRONT * currentScale;
        vStart.x = -length;
        vStart.y = 0f;
        // vStart.z still holds 0 from the background block, so the front line sits at -0.001 in z,
        // in front of the background.
        vStart.z -= BARS_SEPARATION_DEPTH;
        // Starts at the left edge and spans the health fraction; at full scale and 0.5 health it
        // runs from -0.49 to 0.
        vEnd.x = vStart.x + Mathf.Clamp01(visibleProportion) * length * 2f;
        vEnd.y = 0f;
        vEnd.z -= BARS_SEPARATION_DEPTH;
        lrFront.SetVertexCount(2);
        lrFront.SetWidth(width, width);
        lrFront.SetPosition(0, vStart);
        lrFront.SetPosition(1, vEnd);
      }

      // Up is taken as opposite the camera's gravity, so the bar stays above the object under any
      // gravity direction.
      var u = FollowCamera.UsedGravity.normalized;
      lineFront.transform.position = transform.position - u * height;
      FaceBillboard.Apply(lineFront.transform, BillboardType.copyCameraRotation);
      // Moves the bar 10% of the way toward the camera.
      lineFront.transform.position = Vector3.Lerp(lineFront.transform.position, camTransform.position, 0.1f);

      lineBack.transform.position = transform.position - u * height;
      FaceBillboard.Apply(lineBack.transform, BillboardType.copyCameraRotation);
      lineBack.transform.position = Vector3.Lerp(lineBack.transform.position, camTransform.position, 0.1f);

    }
    // Debug mode forces the bar on at full scale every frame.
    if (debugAlwaysShow) {
      Enable();
      Show();
      currentScale = 1f;
    }
  }

  void ComputeHeight() {
    var c = collider;
    if (c) {
			RaycastHit hit;
			float channelHeight = c.bounds.size.magnitude;
			// Casts down from a point above the pivot by the bounds diagonal, so the first hit
			// marks the collider's top; a 2-unit channel hit at 0.5 gives a height of 1.5 plus
			// offset.
			Ray ray = new Ray(transform.position+transform.up*channelHeight, -transform.up);
			// If nothing is hit, height stays unset and Refresh tries again next frame.
			if (c.Raycast(ray, out hit, channelHeight)) {
        height = channelHeight - hit.distance + offset;
        heighComputed = true;
			}
    }
  }

  public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
  }
}
