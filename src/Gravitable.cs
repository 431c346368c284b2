/*
 * Applies a per-object gravity to a rigidbody in place of the engine's built-in gravity, switching
 * from the shared global vector to a local one when other code asks for it or when the object
 * touches a qualifying surface. Requests and contact normals collect during the frame in next*
 * fields, and Update turns them into a local gravity plus a countdown, after which UsedGravity
 * blends back to global. FixedUpdate reads UsedGravity each physics step and adds it as
 * acceleration. StaticUpdate has to be called to copy Physics.gravity into the shared global
 * value, which otherwise stays zero.
 */
using UnityEngine;
using System;

public class Gravitable : MonoBehaviourEx, OnStayReportable {

  /// <summary>
  /// Over the last 0.15 s of the local-gravity countdown, UsedGravity blends from local back to
  /// global.
  /// </summary>
  static float LOCAL_GRAVITY_MERGE_TIME = 0.15f;
  /// <summary>
  /// Each new local gravity or fresh contact resets the countdown to this, so local gravity holds
  /// fully for 0.25 s before blending.
  /// </summary>
  static float LOCAL_GRAVITY_TOTAL_TIME = 0.4f;

  /// <summary>
  /// Shared by every instance and refreshed only by StaticUpdate.
  /// </summary>
  static Vector3 globalGravity = Vector3.zero;
  static float globalGravityMagnitude = 0f;

  /// <summary>
  /// When set, UsedGravity returns the parent's value and this object's own local state is ignored.
  /// </summary>
  public Gravitable parent;

  public bool useGravity = true;
  public bool UseGravity { get { return useGravity; } }
  float useLocalGravityTimeLeft = 0f;
  Vector3 nextLocalGravity = Vector3.zero;
  /// <summary>
  /// Reset to zero each Update, so a request with a negative priority is never accepted.
  /// </summary>
  float nextLocalGravityPriority;
  Vector3 localGravity = Vector3.zero;

  public Vector3 UsedGravity {
    get {
      if (parent)
        return parent.UsedGravity;
      if (useLocalGravityTimeLeft <= 0f)
        return globalGravity;
      if (useLocalGravityTimeLeft > LOCAL_GRAVITY_MERGE_TIME)
        return localGravity;
      // Example: with 0.075 s left, t is 0.5, giving an even mix of global and local gravity.
      float t = Mathf.Clamp01(useLocalGravityTimeLeft / LOCAL_GRAVITY_MERGE_TIME);
      var g = globalGravity * (1f-t) + localGravity * t;
      // If MathfEx.SanityCheck rejects the blend, Vector3.one is used instead.
      if (!MathfEx.SanityCheck(ref g, "UsedGravity.g"))
        g = Vector3.one;
      // Opposing global and local vectors can cancel out, so a tiny pull along local down keeps
      // the result non-zero.
      if (g.sqrMagnitude < 0.0001f) {
        DebugEx.LogError("Intercepted zero UsedGravity on: " + name);
        g = -transform.up * 0.001f;
      }
      return g;
    }
  }

  /// <summary>
  /// The highest priority in a frame wins and ties go to the latest call; a zero vector counts as
  /// no request when Update reads it.
  /// </summary>
  public void SetLocalGravity(Vector3 g, float priority) {
    if (priority < nextLocalGravityPriority)
      return;
    nextLocalGravityPriority = priority;
    nextLocalGravity = g;
  }

  public static Gravitable GetOrAdd(GameObject go) {
    var gt = go.GetComponent<Gravitable>();
    if (gt == null) {
      // The rigidbody's flag is read before adding the component, because the new component's
      // Awake switches the rigidbody's own gravity off.
      var rb = go.rigidbody;
      var useGravity = rb && rb.useGravity;
      gt = go.AddComponent<Gravitable>();
      gt.useGravity = useGravity;
    }
    return gt;
  }

  public static void SetGravity(GameObject go, bool value) {
    var gt = go.GetComponent<Gravitable>();
    if (gt)
      gt.useGravity = value;
    else {
      var rb = go.rigidbody;
      if (rb)
        rb.useGravity = value;
    }
  }

