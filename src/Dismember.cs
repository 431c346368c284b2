/*
 * Cuts a limb off a skinned character visually by building a detached copy of its meshes and
 * bones. Do rebuilds the bone chains of each active skinned mesh under a new object, and the bones
 * at and below the cut get copies of their colliders, rigidbodies and joints. DismemberPart
 * components then collapse the limb on the original and everything but the limb on the copy,
 * particles appear at both wounds, and the copy is destroyed after three seconds. CharacterDo
 * rolls for five fixed bones.
 */
using UnityEngine;
using System.Collections.Generic;


public class Dismember : MonoBehaviour {

	static string particles = "p_dismember";

	static Quaternion zToXRoot = Quaternion.Euler(0,270,0);
	static Quaternion zToXMember = Quaternion.Euler(0,90,0);

	public static bool Do(Transform root, string boneName){

		// A global switch; when it is off, nothing is cut.
		if (!DebugEx.Dismemberment){
			return false;
		}

		if (!root){
			DebugEx.LogError("root is null");
			return false;
		}

		Transform bone = root.FindInChildren(boneName);
		Transform memberRoot = null;

		if (!bone){
			DebugEx.LogError("Bone not found: "+boneName);
			return false;
		}

		// A bone that already carries DismemberPart was cut before, so each limb is cut at most
		// once.
		if (bone.GetComponent<DismemberPart>()){
			return false;
		}

		// The copy root takes root's transform so that copied bones keep the character's world
		// pose.
		GameObject dismember = new GameObject("dismember: "+root.name);
		dismember.transform.position = root.position;
		dismember.transform.rotation = root.rotation;
		dismember.transform.localScale = root.localScale;

		SkinnedMeshRenderer[] smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);

		Dictionary<Transform,Transform> newBonesBySource = new Dictionary<Transform, Transform>();

		foreach(SkinnedMeshRenderer smr in smrs){
			if (smr.enabled && smr.gameObject.active){
				GameObject go = new GameObject("skin: "+smr.name);
				go.transform.position = root.position;
				go.transform.rotation = root.rotation;
				go.transform.localScale = root.localScale;
				go.transform.parent = dismember.transform;
				SkinnedMeshRenderer newSmr = go.AddComponent<SkinnedMeshRenderer>();

				List<Transform> newBones = new List<Transform>();

				// A null entry keeps bone indices aligned with the mesh's bone weights.
				foreach(Transform bn in smr.bones){
					if (bn == null){
						newBones.Add(null);
						continue;
					}

					Transform bRoot = bn;
					List<Transform> path = new List<Transform>();
					// Builds the path from just below root down to bn, e.g. hips, spine, arm for
					// root > hips > spine > arm.
					while(bRoot != root && bRoot!=null){
						path.Insert(0,bRoot);
						bRoot = bRoot.parent;
					}

					// Reaching null means bn is not under root.
					if (bRoot == null){
						DebugEx.LogWarning("root not found for: "+bn.name,bn);
						continue;
					}

					Transform parent = dismember.transform;
					List<Transform> newPath = new List<Transform>();
					bool inMember=false;
					foreach(Transform bune in path){

						// Once the cut bone is reached, this and every deeper bone on the path
						// count as part of the limb.
						if (bune == bone){
							inMember=true;
						}

						// Copies are found by name under the current copy parent, so bones shared
						// by several meshes or paths are created once, and same-named siblings map
						// to one copy.
						Transform child = parent.Find(bune.name);
						if (child==null){
							GameObject newBone = new GameObject(bune.name);
							child = newBone.transform;
							child.position = bune.position;
							child.rotation = bune.rotation;
							child.localScale = bune.localScale;
							child.parent = parent;
							newBonesBySource[bune] = child;

							if (bune == bone){
								memberRoot = child;
							}

							if (inMember){
								CapsuleCollider cc = bune.GetComponent<CapsuleCollider>();
								if (cc){
									CapsuleCollider newCc = newBone.AddComponent<CapsuleCollider>();
									newCc.center = cc.center;
									newCc.direction = cc.direction;
									newCc.height = cc.height;
									newCc.radius = cc.radius;
									newCc.isTrigger = false;
									// The original collider turns into a trigger, leaving the
									// physical contact to the copy.
									cc.isTrigger = true;
								}

								SphereCollider sc = bune.GetComponent<SphereCollider>();
								if (sc){
									SphereCollider newSphere = newBone.AddComponent<SphereCollider>();
									newSphere.center = sc.center;
									newSphere.radius = sc.radius;
									newSphere.isTrigger = false;
									sc.isTrigger = true;
								}

								BoxCollider bc = bune.GetComponent<BoxCollider>();
								if (bc){
									BoxCollider newBox = newBone.AddComponent<BoxCollider>();
									newBox.center = bc.center;
									newBox.size = bc.size;
									newBox.isTrigger = false;
									bc.isTrigger = true;
								}

								Rigidbody rb = bune.rigidbody;
								if (rb){
									Rigidbody newRb = newBone.AddComponent<Rigidbody>();
									newRb.angularDrag = rb.angularDrag;
									newRb.angularVelocity = rb.angularVelocity;
									newRb.maxAngularVelocity = rb.maxAngularVelocity;
									newRb.collisionDetectionMode = rb.collisionDetectionMode;
									newRb.drag = rb.drag;
									newRb.freezeRotation = rb.freezeRotation;
									newRb.inertiaTensor = rb.inertiaTensor;
									newRb.inertiaTensorRotation = rb.inertiaTensorRotation;
									newRb.interpolation = rb.interpolation;
									newRb.isKinematic = rb.isKinematic;
									newRb.mass = rb.mass;
									newRb.sleepAngularVelocity = rb.sleepAngularVelocity;
									newRb.useConeFriction = rb.useConeFriction;
									newRb.velocity = rb.velocity;
									// The copy always uses gravity, whatever the source had, and
									// gets a Gravitable.
									newRb.useGravity = true;

									Gravitable.GetOrAdd(newRb.gameObject);
								}

								CharacterJoint cj = bune.GetComponent<CharacterJoint>();
								// Only joints whose connected body lies inside the limb are
								// copied; that body's copy must already be in newBonesBySource.
								if (cj && cj.connectedBody.transform.IsChildOf(bone)){
									CharacterJoint newCj = newBone.AddComponent<CharacterJoint>();
									newCj.anchor = cj.anchor;
									newCj.axis = cj.axis;
									newCj.breakForce = cj.breakForce;
									newCj.breakTorque = cj.breakTorque;
									newCj.connectedBody = newBonesBySource[cj.connectedBody.transform].rigidbody;
									newCj.highTwistLimit = cj.highTwistLimit;
									newCj.lowTwistLimit = cj.lowTwistLimit;
									newCj.rotationDrive = cj.rotationDrive;
									newCj.swing1Limit = cj.swing1Limit;
									newCj.swing2Limit = cj.swing2Limit;
									newCj.swingAxis = cj.swingAxis;
									newCj.targetAngularVelocity = cj.targetAngularVelocity;
									newCj.targetRotation = cj.targetRotation;
								}
							}
						}
						parent = child;
						newPath.Add(child);
					}

					// The last node on the copied path is the copy of bn itself.
					newBones.Add( newPath[newPath.Count-1] );
				}

				newSmr.bones = newBones.ToArray();
				// The new renderer shares the source mesh and materials and is driven by the
				// copied skeleton.
				newSmr.sharedMesh = smr.sharedMesh;
				newSmr.sharedMaterials = smr.sharedMaterials;
			}
		}


