/*
 * Each component on Awake records its data under its renderer's shared material in one static
 * table, then removes itself. GetTagData reads that table.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Atmo/Material Register")]
public class MaterialRegister : MonoBehaviour {
    public MaterialTagData data;

    private static Dictionary<Material,MaterialTagData> materialTags = new Dictionary<Material,MaterialTagData>();
    public void DoRegistration(){
        // The first registration for a material wins. Later objects that share the material leave
        // its entry unchanged.
        if(data != null && renderer && renderer.sharedMaterial && !materialTags.ContainsKey(renderer.sharedMaterial)){
            materialTags[renderer.sharedMaterial] = data;
            if(Game.DevMode){

            }
        }
    }

    private void Awake(){
        DoRegistration();
        Destroy(this);
    }

    public static MaterialTagData GetTagData(Material material){
        if(material && materialTags.ContainsKey(material)){
            return materialTags[material];
        }
        // A missing or unknown material gets a new object tagged none, not null.
        MaterialTagData data = new MaterialTagData();
        data.tag = MaterialTag.none;
        return data;
    }

}