  public static Vector3 GetUsedGravity(GameObject go) {
    var gt = go.GetComponent<Gravitable>();
    if (gt)
      return gt.UsedGravity;
    // Without a Gravitable, falls back to the Soul's last gravity, then to the engine gravity.
    var s = go.GetComponent<Soul>();
    if (s)
      return s.LastGravityUsed;
    return Physics.gravity;
  }

  public static bool UsesGravity(GameObject go) {
    var gt = go.GetComponent<Gravitable>();
    if (gt)
      return gt.UseGravity;
    var rb = go.rigidbody;
    if (rb)
      return rb.useGravity;
    return false;
  }

  Vector3 nextContactNormal = Vector3.zero;
  Vector3 contactNormal = Vector3.zero;
  float contactNormalTime;

  public float maxGravity;
  float fadeInStart = 0f;
  float fadeInLength = 0f;

  bool hasStayReporter = false;
  float lastCollisionHandleTime = 0f;

  Rigidbody rb;

  public bool sticky;

  void Awake() {
    rb = rigidbody;
    // Built-in gravity is turned off so only the force added in FixedUpdate acts.
    if (rb)
      rb.useGravity = false;
    OnStayReporter.EnsureOn(this, false);
  }

  void Restore() {
    OnStayReporter.EnsureOn(this, false);
    hasStayReporter = false;
  }

  public override void OnInstantiate(bool mine) {
    base.OnInstantiate(mine);
    if (!isMine)
      useGravity = false;
  }

  void Update() {

    var oldHasStayReporter = hasStayReporter;
    if (hasStayReporter) {
      // While paused the timer is kept fresh so stay reporting stays on; otherwise it lasts 0.1 s
      // of real time after the last handled collision.
      if (Map.IsPaused)
        lastCollisionHandleTime = Time.realtimeSinceStartup;
    }
    hasStayReporter = Time.realtimeSinceStartup < lastCollisionHandleTime + 0.1f;
    if (hasStayReporter != oldHasStayReporter)
      OnStayReporter.EnsureOn(this, hasStayReporter);

    var gravityMagnitude = globalGravityMagnitude;
    // A request replaces the local vector and sets the magnitude used for contact gravity below;
    // otherwise the global magnitude is used.
    if (nextLocalGravity != Vector3.zero) {
      localGravity = nextLocalGravity;
      useLocalGravityTimeLeft = LOCAL_GRAVITY_TOTAL_TIME;
      gravityMagnitude = localGravity.magnitude;
    }
    // Cleared every frame, so a caller must repeat SetLocalGravity each frame to keep local
    // gravity alive.
    nextLocalGravity = Vector3.zero;
    nextLocalGravityPriority = 0f;

    if (nextContactNormal != Vector3.zero) {
      if (contactNormal == Vector3.zero)
        contactNormal = nextContactNormal;
      else
        contactNormal = (contactNormal * 0.8f + nextContactNormal * 0.2f).normalized;
      nextContactNormal = Vector3.zero;
      // A contact keeps steering gravity for 0.1 s after the last one reported.
      contactNormalTime = Time.time + 0.1f;
    }
    if (contactNormal != Vector3.zero) {
      if (Time.time < contactNormalTime) {
        // Gravity points into the surface, pulling the object toward what it touches.
        localGravity = -contactNormal * gravityMagnitude;
        useLocalGravityTimeLeft = LOCAL_GRAVITY_TOTAL_TIME;
      } else
        contactNormal = Vector3.zero;
    }

    if (useLocalGravityTimeLeft > 0f)
      useLocalGravityTimeLeft = Mathf.Max(useLocalGravityTimeLeft - Time.deltaTime, 0f);

    // The area stays current for 6 frames after the last Set2DArea call, then is dropped.
    if (next2DArea) {
      current2DArea = next2DArea;
      current2DAreaFramesLeft = 6;
    }
    next2DArea = null;
    next2DAreaPriority = 0f;

    if (current2DAreaFramesLeft > 0) {
      current2DAreaFramesLeft--;
      if (current2DAreaFramesLeft == 0) {
        current2DArea = null;
      }
    }

    if (current2DArea)
      current2DArea.ApplyOn(rb);
  }