		// On the original, the cut bone collapses in place with no target, and its descendants
		// collapse onto it.
		Transform[] bune2 = bone.GetComponentsInChildren<Transform>(true);
		foreach(Transform bn in bune2){
			if (!bn.GetComponent<DismemberPart>()){
				DismemberPart dp = bn.gameObject.AddComponent<DismemberPart>();
				if (bn!=bone){
					dp.target = bone;
				}
			}
		}

		if (memberRoot){
			Transform memberParent = memberRoot.parent;
			if (memberParent){
				// memberRoot is detached while the copy is scanned, so only the non-limb copied
				// bones get parts targeting it; the rebuilt torso collapses onto the limb.
				memberRoot.parent=null;
				Transform[] bune3 = dismember.GetComponentsInChildren<Transform>(true);
				foreach(Transform bn in bune3){
					if (bn!=dismember.transform){
						DismemberPart dp = bn.gameObject.AddComponent<DismemberPart>();
						dp.target = memberRoot;
					}
				}
				memberRoot.parent = dismember.transform;
			}
		}


		GameObject particlesRoot = AtmoResources.Instantiate(particles,bone,true);
		// Yaw offsets of 270 and 90 degrees turn the two emitters 180 degrees apart, around bones
		// that start in the same orientation.
		particlesRoot.transform.localRotation = particlesRoot.transform.localRotation*zToXRoot;

		GameObject particlesMember = AtmoResources.Instantiate(particles,memberRoot,true);
		particlesMember.transform.localRotation = particlesMember.transform.localRotation*zToXMember;

		// The whole copy, including its particles, goes away after three seconds.
		TimedDestructor td = dismember.AddComponent<TimedDestructor>();
		td.timeToDestroy = 3;

		dismember.UpdateIsMine();

		Particles.Add(dismember);

		return true;
	}

	public static void CharacterDo(Transform root){
		string[] bones = new string[]{"master_Larm_1","master_Rarm_1","master_Rleg_1","master_Lleg_1","master_head"};
		foreach(string bone in bones){
			// Each bone rolls independently at 40%, so all five are kept with chance 0.6^5 ≈
			// 0.078.
			if (Random.value<0.4f){
				Do(root,bone);
			}
		}
	}
}
