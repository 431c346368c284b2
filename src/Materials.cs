/*
 * Serves shared materials: inspector-assigned ones through a single registered instance, and
 * tinted ones built on first request and cached in static fields. The cached materials are shared,
 * so changing one affects every caller.
 */
using UnityEngine;

	public class Materials : MonoBehaviour{
		public Material transparentMaterial;
		public Material blinkMaterial;
		static Material cubeMaterialGreen;
		static Material cubeMaterialRed;
		static Material lineMaterialGreen;
		static Material lineMaterialRed;
		static Material lineMaterialGray;
		static Material lineMaterialYellow;
		static Material lineMaterialBlue;
		static Material lineMaterialWhite;
		static Material lrMaterialGray;
		/// <summary>
		/// These three are public static fields, so outside code can replace them; their getters
		/// build a material only while the field is null.
		/// </summary>
		public static Material lrMaterialRed;
		public static Material lrMaterialGreen;
		public static Material lrMaterialYellow;
		public Material healthBarBack;
		public Material healthBarFront;
		
		/// <summary>
		/// Set by the first Awake only; later components log a warning and are ignored. The
		/// instance getters dereference it, so a Materials component must have woken before they
		/// are used.
		/// </summary>
		static Materials instance = null;
		
		void Awake(){
			if(instance){
				DebugEx.LogWarning("Shaders: There's already another instance of Shaders");
				return;
			}
			instance = this;
		}
		
		public static Material TransparentMaterial{
			get{
				return instance.transparentMaterial;
			}
		}
		
		public static Material BlinkMaterial{
			get{
				return instance.blinkMaterial;
			}
		}
		
		/// <summary>
		/// Built from Shaders.LineShader on the first get and returned from the cache afterwards;
		/// cube tints use alpha 0.1.
		/// </summary>
		public static Material CubeMaterialGreen{
			get{
				if(cubeMaterialGreen == null){
					cubeMaterialGreen = new Material(Shaders.LineShader);
					cubeMaterialGreen.color = new Color(0.0f, 1.0f, 0.0f, 0.1f);
				}
				return cubeMaterialGreen;
			}
		}
		
		public static Material CubeMaterialRed{
			get{
				if(cubeMaterialRed == null){
					cubeMaterialRed = new Material(Shaders.LineShader);
					// The tint set here is gray, 0.7 on each channel at alpha 0.1, the same RGB as
					// LineMaterialGray.
					cubeMaterialRed.color = new Color(0.7f, 0.7f, 0.7f, 0.1f);
				}
				return cubeMaterialRed;
			}
		}
	
		/// <summary>
		/// Line tints are mostly alpha 0.8; blue uses 0.2 and white 0.5.
		/// </summary>
		public static Material LineMaterialGreen{
			get{
				if(lineMaterialGreen == null){
					lineMaterialGreen = new Material(Shaders.LineShader);
					lineMaterialGreen.color = new Color(0.0f, 1.0f, 0.0f, 0.8f);
				}
				return lineMaterialGreen;
			}
		}
		
		public static Material LineMaterialRed{
			get{
				if(lineMaterialRed == null){
					lineMaterialRed = new Material(Shaders.LineShader);
					lineMaterialRed.color = new Color(0.7f, 0.0f, 0.0f, 0.8f);
				}
				return lineMaterialRed;
			}
		}
		
		public static Material LineMaterialGray{
			get{
				if(lineMaterialGray == null){
					lineMaterialGray = new Material(Shaders.LineShader);
					lineMaterialGray.color = new Color(0.7f, 0.7f, 0.7f, 0.8f);
				}
				return lineMaterialGray;
			}
		}
		
		public static Material LineMaterialYellow{
			get{
				if(lineMaterialYellow == null){
					lineMaterialYellow = new Material(Shaders.LineShader);
					lineMaterialYellow.color = new Color(0.8f, 0.8f, 0.0f, 0.8f);
				}
				return lineMaterialYellow;
			}
		}
		
		public static Material LineMaterialBlue{
			get{
				if(lineMaterialBlue == null){
					lineMaterialBlue = new Material(Shaders.LineShader);
					lineMaterialBlue.color = new Color(0.0f, 0.0f, 1.0f, 0.2f);
				}
				return lineMaterialBlue;
			}
		}
		
		public static Material LineMaterialWhite{
			get{
				if(lineMaterialWhite == null){
					lineMaterialWhite = new Material(Shaders.LineShader);
					lineMaterialWhite.color = new Color(1.0f, 1.0f, 1.0f, 0.5f);
				}
				return lineMaterialWhite;
			}
		}
		
		public static Material LRMaterialGray{
			get{
				if(lrMaterialGray == null){
					// Uses the built-in Diffuse shader looked up by name; the three-argument Color
					// leaves alpha at 1, so these are opaque.
					lrMaterialGray = new Material( Shader.Find("Diffuse") );
					lrMaterialGray.color = new Color(0.7f, 0.7f, 0.7f);
				}
				return lrMaterialGray;
			}
		}
		
		public static Material LRMaterialRed{
			get{
				if(lrMaterialRed == null){
					lrMaterialRed = new Material( Shader.Find("Diffuse") );
					lrMaterialRed.color = new Color(1.0f, 0.0f, 0.0f);
				}
				return lrMaterialRed;
			}
		}
		
		public static Material LRMaterialGreen{
			get{
				if(lrMaterialGreen == null){
					lrMaterialGreen = new Material( Shader.Find("Diffuse") );
					lrMaterialGreen.color = new Color(0.0f, 1.0f, 0.0f);
				}
				return lrMaterialGreen;
			}
		}
		
		public static Material LRMaterialYellow{
			get{
				if(lrMaterialYellow == null){
					lrMaterialYellow = new Material( Shader.Find("Diffuse") );
					lrMaterialYellow.color = new Color(1.0f, 1.0f, 0.0f);
				}
				return lrMaterialYellow;
			}
		}
		
		/// <summary>
		/// Health bar materials come from the inspector on the registered instance, not from a
		/// cache.
		/// </summary>
		public static Material HealthBarBack{
			get{
				return instance.healthBarBack;
			}
		}
		
		public static Material HealthBarFront{
			get{
				return instance.healthBarFront;
			}
		}
	}