  ForceArea current2DArea;
  public ForceArea Current2DArea {
    get { return current2DArea; }
  }

  public Transform CurrentInputAxis {
    get { return current2DArea && current2DArea.affectInput ? current2DArea.transform : null; }
  }

  void FixedUpdate() {
    if (useGravity && rb) {
      var g = UsedGravity;
      // Fades linearly from zero; with a zero length the condition is false, so no division by
      // zero happens.
      if (Time.time < fadeInStart + fadeInLength) {
        var t = (Time.time - fadeInStart) / fadeInLength;
        g *= t;
      }
      // Zero means no cap.
      if (maxGravity != 0f) {
        var gm = g.magnitude;
        if (gm > maxGravity)
          g = g.normalized * maxGravity;
      }
      // Acceleration mode integrates over the physics step, so g is applied as is.
      rb.AddForce(g, ForceMode.Acceleration);
    }
  }

  public static void StaticUpdate() {
    globalGravity = Physics.gravity;
    globalGravityMagnitude = globalGravity.magnitude;
  }

  public void FadeIn(float length) {
    fadeInStart = Time.time;
    fadeInLength = length;
  }

  void OnCollisionEnter(Collision collision) {
    // Entering contact switches on stay reporting through Update; the stay reports then supply the
    // contact normals.
    if (useGravity && CanHandle(collision.collider)) {
      lastCollisionHandleTime = Time.realtimeSinceStartup;
    }
  }

  public void OnCollisionStayReport(Collision collision) {
    if (useGravity && CanHandle(collision.collider)) {
      lastCollisionHandleTime = Time.realtimeSinceStartup;
      foreach (var cp in collision.contacts)
        SetNextLocalGravityContactNormal(cp.normal);
    }
  }

  bool CanHandle(Collider c) {
    if (sticky)
      return true;
    var r = c.renderer;
    // Without sticky, only colliders whose renderer material is tagged gravity in MaterialRegister
    // count.
    return r && MaterialRegister.GetTagData(r.sharedMaterial).tag == MaterialTag.gravity;
  }

  public void HandleContact(Vector3 contactNormal, Material contactMaterial) {
    if (sticky || MaterialRegister.GetTagData(contactMaterial).tag == MaterialTag.gravity)
      SetNextLocalGravityContactNormal(contactNormal);
  }

  void SetNextLocalGravityContactNormal(Vector3 cn) {
    // Normals in one frame are averaged pairwise, so later ones weigh more; three normals get
    // weights 0.25, 0.25 and 0.5.
    if (nextContactNormal == Vector3.zero)
      nextContactNormal = cn;
    else
      nextContactNormal = (nextContactNormal + cn) * 0.5f;
  }


  float next2DAreaPriority = 0f;
  ForceArea next2DArea;
  int current2DAreaFramesLeft = 0;
  /// <summary>
  /// Same priority rule as SetLocalGravity, with the pending area cleared each Update.
  /// </summary>
  public void Set2DArea(ForceArea area, float priority) {
    if (priority < next2DAreaPriority)
      return;
    next2DAreaPriority = priority;
    next2DArea = area;
  }


  /// <summary>
  /// Only the owning instance applies pushes; the text before the first '#' is parsed as a Vector3
  /// and added as an instant velocity change, and parse errors are logged, not thrown.
  /// </summary>
  public void Push(Net.RemoteData rd) {
    if (!isMine)
      return;
    if (!rb)
      return;
    try {
      var s = rd.data.Split('#');
      var f = FieldBase.ParseVector3(s[0]);
      rb.AddForce(f, ForceMode.VelocityChange);
    } catch(Exception e) {
      DebugEx.LogError("Exception on Push: " + rd.data + " e: " + e, this);
    }
  }
}
