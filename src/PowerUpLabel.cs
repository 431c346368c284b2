/*
 * Shows a public field of another component as text on a TextMesh, framed by preComment and
 * postComment. Start looks up the component by type name on the observed GameObject, which
 * defaults to the parent, then finds the field and its first Hint attribute. Update rereads and
 * formats the value every frame, and shows nothing if either lookup failed.
 */
using UnityEngine;
using System.Reflection;

public class PowerUpLabel : MonoBehaviour 
{
public GameObject ovservedGameObject;

public string watchComponent = string.Empty;
public string watchVar = string.Empty;
public string preComment = string.Empty;
public string postComment = string.Empty;


public TextMesh tm;
private string value;
private object com;
private FieldInfo fi;
private Hint hint;

	void Start () 
	{
		UpdateLabelValue();	
	}
	
	void Update () 
	{
		if (fi!=null)
		{
		if (fi.Name==watchVar)
			{
				if (fi.FieldType==typeof(string))
					{
						value=(string)fi.GetValue(com);
					}
				else
					{
					float fValue;
					if (fi.FieldType==typeof(int))
						{
							int iValue=(int)fi.GetValue(com);
							fValue=iValue;
							value=fValue.ToString();
						}
					else
						{
						fValue=(float)fi.GetValue(com);
						if (hint!=null && hint.displayAsInteger==true)
							{
							// Values displayed as integers are divided by the hint step, so 2.5
							// with Increment 0.25 shows as 10.
							fValue=fValue*(1.0f/hint.Increment);
							}
						// Rounds to two decimals: 1.23456 becomes 123 and then 1.23.
						fValue=Mathf.Round(fValue*100);
						fValue=fValue/100.0f;
						value=fValue.ToString();
						}
					}
				tm.text=preComment+value+postComment;
			}
		}
	}

void UpdateLabelValue()
	{
		//null assumes is the parent 
		if (ovservedGameObject==null)
			{
			ovservedGameObject=transform.parent.gameObject;
			}

		tm=(TextMesh)gameObject.GetComponent(typeof(TextMesh));
		com=ovservedGameObject.GetComponent(watchComponent);

		if (com==null) 
			{
			DebugEx.Log("WatchedComponent not Found");
			} 
		else 
			{
			fi=com.GetType().GetField(watchVar);
			if (fi!=null)
				{
				foreach (Hint h in fi.GetCustomAttributes(typeof(Hint),false))
					{
					hint=h;
					break;
					}
				}
			
			if (fi==null)
				{
				DebugEx.Log("WatchedVarnot Found");
				
				}
			
			}
	}
}
