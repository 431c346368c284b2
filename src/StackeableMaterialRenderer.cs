/*
 * Manages a renderer's material list as a base set plus extra materials stacked by order. Awake
 * fills empty slots with a transparent material. The first Revert or StackMaterial call snapshots
 * the shared materials as the originals. Revert restores that snapshot and runs before
 * customization. StackMaterial either overwrites the main or stackable slot, or inserts a new
 * material sorted by order and copies the stackable submesh for it. When the debug skip flag is
 * set, all of this does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Char/StackeableMaterialRenderer")]
public class StackeableMaterialRenderer: MonoBehaviour
{
	public int mainMaterialIndex;
	public int stackableMaterialIndex;
	
	Material[] originalMaterials;
	/// <summary>
	/// Kept parallel to the renderer's materials; base slots stay at order 0.
	/// </summary>
	int[] orders;

	void Awake()
	{
		if( DebugEx.Instance != null && DebugEx.Instance.debugSkipStackeableMaterialRenderer )
			return;
		
		Renderer renderer = this.renderer;
		
		Material[] mats = renderer.sharedMaterials;
		Material[] newMats = new Material[mats.Length];
		for(int i=0;i<newMats.Length;++i)
			newMats[i] = mats[i] == null ? Materials.TransparentMaterial : mats[i];
		renderer.sharedMaterials = newMats;
	}
	

	void EnsureOriginals()
	{
		// The snapshot is taken only once, so stacked materials never become part of the
		// originals.
		if(originalMaterials == null) {
			originalMaterials = renderer.sharedMaterials;
			orders = new int[originalMaterials.Length];
		} 
	}
	
	void OnPreCustomized(Customizer c)
	{
		Revert();
	}

	public void Revert() 
	{
		if( DebugEx.Instance != null && DebugEx.Instance.debugSkipStackeableMaterialRenderer )
			return;
			
		if( !renderer ) {
			DebugEx.LogError ("Trying to revert materials on a null Renderer", this);
			return;
		}			
		
		EnsureOriginals ();
	
		renderer.sharedMaterials = originalMaterials;
		// Orders are rebuilt to match the restored length, dropping all stacked entries.
		orders = new int[originalMaterials.Length];
	}
	
	public void StackMaterial(Material newMaterial, int order)
	{
		if( DebugEx.Instance != null && DebugEx.Instance.debugSkipStackeableMaterialRenderer )
			return;
		
		Renderer renderer = this.renderer;
		if( !renderer ) {
			DebugEx.LogError ("Trying to stack a material on a null Renderer", this);
			return;
		}

		EnsureOriginals ();
		
		// Non-positive orders only overwrite a slot in a copy of the array; the material count
		// never grows.
		if(order<=0) {
			// Replace main or stackable

			Material[] srcMats = renderer.sharedMaterials;
			Material[] mats = new Material[renderer.sharedMaterials.Length]; 
			for(int i=0;i<mats.Length;++i)
				mats[i] = srcMats[i];
			
			if(mats.Length>0) {
				// Replace main material always by order<0 (bitches)
			
				if(order<0) {
					if(mainMaterialIndex>=0 && mainMaterialIndex<mats.Length)
						mats[mainMaterialIndex] = newMaterial;
					else {
						CharItem charItem = (CharItem)this.gameObject.FindInParents (typeof(CharItem));
						DebugEx.LogWarning ("Main Material Index out of range in: "+(charItem!=null?charItem.name:"?"));
					}
				}
				
				// Replace stackable material by order==0 (protectors)
				
				if(order==0) {
					if(stackableMaterialIndex>=0 && stackableMaterialIndex<mats.Length)
						mats[stackableMaterialIndex] = newMaterial;
					else {
						CharItem charItem = (CharItem)this.gameObject.FindInParents (typeof(CharItem));
						DebugEx.LogWarning ("Stackable Material Index out of range in: "+(charItem!=null?charItem.name:"?"));
					}
				}
			}
			
			renderer.sharedMaterials = mats;
			
		} else {
			// Stack new material
			
			int[] newOrders = new int[orders.Length+1];
			
			Material[] srcMats = renderer.sharedMaterials;
			Material[] mats = new Material[srcMats.Length+1]; 

			for(int i=0;i<srcMats.Length;++i) {
				mats[i] = srcMats[i];
				newOrders[i] = orders[i];
			}
				
			mats[mats.Length-1] = newMaterial;
			newOrders[newOrders.Length-1] = order;

			// Insertion step that moves the new entry left past strictly larger orders, so orders
			// [0,0,5] plus 3 become [0,0,3,5]. Equal orders keep the order in which they were
			// added.
			for(int i=mats.Length-1;i>0 && (newOrders[i]<newOrders[i-1]);--i) {
				Material tmpMat = mats[i];
				mats[i] = mats[i-1];
				mats[i-1] = tmpMat;
				
				int tmpOrder = newOrders[i];
				newOrders[i] = newOrders[i-1];
				newOrders[i-1] = tmpOrder;
			}
					
			renderer.sharedMaterials = mats;
			orders = newOrders;

			// The stackable submesh's triangles are copied into a new last submesh, giving the
			// extra material slot geometry to draw.
			SkinnedMeshRenderer skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
			if( skinnedMeshRenderer ) {
				if( skinnedMeshRenderer.sharedMesh ) {
					// When the stackable index is not below the submesh count, the mesh is left
					// unchanged.
					if( stackableMaterialIndex<skinnedMeshRenderer.sharedMesh.subMeshCount ) {
						int[] triangles = skinnedMeshRenderer.sharedMesh.GetTriangles(stackableMaterialIndex);
						skinnedMeshRenderer.sharedMesh.subMeshCount = mats.Length;
						skinnedMeshRenderer.sharedMesh.SetTriangles(triangles, mats.Length-1);
					}
				} else {
					DebugEx.LogWarning("SkinnedMeshRenderer does not have a sharedMesh", skinnedMeshRenderer);
				}
			}
			
		}
		
		// Switches the renderer off and back on, ending in the enabled state it had before.
		bool isEnabled = renderer.enabled;
		renderer.enabled = !isEnabled;
		renderer.enabled = isEnabled;
	}
	
}
