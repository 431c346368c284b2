/*
 * Three collider callbacks: two return a bool for a contact point or a GameObject, and one reports
 * a GameObject.
 */
using UnityEngine;


public delegate bool HitterColliderContactHandler (ContactPoint contact);
public delegate bool HitterColliderHitableHandler (GameObject go);
public delegate void HitterColliderReportHandler (GameObject go);
