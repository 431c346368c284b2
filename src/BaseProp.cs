/*
 * Base MonoBehaviour for editable map-item properties, plus a static property editor driven by
 * reflection and built on Unity's immediate-mode GUI. Public fields and properties are found by
 * their attributes (HintBase, HintTitled, Condition) or by having the Trigger type, and are read
 * or written through FieldInfo/PropertyInfo. SetFieldValue, the per-instance DoGUI and several
 * pickers end in OnModified, which invalidates the owning MapItem's bundle data, records history
 * and broadcasts OnFieldValueChanged. Popups and GridMouse picks share static state such as
 * currentEditingField, currentEditingFieldOwner, currentEditingFieldIndex and currentEditingHint.
 * A button sets that state before opening a dialog or changing the brush, and the dialog, callback
 * or PickCell reads it later and clears it. Public triggers are kept consistent by stripping a
 * prop's local conditions from other items' public triggers once it stops having public
 * conditions.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Base class for all properties (used by MapItems).
/// </summary>

public class BaseProp : MonoBehaviourEx
{
    /// <summary>
    /// Number of icon buttons per row in MapItemDialog; a row is closed after the button whose
    /// running index j satisfies j % 5 == 4.
    /// </summary>
    public const int MAPITEM_DIALOG_COLUMN_NUMBER = 5;

    /// <summary>
    /// Result of HasPublicConditions at the previous
    /// CheckPublicConditionsAndRemoveReferencesFromTriggers call. It starts false, so the first
    /// call can only record the state and never triggers removal.
    /// </summary>
    private  bool hadPublicConditions;

	/// <summary>
	/// Calls Trigger.InitializeDefaultConditions on this prop. When that returns a positive count,
	/// a TriggerRenderer is attached unless the GameObject already has one, so a second BaseProp on
	/// the same object does not add a duplicate. Subclasses overriding Awake need to call
	/// base.Awake to keep this.
	/// </summary>
	protected virtual void Awake() {
		if(Trigger.InitializeDefaultConditions(this) > 0 &&
		   !GetComponent<TriggerRenderer>()) {
			gameObject.AddComponent<TriggerRenderer>();
		}
	}

    public virtual bool ShowProperties() {
        return true;
    }

    /// <summary>
    /// Default receiver of the OnFieldValueChanged message that OnModified broadcasts. It only
    /// checks that the prop sits under a MapItem and warns when it does not, unless the object is
    /// the map root itself; overrides can react to specific field names.
    /// </summary>
    public virtual void OnFieldValueChanged(string fieldName) {
        MapItem mapItem = MapItem.FindInParents(gameObject);
        if(!mapItem) {
            if(gameObject != Map.GameObject) {
                DebugEx.LogWarning("FieldValueChanged: " + fieldName + " on a BaseProp without MapItem: " + gameObject.name);
            }
            return;
		}
    }

    /// <summary>
    /// Collects the current values of members marked with a HintBase attribute (or a subclass of
    /// it). Condition members are skipped, HintNoSerializedOnMap members are skipped unless
    /// requested, and reference-valued members are skipped unless requested. Members that pass the
    /// checks but are neither fields nor properties, such as methods, are dropped at the end.
    /// </summary>
    public static FieldValue[] FieldValues(object instance, bool includeNoSerializedOnMap, bool includeReferences) {
        List<FieldValue> fvs = new List<FieldValue>();
        // GetMembers without binding flags yields public members only, so private fields are never
        // listed by this or the other collectors below.
        foreach(MemberInfo mi in instance.GetType().GetMembers()) {
            if(!mi.IsDefined(typeof(HintBase), true))
                continue;
            if(mi.IsDefined(typeof(Condition), true))
                continue;
            if(!includeNoSerializedOnMap && mi.IsDefined(typeof(HintNoSerializedOnMap), true))
                continue;
            if(!includeReferences && ReferenceValue.IsReferenceValue(mi))
                continue;

            PropertyInfo pi = mi as PropertyInfo;
            FieldInfo fi = mi as FieldInfo;
            if(fi != null) {
                fvs.Add(new FieldValue(mi, fi.GetValue(instance)));
            }
            else if(pi != null) { 
                fvs.Add(new FieldValue(mi, pi.GetValue(instance, null)));
            }
        }
        return fvs.ToArray();
    }

    /// <summary>
    /// Lists condition members as FieldInstance pairs of member and owning instance, not as values
    /// read now. Members marked Protected are excluded, Local ones unless includeLocals is set, and
    /// ShowOnDevModeOnly ones outside dev mode.
    /// </summary>
    public static FieldInstance[] Conditions(object instance, bool includeLocals) {
        List<FieldInstance> fvs = new List<FieldInstance>();
        foreach(MemberInfo mi in instance.GetType().GetMembers()) {
            if (mi.IsDefined(typeof(Protected), true))
                continue;
            if(!mi.IsDefined(typeof(Condition), true))
                continue;
            if(!includeLocals && mi.IsDefined(typeof(Local), true))
                continue;
            if(!Game.DevMode && mi.IsDefined(typeof(ShowOnDevModeOnly), true))
                continue;
            
            PropertyInfo pi = mi as PropertyInfo;
            FieldInfo fi = mi as FieldInfo;
            if(fi != null || pi != null) {
                fvs.Add(new FieldInstance(mi, instance));
            }
        }

        return fvs.ToArray();
    }

    //find all the triggers from this class
    public static FieldInstance[] Triggers(object instance) {
        // Finds public fields and properties whose declared type equals Trigger; a subclass of
        // Trigger does not pass this equality test. Protected members are skipped, and each match
        // is returned as a member/instance pair.
        List<FieldInstance> fis = new List<FieldInstance>();

        foreach(MemberInfo mi in instance.GetType().GetMembers()) {
            if(mi.IsDefined(typeof(Protected), true))
                continue;
            FieldInfo fi = mi as FieldInfo;
            if(fi != null && fi.FieldType == typeof(Trigger)) {
                fis.Add(new FieldInstance(mi, instance));
                continue;
            }

            PropertyInfo pi = mi as PropertyInfo;
            if(pi != null && pi.PropertyType == typeof(Trigger)) {
                fis.Add(new FieldInstance(mi, instance));
                continue;
            }
        }

        return fis.ToArray();
    }

    /// <summary>
    /// Returns each public member that ReferenceValue.IsReferenceValue accepts, paired with the
    /// instance. Unlike the other collectors, no attribute filter is applied here.
    /// </summary>
    public static FieldInstance[] ReferenceValues(object instance) {
        List<FieldInstance> fis = new List<FieldInstance>();

        foreach(MemberInfo mi in instance.GetType().GetMembers()) {
            if(ReferenceValue.IsReferenceValue(mi)) {
                fis.Add(new FieldInstance(mi, instance));
                continue;
            }
        }

        return fis.ToArray();
    }

    /// <summary>
    /// Read by CheckPublicConditionsAndRemoveReferencesFromTriggers; a subclass whose result
    /// changes from true to false has its local conditions pulled out of other items' public
    /// triggers on the next check.
    /// </summary>
    public virtual bool HasPublicConditions() {
        return true;
    }

    /// <summary>
    /// Default implementation does nothing and reports false.
    /// </summary>
    public virtual bool MakePublicConditions() {
        return false;
    }

    /// <summary>
    /// Acts only on the transition from having public conditions to not having them. Previous true
    /// and current false runs RemoveMyLocalConditionsFromAllPublicTriggers, while false to true,
    /// true to true and false to false just record the new state. The removal therefore happens
    /// only when this is called after the change.
    /// </summary>
    public void CheckPublicConditionsAndRemoveReferencesFromTriggers() {
        bool hasPublicConditions = HasPublicConditions();
        if(hadPublicConditions != hasPublicConditions && !hasPublicConditions) {
            RemoveMyLocalConditionsFromAllPublicTriggers();
        }
        hadPublicConditions = hasPublicConditions;
    }

    /// <summary>
    /// Flattens the field values of the BaseProps on the object and its children, in the order
    /// GetSortedComponentsInChildren returns them, with reference-valued members included.
    /// </summary>
    public static FieldValue[] GetAllFieldValues(GameObject go, bool includeNoSerializedOnMap) {
        List<FieldValue> fvs = new List<FieldValue>();
        foreach(BaseProp bp in go.GetSortedComponentsInChildren(typeof(BaseProp))) {
            foreach(FieldValue fv in FieldValues(bp, includeNoSerializedOnMap, true)) {
                fvs.Add(fv);
            }
        }
        return fvs.ToArray();
    }

    /// <summary>
    /// Central change notification. Under a MapItem, the bundle data is invalidated, the change is
    /// recorded in History, and OnFieldValueChanged(propertyName) is broadcast to the MapItem and
    /// its children with receivers optional. Otherwise, if this object carries a Rulebook, the
    /// map's rulebook hash is invalidated and the message goes to Rulebook.Instance. A prop under
    /// neither gets no notification.
    /// </summary>
    public void OnModified(string propertyName) {
        MapItem mi = MapItem.FindInParents(gameObject);
        if(mi) {
            //update bundle data
            mi.InvalidateBundleData();
            
            //track changes
            History.Update(mi);

            // add, clear, enable/disable, and respawn spawned objects
            mi.BroadcastMessage("OnFieldValueChanged", propertyName, SendMessageOptions.DontRequireReceiver);
        }
        else if(gameObject.GetComponent<Rulebook>()) {
            Map.InvalidateRulebookHash();
            Rulebook.Instance.BroadcastMessage("OnFieldValueChanged", propertyName, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Parses the .kittymap string in the form "objectName.fieldName=fieldValue"
    /// </summary>
    /// <returns>
    /// True if the parse succeds and we could apply the expression.
    /// </returns>
    /// <param name='value'>
    /// "objectName.fieldName=fieldValue"
    /// </param>
    public bool Parse(string value) {
        // When FieldBase.HasInstanceName reports no instance name, the runtime type name is
        // prepended, so on a subclass named Door the text "speed=3" is parsed as "Door.speed=3".
        bool hasInstanceName = FieldBase.HasInstanceName(value);
        
        if(!hasInstanceName)
            value = GetType().Name + '.' + value;
        
        // The as-cast yields null for a parse result that is not a FieldValue, which makes Parse
        // return false just like a failed parse.
        FieldValue fv = FieldBase.Parse(value, null, false, hasInstanceName) as FieldValue;
        if(fv != null) {

            // A member carrying an OverrideRule attribute is not applied here at all; Parse
            // returns true before SetFieldValue runs.
            foreach(OverrideRule oRule in fv.memberInfo.GetCustomAttributes(typeof(OverrideRule), false)) {
                //found and OverrideRule -> let the map loader handle this;
                if(oRule != null)
                    return true;
            }

            // The value is written and OnModified fired before the null check below, and a false
            // result there does not undo the assignment.
            SetFieldValue(fv);

            PropertyInfo pi = fv.memberInfo as PropertyInfo;
            FieldInfo fi = fv.memberInfo as FieldInfo;
            if(fv.value == null) {
                // Null is rejected only for members whose type derives from BPIAmbient
                // (IsSubclassOf excludes BPIAmbient itself); a null value for any other member
                // still counts as success.
                if(fi != null && (fi.FieldType.IsSubclassOf(typeof(BPIAmbient))) ||
                   pi != null && (pi.PropertyType.IsSubclassOf(typeof(BPIAmbient)))) {
                    DebugEx.LogWarning("FieldValue value is null for this BPIAmbient");
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Writes fv.value onto this prop through the field or property it names, then reports the
    /// change under fv.Name via OnModified. A null fv is ignored. A member that is neither field
    /// nor property is not written, but OnModified still fires.
    /// </summary>
    public void SetFieldValue(FieldValue fv) {
        if(fv == null)
            return;
        
        PropertyInfo pi = fv.memberInfo as PropertyInfo;
        FieldInfo fi = fv.memberInfo as FieldInfo;
        if(fi != null) {
            fi.SetValue(this, fv.value);
        }
        else if(pi != null) { 
            pi.SetValue(this, fv.value, null);
        }

        OnModified(fv.Name);
    }

    /// <summary>
    /// Renders the GUI for all values marked as GUIEditable.
    /// </summary>
    /// <param name='instance'>
    /// The object that is being rendered.
    /// </param>
    /// <param name='synchronize'>
    /// Wether or not to synchronize the object on the server after it has been modified.
    /// </param>
    /// <returns>
    /// True if at least one value has changed.
    /// </returns>
    public static bool DoGUI(object instance, bool synchronize) {
        // Draws one row per public HintTitled member and writes back changed values. A change is
        // detected by comparing GetHashCode before and after the row's GUI call: boxed numbers,
        // bools and strings hash by content, while a List keeps its reference hash. On change the
        // member is set and OnModified fires for a BaseProp. With synchronize on and a network
        // session running, the field is also sent through Map.SetItemField and History is updated
        // for the owning MapItem.
        bool valueChanged = false;
        foreach(MemberInfo mi in instance.GetType().GetMembers()) {
            if(!mi.IsDefined(typeof(HintTitled), false))
                continue;
            if(!Game.DevMode && mi.IsDefined(typeof(ShowOnDevModeOnly), false))
                continue;

            PropertyInfo pi = mi as PropertyInfo;
            FieldInfo fi = mi as FieldInfo;
            GUILayoutEx.DrawHorizontalSeparator();
            object valueObject = null;
            if(fi != null) {
                valueObject = fi.GetValue(instance);
            }
            else if(pi != null) {
                valueObject = pi.GetValue(instance, null);
            }
            object newValueObject = DoGUI(mi, valueObject, instance);
            bool hasChanged = (newValueObject.GetHashCode() != valueObject.GetHashCode());
            valueChanged |= hasChanged;
            if(hasChanged) {
                if(fi != null) {
                    fi.SetValue(instance, newValueObject);
                }
                else if(pi != null) { 
                    pi.SetValue(instance, newValueObject, null);
                }
                BaseProp bp = instance as BaseProp;
                // A non-BaseProp instance is still written but gets no change notification, only
                // an error log.
                if(bp) {
                    bp.OnModified(mi.Name);
                }
                else {
                    DebugEx.LogError("Only BaseProps should be modified");
				}
                if(synchronize && NetworkEx.isClientOrServer) {
                    Map.SetItemField(new FieldInstance(mi, instance));
                    if(bp) {
		                MapItem mapItem = MapItem.FindInParents(bp.gameObject);
		                if (mapItem)
			            {
	                        History.Update(mapItem);
	                    }
                    }
                }
            }
        }

        return valueChanged;
    }

    public static object DoGUI(MemberInfo fieldInfo, object valueObject, object instance) {
        return DoGUI(fieldInfo, valueObject, instance, true);
    }

    /// <summary>
    /// Renders one labelled row for a member and returns the possibly edited value; dev-only
    /// members outside dev mode come back unchanged. The label is a button styled as text whose
    /// tooltip carries the hint's description. DoEditableValueGUI handles float, int, string and
    /// Color values, and a type switch hands other types to a dedicated drawer. The AtmoMusicData,
    /// enum, camera-waypoint and abilities drawers return no replacement here; they change the
    /// object in place or write the member later from a popup.
    /// </summary>
    public static object DoGUI(MemberInfo fieldInfo, object valueObject, object instance, bool fixedWidth) {
        if (!Game.DevMode && fieldInfo.IsDefined(typeof(ShowOnDevModeOnly), true))
            return valueObject;

        GUI.skin = Interface.Skin;
        HintTitled hint = GetFieldHintTitled(fieldInfo);
        GUILayout.BeginHorizontal();
        if(hint != null) {
			string description = StringUtils.ParseGameContent(hint.description);
			// In dev mode the tooltip of a Trigger also shows its expression text.
			if (valueObject.GetType() == typeof(Trigger) && Game.DevMode) {
				Trigger trigger = valueObject as Trigger;
				description += "\nExpression: " + trigger.Expression;
			}
            GUILayout.Button(new GUIContent(hint.title, description), Skins.AtmoSkin.HintLabel);
        }
        else {
            GUILayout.Button(fieldInfo.Name, Skins.AtmoSkin.HintLabel);
        }

        GUILayout.FlexibleSpace();
        // Three nested horizontal groups are opened here and below (outer row, 300 px value
        // column, 250 px drawer column) and are closed together by the three EndHorizontal calls
        // at the end; with fixedWidth false the inner groups expand instead.
        GUILayout.BeginHorizontal(fixedWidth ? GUILayout.Width(300) : GUILayout.ExpandWidth(true));
        // In dev mode, a string member named startingResources skips the text editor and gets the
        // Customize button from DoGUICustomizer instead.
        bool customize = (valueObject.GetType() == typeof(string) && fieldInfo.Name == "startingResources" && Game.DevMode);
        if (!customize)
            DoEditableValueGUI(ref valueObject, hint);

        GUILayout.BeginHorizontal(fixedWidth ? GUILayout.Width(250) : GUILayout.ExpandWidth(true));
        // The type switch runs only when the member has a HintTitled attribute; without one only
        // the generic editor above is tried, and that warns and returns for a null hint.
        if(hint != null) {
            if(valueObject.GetType() == typeof(float)) {
                float val = (float)valueObject;
                DoGUIFloat(ref val, (hint as Hint));
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(int)) {
                // Ints go through the float slider: they are converted to float via FieldBase's
                // string form, stepped and clamped by DoGUIFloat, and converted back to int the
                // same way.
                float val = FieldBase.ToStringInt((int)valueObject).ParseFloat();
                DoGUIFloat(ref val, (hint as Hint));
                valueObject = FieldBase.ToStringFloat(val).ParseInt();
            }
            else if(valueObject.GetType() == typeof(bool)) {
                bool val = (bool)valueObject;
                DoGUIBool(ref val);
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(AtmoMusicData)) {
                AtmoMusicData val = (AtmoMusicData)valueObject;
                DoGUIAtmoMusicData(ref val, fieldInfo, instance);
            }
            else if(valueObject is BPIAmbient) {
                BPIAmbient val = (BPIAmbient)valueObject;
                DoGUIBPIAmbient(ref val, valueObject.GetType(), fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject is List<BPInstance>) {
                List<BPInstance> val = (List<BPInstance>)valueObject;
                DoGUIListBPInstance(ref val, fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(List<Vector3>)) {
                List<Vector3> val = (List<Vector3>)valueObject;
                DOGUIListVector3(ref val, fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(Vector3)) {
                Vector3 val = (Vector3)valueObject;
                DoGUIVector3(ref val, (hint as Hint));
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(Bounds)) {
                Bounds val = (Bounds)valueObject;
                DoGUIBounds(ref val, fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(LocalBounds)) {
                LocalBounds val = (LocalBounds)valueObject;
                DoGUILocalBounds(ref val, fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject.GetType() == typeof(Trigger)) {
                Trigger val = (Trigger)valueObject;
                DoGUITrigger(ref val, hint, fieldInfo, instance);
                valueObject = val;
            }
            else if(valueObject.GetType().IsEnum) {
                Enum val = (Enum)valueObject;
                DoGUIEnum(ref val, fieldInfo, instance);
            }
            else if(valueObject.GetType() == typeof(CameraWaypoint)) {
                DOGUICameraWaypoints();
            }
            else if(valueObject.GetType() == typeof(AbilitiesOptions)) {
                AbilitiesOptions val = (AbilitiesOptions)valueObject;
                DOGUIAbilities(val);
            }
            else if (customize) {
                string val = (string)valueObject;
                DoGUICustomizer(ref val, fieldInfo, instance);
                valueObject = val;
            }
        }
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();
        GUILayout.EndHorizontal();

        return valueObject;
    }

    //string, float, int
    public static string currentEditingHint = string.Empty;
    /// <summary>
    /// Text buffer of the value being edited. It is seeded with the displayed text when editing
    /// starts and parsed on commit, and it is shared because only one hint title is in edit mode at
    /// a time.
    /// </summary>
    public static string tempValue = string.Empty;
    /// <summary>
    /// Screen rect of the active text field or color swatch, captured on Repaint; a left click
    /// outside it commits a text edit.
    /// </summary>
    public static Rect lastValidRect = new Rect(0, 0, 0, 0);
    /// <summary>
    /// Two-state editor keyed by currentEditingHint. While the hint's title is not the one being
    /// edited, numbers and strings show as a button with the formatted value and colors as a
    /// swatch; clicking enters edit mode. In edit mode a focused text field or RGBA sliders are
    /// shown instead. The skin's cursor color is switched to black while drawing and restored at
    /// the end.
    /// </summary>
    public static void DoEditableValueGUI(ref object valueObject, HintTitled hint) {

        Color cc = GUI.skin.settings.cursorColor;
        GUI.skin.settings.cursorColor = Color.black;
        if(hint == null) {
            DebugEx.LogWarning("Null hints not implemented yet.");
            return;
        }

        if(currentEditingHint == hint.title) {

            if(valueObject.GetType() == typeof(float) || valueObject.GetType() == typeof(int) || valueObject.GetType() == typeof(string) || valueObject.GetType() == typeof(Trigger)) {
                GUI.SetNextControlName("EditableField");
                // Numbers are limited to 6 characters; strings with a Hint use its MaxChars
                // instead, floored to an int.
                int maxChars = 6;
                GUILayoutOption[] fieldOptions = { GUILayout.MinWidth(75f) };

                if(valueObject.GetType() == typeof(string)) {
                    Hint lh = hint as Hint;
                    if(lh != null) {
                        maxChars = Mathf.FloorToInt(lh.MaxChars);
                        if(lh.MultiLine) {
                            fieldOptions = new GUILayoutOption[] { GUILayout.MinWidth(59f), GUILayout.Height(lh.TextFieldHeight) };
                        }
                    }
                }

                string buffer = GUILayoutEx.TextField(tempValue, maxChars, Skins.AtmoSkin.BPTextField, Interface.XB2B2B2, Color.white, fieldOptions);
                // This flag is false only for multi-line string fields, the only case with a
                // second layout option, so Enter does not commit such a string; a click outside
                // the field still does.
                bool enterPressed = (!(valueObject.GetType() == typeof(string) && fieldOptions.Length > 1));

                tempValue = buffer;
                buffer = string.Empty;

                // Focus is forced back to the field on every GUI pass so typing keeps going to it.
                GUI.FocusControl("EditableField");
                if(Event.current.type == EventType.Repaint)
                {
                    lastValidRect = GUILayoutUtility.GetLastRect();
                }
                // Escape and Enter are checked on events of type Used, that is, after the text
                // field above has already handled the key.
                if(Event.current.type == EventType.Used && Event.current.keyCode == KeyCode.Escape) {
                    currentEditingHint = string.Empty;
                }
                else if ((enterPressed && Event.current.type == EventType.Used && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) || (EventEx.currentRawType == EventType.MouseDown && Event.current.button == 0 && !lastValidRect.Contains(Event.current.mousePosition))) {
                    if(valueObject.GetType() == typeof(float)) {
                        float result = 0f;
                        if(tempValue.TryParseFloat(out result)) {
                            Hint lh = hint as Hint;
                            if(lh != null && lh.displayAsInteger) {
                                // A displayAsInteger float is shown divided by Increment, so the
                                // typed number is scaled back. With Increment 0.5, a stored 2.0
                                // displays as "4.0" and typing 6 stores 3.0. Text that fails to
                                // parse leaves the value unchanged.
                                valueObject = (result * lh.Increment);
                            }
                            else {
                                //Custom values
                                valueObject = result;
                            }
                        }
                    }
                    else if(valueObject.GetType() == typeof(int)) {
                        int result = 0;
                        if(tempValue.TryParseInt(out result)) {
                            //Custom values
                            valueObject = result;
                        }
                    }
                    else if(valueObject.GetType() == typeof(string)) {
                        // Strings pass through ProfanityReplace and ScapeChars on commit; the
                        // display path reverses the escaping with UnScapeChars.
                        valueObject = tempValue.ProfanityReplace().ScapeChars();
                    }
                    // Editing ends after a commit click or Enter whether or not parsing succeeded.
                    currentEditingHint = string.Empty;
                }
            }
            else if(valueObject.GetType() == typeof(Color)) {
                Hint lh = hint as Hint;

                Color col = (Color)valueObject;
                // Channels are edited as 0–100 percentages and divided by 100 when the Color is
                // rebuilt below, so r 0.5 shows as 50.
                float r = col.r * 100;
                float g = col.g * 100;
                float b = col.b * 100;
                float a = col.a * 100;

                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical();
                GUILayout.FlexibleSpace();
                lastValidRect = GUILayoutUtility.GetRect(new GUIContent(""), "box", GUILayout.Width(70f), GUILayout.Height(70f));
                GUILayoutEx.Box(new Rect(lastValidRect.x - 1, lastValidRect.y - 1, lastValidRect.width + 2, lastValidRect.height + 2), "", Color.clear, Color.gray);
                GUILayoutEx.Box(lastValidRect, "", Color.clear, col);
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();

                GUILayout.BeginVertical();
                GUILayout.FlexibleSpace();
                GUILayoutEx.LabelSliderValue("R", ref r, 0f, 100f, GUILayout.Width(150f));
                GUILayout.FlexibleSpace();
                GUILayoutEx.LabelSliderValue("G", ref g, 0f, 100f, GUILayout.Width(150f));
                GUILayout.FlexibleSpace();
                GUILayoutEx.LabelSliderValue("B", ref b, 0f, 100f, GUILayout.Width(150f));
                GUILayout.FlexibleSpace();
                // The alpha slider appears when there is no Hint or when its range has more than
                // three entries; otherwise a keeps its current percentage and is written back
                // unchanged.
                if(lh == null || (lh != null && lh.range.Length > 3)) {
                    GUILayoutEx.LabelSliderValue("A", ref a, 0f, 100f, GUILayout.Width(150f));
                    GUILayout.FlexibleSpace();
                }
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                valueObject = new Color(r / 100f, g / 100f, b / 100f, a / 100f);

                // Return, KeypadEnter or a mouse-down that reaches this check ends color editing;
                // the color from the sliders has already been assigned.
                if(Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter || Event.current.type == EventType.MouseDown) {
                    currentEditingHint = string.Empty;
                }
            }
        }
        else if(valueObject.GetType() == typeof(float) || valueObject.GetType() == typeof(int) || valueObject.GetType() == typeof(string)) {
            string text = valueObject.ToString();

            if(valueObject.GetType() == typeof(float)) {
                Hint lh = hint as Hint;
                if(lh != null && lh.displayAsInteger) {
                    // "{0:0.0##}" keeps one to three decimals, so 2f shows "2.0" and 1.23456f
                    // shows "1.235"; Game.cultureInfo decides the decimal separator.
                    text = string.Format(Game.cultureInfo, "{0:0.0##}", ((float)valueObject) * (1f / lh.Increment));
                }
                else {
                    text = string.Format(Game.cultureInfo, "{0:0.0##}", (float)valueObject);
                }
            }
            else if(valueObject.GetType() == typeof(int)) {
                // Ints are displayed via FieldBase.ToStringInt, the same conversion the slider
                // path starts from.
                text = FieldBase.ToStringInt((int)valueObject);
            }
            else {
                text = valueObject.ToString().UnScapeChars();
            }

            GUIStyle fieldStyle = Skins.AtmoSkin.BPField;
            GUILayoutOption[] fieldOptions = { GUILayout.MinWidth(59f) };
            if(valueObject.GetType() == typeof(string)) {
                fieldStyle = Skins.AtmoSkin.BPTextField;
                Hint lh = hint as Hint;
                if(lh != null && lh.MultiLine) {
                    fieldOptions = new GUILayoutOption[] { GUILayout.MinWidth(59f), GUILayout.Height(lh.TextFieldHeight) };
                }
            }

            // Clicking the value copies the displayed, scaled or unescaped text into tempValue and
            // makes this hint's title the one being edited.
            if(GUILayout.Button(text, fieldStyle, fieldOptions)) {
                tempValue = text;
                currentEditingHint = hint.title;
            }

        }
        else if(valueObject.GetType() == typeof(Color)) {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            lastValidRect = GUILayoutUtility.GetRect(new GUIContent(""), "box", GUILayout.Width(70f), GUILayout.Height(70f));
            GUILayoutEx.Box(new Rect(lastValidRect.x - 1, lastValidRect.y - 1, lastValidRect.width + 2, lastValidRect.height + 2), "", Color.clear, Color.gray);
            GUILayoutEx.Box(lastValidRect, "", Color.clear, (Color)valueObject);
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            // Only a left click inside the swatch starts color editing.
            if(Event.current.type == EventType.MouseDown && Event.current.button == 0 && lastValidRect.Contains(Event.current.mousePosition)) {
                currentEditingHint = hint.title;
            }
            GUILayout.EndHorizontal();
        }

        GUI.skin.settings.cursorColor = cc;

     }

    /// <summary>
    /// Rounds the incoming value to three decimals via its "F3" string form, then shows a slider
    /// between hint.Min and hint.Max. While the mouse is over the slider, A/S/Left/Down/minus step
    /// down and D/W/Right/Up/plus step up by Increment. The result is snapped to a multiple of
    /// Increment and clamped. With Increment 0.25, Min 0 and Max 10, 3.37 gives 3.37 / 0.25 =
    /// 13.48, which rounds to 13, so the result is 3.25.
    /// </summary>
    public static void DoGUIFloat(ref float valueObject, Hint hint) {
        float val = (FieldBase.ToStringFloat(valueObject, "F3").ParseFloat());

        val = GUILayout.HorizontalSlider(val, hint.Min, hint.Max, GUILayout.MinWidth(200));
        if(GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition) && Event.current.type == EventType.KeyDown) {
            if(Event.current.keyCode == KeyCode.A || Event.current.keyCode == KeyCode.S || Event.current.keyCode == KeyCode.LeftArrow || Event.current.keyCode == KeyCode.DownArrow || Event.current.keyCode == KeyCode.Minus || Event.current.keyCode == KeyCode.KeypadMinus) {
                val -= hint.Increment;
            }
            else if(Event.current.keyCode == KeyCode.D || Event.current.keyCode == KeyCode.W || Event.current.keyCode == KeyCode.RightArrow || Event.current.keyCode == KeyCode.UpArrow || Event.current.keyCode == KeyCode.Plus || Event.current.keyCode == KeyCode.KeypadPlus) {
                val += hint.Increment;
            }
        }

        val = Mathf.Clamp(Mathf.Round(val / hint.Increment) * hint.Increment, hint.Min, hint.Max);
        if(valueObject.GetType() == typeof(int)) {
            valueObject = (int)val;
        }
        else {
            valueObject = val;
        }
    }

    public static void DoGUIBool(ref bool valueObject) {
        valueObject = GUILayoutEx.ToggleOnOff(valueObject);
    }

    public static void DoGUIString(ref string valueObject) {
        GUILayout.Label(valueObject.ToString());
    }

    /// <summary>
    /// Vector3 members are edited only in dev mode, with one DoGUIFloat slider per axis sharing the
    /// same hint range; outside dev mode nothing is drawn and the value stays as is.
    /// </summary>
    public static void DoGUIVector3(ref Vector3 valueObject, Hint hint) {
        if (!Game.DevMode) return;

        GUILayout.BeginVertical();

        GUILayout.BeginHorizontal();
        GUILayout.Label("X");
        DoGUIFloat(ref valueObject.x, hint);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.Label("Y");
        DoGUIFloat(ref valueObject.y, hint);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.Label("Z");
        DoGUIFloat(ref valueObject.z, hint);
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }


	/// <summary>
	/// Draws one row per BPInstance with edit, duplicate and remove buttons and a readable name,
	/// plus an add button below. Additions and removals are recorded during the loop and applied
	/// after it, since changing a List inside its foreach throws. The name comes from the prefab's
	/// CharacterAI aiName when one is set, otherwise from the instance name through
	/// RemoveUglyNames.
	/// </summary>
	public static void DoGUIListBPInstance(ref List<BPInstance> valueObject, MemberInfo memberInfo, object instance) {
        int addAt = 0;
        // index is incremented at the top of the loop, so it is 1-based while a row is drawn.
        int index = 0;
        BPInstance toAdd = null;
        BPInstance toRemove = null;

        GUILayout.BeginVertical();
        foreach(BPInstance spInst in valueObject) {
            index++;
            GUILayout.BeginHorizontal();

            string readableName = string.Empty;
            if (spInst.Prefab)
            {
                CharacterAI aiComponent = spInst.Prefab.GetComponent<CharacterAI>();
                if (aiComponent && !string.IsNullOrEmpty(aiComponent.aiName))
                    readableName = aiComponent.aiName;
            }
                
            if (string.IsNullOrEmpty(readableName))
                readableName = spInst.Name.RemoveUglyNames();


            //EDIT
            if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIEdit)) {
                if(editingBPInstanceIndex == index) {
                    currentEditingBPInstance = null;
                    currentEditingField = null;
                    currentEditingFieldOwner = null;
                }
                else {
                    // The BPInstance itself becomes the field owner, and the object holding the
                    // list is kept as currentEditingBPInstanceOwner; DoGUICustomizer and
                    // CharacterSaved rely on both.
                    currentEditingBPInstance = spInst;
                    currentEditingFieldOwner = spInst;
                    currentEditingBPInstanceOwner = instance;
                }

                // Builds a possessive title: "Goblins" gives "Goblins' Properties" and "Goblin"
                // gives "Goblin's Properties".
                BPIDialogTitle = readableName + (readableName.EndsWith("s") ? "'" : "'s") + " Properties";

                // The popup starts 500×85 at an offset computed from a 350 px width (on a 1920 px
                // screen, x = 785); minMaxArea lets it grow to 90% of the viewport height.
                Popup p = Popup.Create(Design.Instance, BPInstanceDialog,
                    new Rect((Screen.width - 350) / 2, (Screen.height - 85) / 2, 500, 85), DialogBehaviour.standard);
                p.minMaxArea = new Rect(500, 85, 500, (Ingame.CurrentViewport.height * 0.9f));
            }

            //ADD
            if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIPlus)) {
                // Because index is 1-based, inserting the copy at index places it directly after
                // its original. For the second row (index 2, list position 1), the copy lands at
                // position 2.
                addAt = index;
                toAdd = spInst.Copy();
            }

            //REMOVE
            if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIMinus)) {
                toRemove = spInst;
            }

            //LABEL
            GUILayout.Label(readableName);
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(5);
        // The add button opens the resource picker targeting this member; for a member named
        // spawneableList it installs the spawner resource list and SpawnSelected as the selection
        // callback.
        if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIAdd)) {
            currentEditingField = memberInfo;
            currentEditingFieldOwner = instance;

            if (memberInfo.Name == "spawneableList") {
                mapItemDialogTitle = "Select Spawn";
                resourceList = Spawner.GetResourceList();
                mapItemSelected = SpawnSelected;
            }

            Popup p = Popup.Create(Design.Instance, MapItemDialog,
                new Rect((Screen.width - 350) / 2, (Screen.height - 85) / 2, 500, 85), DialogBehaviour.standard);
            p.minMaxArea = new Rect(500, 85, 500, (Ingame.CurrentViewport.height * 0.9f));
        }
        GUILayout.EndVertical();

        if(toAdd != null) {
            valueObject.Insert(addAt, toAdd);
            // RequestAutoResize lets the properties popup fit the changed number of rows.
            Popup.RequestAutoResize(GridMouse.PropertiesPopup);
        }
        if(toRemove != null) {
            valueObject.Remove(toRemove);
            Popup.RequestAutoResize(GridMouse.PropertiesPopup);
        }
    }

    /// <summary>
    /// Shows the ambient's MapItem icon; clicking it opens the resource picker for the concrete
    /// ambient type, with AmbientSelected as callback. Nothing is drawn when the prefab has no
    /// MapItem. Non-music ambients also get an edit button that opens BPInstanceDialog on this
    /// value with the prop as owner. Music gets a PLAY/STOP toggle for a preview selection instead.
    /// </summary>
    public static void DoGUIBPIAmbient(ref BPIAmbient valueObject, Type type, MemberInfo fieldInfo, object instance) {
        MapItem am = MapItem.Get(valueObject.Prefab);
        if (am) {

            GUILayout.BeginHorizontal();
            if(GUILayout.Button(am.icon, Skins.AtmoSkin.ButtonMapItem)) {

                if(type == typeof(BPIMusic)) {
                    // Opening the music picker clears any music selected for preview.
                    selectedMusic = null;
                }

                ambientTypeFilter = type;

                currentEditingField = fieldInfo;
                currentEditingFieldOwner = instance;

                mapItemSelected = AmbientSelected;

                if(type == typeof(BPIMusic)) {
                    mapItemDialogTitle = "Select a Music";
                    resourceList = BPIMusic.GetResourcesList();
                }
                else if(type == typeof(BPISkybox)) {
                    mapItemDialogTitle = "Select a Skybox";
                    resourceList = BPISkybox.GetResourcesList();
                }

                Popup p = Popup.Create(Design.Instance, MapItemDialog,
                    new Rect((Screen.width - 350) / 2, (Screen.height - 85) / 2, 360, 85), DialogBehaviour.standard);
                p.minMaxArea = new Rect(360, 85, 360, (Ingame.CurrentViewport.height * 0.9f));
            }

            if(type != typeof(BPIMusic)) {

                GUILayout.BeginVertical();
                GUILayout.Space(20);
             
				if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIEdit)) {
                    currentEditingFieldOwner = instance;
                    currentEditingBPInstance = valueObject;

                    BPIDialogTitle = valueObject.Name.RemoveUglyNames() + (valueObject.Name.EndsWith("s") ? "'" : "'s") + " Properties";

                    Popup p = Popup.Create(Design.Instance, BPInstanceDialog,
                        new Rect((Screen.width - 350) / 2, (Screen.height - 85) / 2, 500, 85), DialogBehaviour.standard);
                    p.minMaxArea = new Rect(500, 85, 500, (Ingame.CurrentViewport.height * 0.9f));
                }
                GUILayout.EndVertical();
            }

            if(type == typeof(BPIMusic)) {
                GUILayout.Space(5);
                GUILayout.BeginVertical();
                GUILayout.FlexibleSpace();
                if(selectedMusic != null) {
                    if(GUILayout.Button("STOP", GUILayout.Width(70))) {
                        selectedMusic = null;
                    }
                }
                else if(GUILayout.Button("PLAY", GUILayout.Width(70))) {
                    // PLAY fetches the MusicItem component of the resource with the instance's
                    // name and keeps its clip in selectedMusic; STOP clears it.
                    MusicItem musicItem = AtmoResources.GetComponentFromResource<MusicItem>(valueObject.Name);
                    if(musicItem) {
                        selectedMusic = musicItem.clip;
                    }
                    else {
                        DebugEx.LogError("MusicItem component not found");
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
            }

            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Preview selection shared by several editors: an AudioClip from the ambient editor or an
    /// AtmoMusicData from the music data editor, with null meaning nothing is selected.
    /// </summary>
    public static object selectedMusic;
    /// <summary>
    /// Concrete ambient type the open picker was started for; AmbientSelected reads it and resets
    /// it to null.
    /// </summary>
    private static Type ambientTypeFilter;
    /// <summary>
    /// Picker callback for ambients. It reads the member's current BPInstance and, when the chosen
    /// resource name differs, replaces it with a new BPIMusic or BPISkybox built from that name and
    /// calls OnModified. Choosing the same resource changes nothing, and a null current value is
    /// not replaced.
    /// </summary>
    public static void AmbientSelected(string resourceName, MemberInfo memberInfo, object instance) {
        BPInstance bpinst = null;
        PropertyInfo pi = memberInfo as PropertyInfo;
        FieldInfo fi = memberInfo as FieldInfo;
        if(fi != null) {
            bpinst = ((BPInstance)fi.GetValue(instance));
        }
        else if(pi != null) {
            bpinst = ((BPInstance)pi.GetValue(instance, null));
        }

        if(bpinst != null) {
            if(ambientTypeFilter == typeof(BPIMusic)) {
                if(bpinst.Name != resourceName) {
                    if(fi != null) {
                        fi.SetValue(instance, new BPIMusic(resourceName));
                    }
                    else if(pi != null) {
                        pi.SetValue(instance, new BPIMusic(resourceName), null);
                    }
                }
            }
            else if(ambientTypeFilter == typeof(BPISkybox)) {
                if(bpinst.Name != resourceName) {
                    if(fi != null) {
                        fi.SetValue(instance, new BPISkybox(resourceName));
                    }
                    else if(pi != null) {
                        pi.SetValue(instance, new BPISkybox(resourceName), null);
                    }
                }
            }
            if(bpinst.Name != resourceName) {
                BaseProp bp = instance as BaseProp;
                if(bp) {
                    bp.OnModified(memberInfo.Name);
                }
                else {
                    DebugEx.LogError("Only BaseProps should be modified");
                }
            }
        }

        ambientTypeFilter = null;
    }


	/// <summary>
	/// Picker callback for spawn lists. The chosen resource is expected to be a prefab carrying a
	/// Spawner, and that Spawner's defaultSpawn name is appended to the list as a new BPInstance. A
	/// missing prefab or Spawner is logged, and an empty defaultSpawn adds nothing.
	/// </summary>
	public static void SpawnSelected(string resourceName, MemberInfo mi, object instance)
	{
		List<BPInstance> valueObject = null;
		PropertyInfo pi = mi as PropertyInfo;
		FieldInfo fi = mi as FieldInfo;
		if (fi != null) {
			valueObject = ((List<BPInstance>)fi.GetValue (instance));
		} else if (pi != null) {
			valueObject = ((List<BPInstance>)pi.GetValue (instance, null));
		}
		if(valueObject == null) {
			DebugEx.LogError("Cannot add selected to a null spawn list");
			return;
		}

		string defaultSpawn = string.Empty;
		GameObject go = AtmoResources.Get(resourceName);
		if(go) 
		{
			Spawner sp = go.GetComponent<Spawner>();
			if (sp)
			{
				defaultSpawn = sp.defaultSpawn;
			} else {
				DebugEx.LogError ("Spawner not found on: " + resourceName);
			}
		} else {
			DebugEx.LogError("prefab not found: " + resourceName);
		}
		if (!string.IsNullOrEmpty(defaultSpawn))
		{
			valueObject.Add(new BPInstance(defaultSpawn));
			Popup.RequestAutoResize(GridMouse.PropertiesPopup);
		}
	}



    /// <summary>
    /// Signature of picker callbacks: the chosen resource name plus the member and owner stored
    /// when the picker was opened.
    /// </summary>
    public delegate void MapItemSelected(string resourceName, MemberInfo mi, object instance);

    //Atmo skybox, music
    private static Vector2 mapItemDialogScrollPosition = Vector2.zero;
    /// <summary>
    /// Resource names offered by MapItemDialog, set by the button that opens it.
    /// </summary>
    private static string[] resourceList = null;
    private static string mapItemDialogTitle = string.Empty;
    /// <summary>
    /// Callback MapItemDialog runs when an icon is clicked; cleared whenever the dialog closes.
    /// </summary>
    public static MapItemSelected mapItemSelected;
    /// <summary>
    /// Lays out resource icons in rows of MAPITEM_DIALOG_COLUMN_NUMBER inside a scroll view. Only
    /// resources with a MapItem component get a button and advance j, so skipped names leave no
    /// gaps. With seven usable resources, row one holds j 0–4 and ends after j 4; row two holds j
    /// 5–6 and is closed by the check after the loop. Picking an icon or pressing CLOSE clears the
    /// callback and edited member and resets the scroll position.
    /// </summary>
    public static DialogAction MapItemDialog(Popup popup) {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, mapItemDialogTitle);
        GUILayoutEx.BeginDialog(popup.area);

        mapItemDialogScrollPosition = GUILayout.BeginScrollView(mapItemDialogScrollPosition, false, true);
        GUILayout.BeginVertical(GUILayout.Width(popup.area.width - 65));

        if( resourceList != null && resourceList.Length > 0) {
            int j = 0;
            bool newRow = true;
            foreach(string o in resourceList) {
                MapItem am = AtmoResources.GetComponentFromResource<MapItem>(o);
                if(am) {
                    if(newRow) {
                        GUILayout.BeginHorizontal();
                        newRow = false;
                    }
                    if(GUILayout.Button(am.icon, Skins.AtmoSkin.ButtonMapItem)) {
                        // The callback receives the member and owner stored when the picker was
                        // opened, before they are cleared below.
                        if(mapItemSelected != null) {
                        mapItemSelected(o, currentEditingField, currentEditingFieldOwner);
                        }
                        mapItemSelected = null;
                        currentEditingFieldOwner = null;
                        currentEditingField = null;
                        mapItemDialogScrollPosition = Vector2.zero;
                        action = DialogAction.Close;
                    }
                    if(j % MAPITEM_DIALOG_COLUMN_NUMBER == (MAPITEM_DIALOG_COLUMN_NUMBER - 1)) {
                        newRow = true;
                        GUILayout.EndHorizontal();
                    }
                    j++;
                }
            }
            if(!newRow) {
                GUILayout.EndHorizontal();
            }
        }

        GUILayout.EndVertical();
        GUILayout.EndScrollView();

        GUILayoutEx.EndDialog();
        GUILayoutEx.BeginDialogButtonArea(popup.area);

        if(GUILayoutEx.Button("CLOSE", ButtonSound.yes)) {
            mapItemSelected = null;
            currentEditingFieldOwner = null;
            currentEditingField = null;
            mapItemDialogScrollPosition = Vector2.zero;
            action = DialogAction.Close;
        }

        GUILayoutEx.EndDialogButtonArea();

        return action;
    }

    //GO Item Stuff
    public static int currentEditingFieldIndex = 0;
    private static Vector2 BPIDialogScrollPosition = Vector2.zero;
    private static string BPIDialogTitle = string.Empty;

    public static int editingBPInstanceIndex = -1;
    /// <summary>
    /// BPInstance whose properties BPInstanceDialog shows; set by the edit buttons of the list and
    /// ambient drawers.
    /// </summary>
    private static BPInstance currentEditingBPInstance = null;
    /// <summary>
    /// Object holding the list whose BPInstance is being edited; the customizer uses it to find and
    /// reset its Spawner.
    /// </summary>
    private static object currentEditingBPInstanceOwner = null;
    /// <summary>
    /// Owner of the member being edited or picked: a BaseProp, or a BPInstance while a list entry
    /// is edited.
    /// </summary>
    public static object currentEditingFieldOwner = null;
    /// <summary>
    /// Member being edited by a popup or GridMouse pick; read by PickCell, EnumComboBox,
    /// AtmoMusicDataGUI, the trigger helpers and the customizer.
    /// </summary>
    public static MemberInfo currentEditingField = null;

    /// <summary>
    /// Lists the HintTitled properties of currentEditingBPInstance that are not marked
    /// HideOnBPInstance, using the same row drawer as props with currentEditingFieldOwner as owner.
    /// A changed value is stored in its FieldValue and, when the owner is a BaseProp, reported
    /// through OnModified. If no property qualifies, the dialog logs a warning and closes on its
    /// first pass.
    /// </summary>
    public static DialogAction BPInstanceDialog(Popup popup) {
        int validProperties = 0;
        DialogAction action = DialogAction.None;

        //title
        GUILayoutEx.DrawTitle(popup.area, BPIDialogTitle);
        GUILayoutEx.BeginDialog(popup.area);

        //main area
        BPIDialogScrollPosition = GUILayout.BeginScrollView(BPIDialogScrollPosition, false, true);
        GUILayout.BeginVertical(GUILayout.Width(popup.area.width - 60));

        foreach(FieldValue fv in currentEditingBPInstance.GetProperties(false)) {            
            if(!fv.memberInfo.IsDefined(typeof(HintTitled), false))
                continue;
            if(fv.memberInfo.IsDefined(typeof(HideOnBPInstance), false))
                continue;
            validProperties++;
            GUILayoutEx.DrawHorizontalSeparator();
            object oldValue = fv.value;
            object newValue = DoGUI(fv.memberInfo, fv.value, currentEditingFieldOwner);
            if(oldValue.GetHashCode() != newValue.GetHashCode()) {
                fv.value = newValue;
                
                BaseProp bp = currentEditingFieldOwner as BaseProp;
                if(bp) {
                    bp.OnModified(fv.Name);
                }
            }
        }

        GUILayout.EndVertical();
        GUILayout.Space(10);

        GUILayout.EndScrollView();
        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area);

        if(GUILayout.Button("CLOSE", GUILayout.ExpandWidth(false))) {
            currentEditingField = null;
            currentEditingFieldOwner = null;
            currentEditingBPInstance = null;
            action = DialogAction.Close;
        }

        GUILayoutEx.EndDialogButtonArea();

        Tooltip.DrawTooltip();

        if(validProperties == 0) {
            DebugEx.LogWarning("This BPInstance has no editable properties. Closing dialog: " + BPIDialogTitle);
            action = DialogAction.Close;
        }

        return action;
    }

	/// <summary>
	/// Outside dev mode the list is hidden unless the member is named destinationCells.
	/// </summary>
	public static void DOGUIListVector3(ref List<Vector3> valueObject, MemberInfo fieldInfo, object instance) {
        if (!Game.DevMode && fieldInfo.Name != "destinationCells")
            return;

        int index = 0;
        bool changed = false;

        GUILayout.BeginVertical();
        for(int k = 0; k < valueObject.Count; k++) {

            GUILayout.BeginHorizontal();

            // Edit stores member, row and owner and switches the GridMouse brush to cell picking;
            // PickCell later writes the picked cell into that row.
            if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIEdit)) {
                currentEditingField = fieldInfo;
                currentEditingFieldIndex = k;
                currentEditingFieldOwner = instance;

                GridMouse.Instance.BrushSetMode = GridMouse.BrushMode.pickCell;
                Design.ResetDesignCursor();
            }

            if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIMinus)) {
                // k-- after RemoveAt keeps the element that shifted into slot k from being
                // skipped.
                valueObject.RemoveAt(k);
                k--;
                changed = true;
            }
            
            GUILayoutEx.Label("#" + (index + 1), Color.white);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            index++;
        }

        GUILayout.Space(5);
        GUILayout.BeginHorizontal();
        if(GUILayout.Button(string.Empty, Skins.InGameSkin.BPIAdd)) {
            // A new point starts at the owner's transform position, or at its MapItem's cell
            // position when there is one, and is immediately made the row to pick.
            Vector3 worldPos = Vector3.zero;
            MonoBehaviour mb = instance as MonoBehaviour;
            if(mb) {
                worldPos = mb.transform.position;
                MapItem mapItem = mb.gameObject.FindInParents<MapItem>();
                if(mapItem)
                    worldPos = mapItem.CellPosition;
            }
            valueObject.Add(worldPos);
            changed = true;
            currentEditingField = fieldInfo;
            currentEditingFieldIndex = valueObject.Count - 1;
            currentEditingFieldOwner = instance;

            GridMouse.Instance.BrushSetMode = GridMouse.BrushMode.pickCell;
            Design.ResetDesignCursor();
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();

        // Returning a new list object gives it a different reference hash, which lets DoGUI's hash
        // comparison notice the change and write the member back.
        if(changed) {
            List<Vector3> newList = new List<Vector3>();
            newList.AddRange(valueObject);
            valueObject = newList;
        }
    }

    /// <summary>
    /// Receives a picked cell position and writes it into the stored row of the List&lt;Vector3&gt;
    /// field. Only fields are handled; properties are ignored. An index outside the list logs an
    /// error and changes nothing.
    /// </summary>
    public static void PickCell(Vector3 value) {
        if (currentEditingField != null && currentEditingFieldOwner != null) {
            FieldInfo fi = currentEditingField as FieldInfo;
            if (fi != null && fi.FieldType == typeof(List<Vector3>)) {
                List<Vector3> list = (List<Vector3>)fi.GetValue(currentEditingFieldOwner);
                if (currentEditingFieldIndex >= 0 && currentEditingFieldIndex < list.Count) {
                    list[currentEditingFieldIndex] = value;
                    fi.SetValue(currentEditingFieldOwner, list);
                }
                else
                    DebugEx.LogError("Editing index out of bounds: " + currentEditingFieldIndex);
            }
        }
    }

    /// <summary>
    /// Shows the bounds' center and size in dev mode; PICK AREA stores member and owner and
    /// switches the GridMouse brush to area picking. The value itself is left unchanged here.
    /// </summary>
    public static void DoGUIBounds(ref Bounds valueObject, MemberInfo memberInfo, object instance) {
        GUILayout.BeginHorizontal();
        if (Game.DevMode) {
            GUILayout.BeginVertical();
            GUILayout.Label("Center " + valueObject.center);
            GUILayout.Label("Size " + valueObject.size);
            GUILayout.EndVertical();
        }
        if(GUILayout.Button("PICK AREA")) {
            currentEditingField = memberInfo;
            currentEditingFieldOwner = instance;

            GridMouse.Instance.BrushSetMode = GridMouse.BrushMode.pickArea;
            Design.ResetDesignCursor();
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// LocalBounds reuses the Bounds drawer on its inner bounds and assigns the copy back, because
    /// Bounds is a struct.
    /// </summary>
    public static void DoGUILocalBounds(ref LocalBounds valueObject, MemberInfo memberInfo, object instance) {
        Bounds b = valueObject.bounds;
        DoGUIBounds(ref b, memberInfo, instance);
        valueObject.bounds = b;
    }

    /// <summary>
    /// MapItem owning the prop being edited; null when nothing is being edited or the owner is not
    /// a BaseProp, such as a BPInstance.
    /// </summary>
    public static MapItem CurrentEdittingMapItem {
        get {
            if(currentEditingFieldOwner == null)
                return null;
            BaseProp bp = currentEditingFieldOwner as BaseProp;
            if(bp == null)
                return null;
            return MapItem.FindInParents(bp.gameObject);
        }
    }

    /// <summary>
    /// Adds a picked condition to the trigger being edited. For a public trigger (member not marked
    /// Local), a Local condition is refused with a warning. A LocalOnItem condition from another
    /// MapItem lacking public conditions first has that item call MakePublicConditions. The trigger
    /// is then extended only when the edited member is a field, and the owning prop is notified. A
    /// null condition does nothing.
    /// </summary>
    public static void AddConditionToCurrentTrigger(FieldInstance condition) {
        if(condition != null) {
		    BaseProp selectedBaseProp = condition.instance as BaseProp;
		    MapItem targetMapItem = (selectedBaseProp) ? MapItem.FindInParents(selectedBaseProp.gameObject) : null;

		    //we cannot add a local condition to public trigger
		    if(!CurrentEditingFieldLocal) {
			    if(condition.memberInfo.IsDefined(typeof(Local), true)) {
				    DebugEx.LogWarning("Cannot add a LOCAL condition to a PUBLIC trigger");
				    return;
                }
				//also if the condition is local-on-item | make the source public
				if( condition.memberInfo.IsDefined(typeof(LocalOnItem), true) &&
				    targetMapItem != CurrentEdittingMapItem &&
				    !targetMapItem.HasPublicConditions() ) {
					targetMapItem.MakePublicConditions();
				}
            }
            
            FieldInfo fi = currentEditingField as FieldInfo;
            if(fi != null) {
                Trigger t = CurrentEditingTrigger;
                if(t != null) {
                    t.AddCondition(condition);
                    BaseProp bp = currentEditingFieldOwner as BaseProp;
                    if(bp) {
                        bp.OnModified(fi.Name);
                    }
                }
            }
        }
    }

    
    /// <summary>
    /// Value of the edited member as a Trigger; null for properties or non-Trigger values.
    /// </summary>
    private static Trigger CurrentEditingTrigger {
        get {
            FieldInfo fi =  currentEditingField as FieldInfo;
            if(fi != null) {
                return fi.GetValue(currentEditingFieldOwner) as Trigger;
            }
            return null;
        }
    }

    /// <summary>
    /// Whether the edited trigger member is marked Local; requires currentEditingField to be set.
    /// </summary>
    public static bool CurrentEditingFieldLocal {
        get {
            return currentEditingField.IsDefined(typeof(Local), true);
        }
    }

    /// <summary>
    /// Draws a trigger editor with a Not checkbox and an All/Any switch bound to AndOperations.
    /// Each FieldInstance token gets a row with a remove button and the title of its first
    /// Condition attribute; tokens of other kinds are not listed. Below come an add button that
    /// switches GridMouse to object picking and, for BaseProp owners, a Reset button.
    /// </summary>
    public static void DoGUITrigger(ref Trigger trigger, HintTitled hint, MemberInfo memberInfo, object instance) {
        BaseProp bp = instance as BaseProp;

        GUILayout.BeginVertical();

        GUILayout.BeginHorizontal();
		trigger.isNegated = GUILayout.Toggle(trigger.isNegated, string.Empty, Skins.AtmoSkin.CheckBox);
		GUILayout.Space ( 5 );
		GUILayout.Label("Not", Skins.AtmoSkin.OPMiniOption);
		GUILayout.Space ( 5 );
        trigger.AndOperations = GUILayoutEx.Toggle(trigger.AndOperations, "All Conditons", "Any Conditon", GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();

		GUILayout.Space ( 5 );

        int valueIndexToRemove = -1;
        foreach(object o in trigger.Tokens) {
            FieldInstance fi = o as FieldInstance;
            if(fi != null) {
                GUILayout.BeginHorizontal();
                object[] fondCondition = fi.memberInfo.GetCustomAttributes(typeof(Condition), false);

                if(GUILayoutEx.Button(string.Empty, Skins.InGameSkin.BPIMinus, ButtonSound.yes)) {
                    // Only the index is recorded during the foreach; the token is removed after
                    // the loop.
                    valueIndexToRemove = trigger.Tokens.IndexOf(fi);
                }

                // On Repaint the last rect is the remove button just drawn; hovering it sets
                // TriggerRenderer.hoveredToken to that token.
                if(Event.current.type == EventType.Repaint) {
                    Rect rToken = GUILayoutUtility.GetLastRect();
                    if(rToken.Contains(Event.current.mousePosition)) {
                        TriggerRenderer.hoveredToken = fi;
                    }
                }
                
                foreach(Condition cond in fondCondition) {
                    GUILayout.Label(cond.title);
                    break;
                }
                GUILayout.EndHorizontal();
            }
        }
        // A clicked button marks the event Used, so the removal runs on that event pass; the
        // trigger member is then reported via OnModified and the popup resized.
        if(Event.current.type == EventType.Used && valueIndexToRemove >= 0) {
            trigger.RemoveTokenAt(valueIndexToRemove);
            if(bp) {
                bp.OnModified(memberInfo.Name);
            }
            Popup.RequestAutoResize(GridMouse.PropertiesPopup);
        }

		GUILayout.Space ( 5 );
        GUILayout.BeginHorizontal();
        if(GUILayoutEx.Button(string.Empty, Skins.InGameSkin.BPIAdd, ButtonSound.yes)) {
            currentEditingField = memberInfo;
            currentEditingFieldOwner = instance;

            // The member and owner stored here are what CurrentEditingTrigger and
            // AddConditionToCurrentTrigger read when an object is picked.
            GridMouse.Instance.BrushSetMode = GridMouse.BrushMode.pickObject;

            Design.ResetDesignCursor();
        }
        GUILayout.FlexibleSpace();
        if(bp && GUILayout.Button("Reset")) {
            trigger.SetDefaultCondition(bp, memberInfo.Name);
            bp.OnModified(memberInfo.Name);
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    /// <summary>
    /// We keep a reference of the MemberInfo of our Enum
    /// </summary>
    /// <param name="valueObject">
    /// A <see cref="Enum"/>
    /// </param>
    /// <param name="memberInfo">
    /// A <see cref="MemberInfo"/>
    /// </param>
    /// <param name="instance">
    /// A <see cref="System.Object"/>
    /// </param>
    public static void DoGUIEnum(ref Enum valueObject, MemberInfo memberInfo, object instance) {
        // Shows the current enum label in a combo box whose dropdown is EnumComboBox. Opening it
        // stores member and owner, because the choice is written straight into the member from the
        // dropdown, not returned through valueObject.
        string[] menuItems = EnumLabels.GetLabels(valueObject.GetType());
        string currentOption = EnumLabels.GetLabel(valueObject);

        if(GUILayoutEx.ComboBox(currentOption, menuItems.Length, EnumComboBox, Design.Instance, Skins.LevelBrowserSkin.ComboBoxLabel, Skins.LevelBrowserSkin.ComboBoxDropdownButton, GUILayout.ExpandWidth(true))) {
            currentEditingField = memberInfo;
            currentEditingFieldOwner = instance;
        }
    }

    /// <summary>
    /// Lists enum labels and, on a click, parses the enum name at the same index and writes it into
    /// the stored member. Label i must therefore belong to Enum.GetNames entry i, and the label
    /// array must not be longer. The dropdown closes after any choice, or at once with an error
    /// when the stored member is missing or not an enum.
    /// </summary>
    public static DialogAction EnumComboBox(Popup popup) {
        DialogAction action = DialogAction.None;
        FieldInfo fi = currentEditingField as FieldInfo;
        PropertyInfo pi = currentEditingField as PropertyInfo;
        Type t = null;
        if(fi != null) {
            t = fi.FieldType;
        }
        else if(pi != null) {
            t = pi.PropertyType;
        }

        if(t != null && t.IsEnum) {
            string[] nenums = Enum.GetNames(t);
            string[] enums = EnumLabels.GetLabels(t);
            for(int i = 0, count = enums.Length; i < count; i++) {
                if(GUILayout.Button(enums[i].CamelToTitleCase(), Skins.LevelBrowserSkin.ComboBoxDropdownOption)) {
                    if(Enum.IsDefined(t, nenums[i])) {
                        Enum enumVal = (Enum)Enum.Parse(t, nenums[i]);
                        if(fi != null) {
                            fi.SetValue(currentEditingFieldOwner, enumVal);
                        }
                        else if(pi != null) {
                            pi.SetValue(currentEditingFieldOwner, enumVal, null);
                        }
                    }
                    action = DialogAction.Close;
                }
            }
        }
        else {
            DebugEx.LogError((t == null) ? "Type cannot be null!" : "Type must be enum type!");
            action = DialogAction.Close;
        }

        return action;
    }

    /// <summary>
    /// EDIT stores member and owner and opens AtmoMusicDataGUI in a popup inset 25 px on each side;
    /// on a 1920×1080 screen it is 1870×1030 at (25, 25). PLAY and STOP set or clear selectedMusic
    /// with this data.
    /// </summary>
    public static void DoGUIAtmoMusicData(ref AtmoMusicData valueObject, MemberInfo memberInfo, object instance) {
        GUILayout.BeginHorizontal();
        if(GUILayout.Button("EDIT", GUILayout.Width(70))) {

            selectedMusic = valueObject;

            currentEditingField = memberInfo;
            currentEditingFieldOwner = instance;

            float screenWidth = Screen.width - 50;
            float screenHeight = Screen.height - 50;
            Popup.Create(Design.Instance, AtmoMusicDataGUI, new Rect( ( Screen.width - screenWidth ) / 2.0f, ( Screen.height - screenHeight ) / 2.0f, screenWidth, screenHeight ), DialogBehaviour.standard);
        }
        if(selectedMusic != null) {
            if(GUILayout.Button("STOP", GUILayout.Width(70))) {
                selectedMusic = null;
            }
        }
        else if(GUILayout.Button("PLAY", GUILayout.Width(70))) {
            selectedMusic = valueObject;
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Re-reads the AtmoMusicData from the stored field on every pass and lets it draw its own
    /// editor, with the owner passed as a MonoBehaviour; property members yield no value. CLOSE
    /// clears the preview selection but leaves the stored member.
    /// </summary>
    public static DialogAction AtmoMusicDataGUI(Popup popup) {
        AtmoMusicData val = null;

        FieldInfo fi = currentEditingField as FieldInfo;
        if(fi != null && fi.FieldType == typeof(AtmoMusicData)) {
            val = (AtmoMusicData)fi.GetValue(currentEditingFieldOwner);
        }

        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Atmo Music");
        GUILayoutEx.BeginDialog(popup.area);

        if(val) {
            val.DoGUI(currentEditingFieldOwner as MonoBehaviour);
        }

        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area);

        if(selectedMusic != null) {
            if(GUILayout.Button("STOP", GUILayout.Width(70))) {
                selectedMusic = null;
            }
        }
        else if(GUILayout.Button("PLAY", GUILayout.Width(70))) {
            selectedMusic = val;
        }

        if(GUILayout.Button("CLOSE", GUILayout.ExpandWidth(false))) {
            action = DialogAction.Close;
            selectedMusic = null;
        }

        GUILayoutEx.EndDialogButtonArea();

        Tooltip.DrawTooltip();

        return action;
    }

    /// <summary>
    /// Static On/Off/Custom flags shared by each AbilitiesOptions drawn. They start at On and are
    /// written into the options only when a toggle changes; only the first two are drawn.
    /// </summary>
    static bool[] abilitiesToggles = { true, false, false };
	public static void DOGUIAbilities(AbilitiesOptions abilities) {
        bool oldOn, oldOff;
        bool changed = false;
        
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Space(10);
        GUILayout.BeginHorizontal();
        oldOn = abilitiesToggles[0];
        abilitiesToggles[0] = GUILayout.Toggle(abilitiesToggles[0], string.Empty, Interface.Skin.FindStyle("Toggle"));
		GUILayout.Label("On", Skins.AtmoSkin.OPMiniOption);
        GUILayout.Space(20);
        if(abilitiesToggles[0] != oldOn) {
            ResetAbilitiesToggles(0);
            changed = true;
        }
        oldOff = abilitiesToggles[1];
        abilitiesToggles[1] = GUILayout.Toggle(abilitiesToggles[1], string.Empty, Interface.Skin.FindStyle("Toggle"));
		GUILayout.Label("Off", Skins.AtmoSkin.OPMiniOption);
        GUILayout.Space(20);
        if(abilitiesToggles[1] != oldOff) {
            ResetAbilitiesToggles(1);
            changed = true;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        if(changed) {
            // Turning On off while Off is already off leaves both false, which maps to Custom;
            // turning either on clears the other through ResetAbilitiesToggles.
            abilities.currentState = abilitiesToggles[0] ? AbilitiesOptions.AbilitiesState.On : ( abilitiesToggles[1] ) ? AbilitiesOptions.AbilitiesState.Off : AbilitiesOptions.AbilitiesState.Custom;
            DebugEx.LogWarning("** Abilities set to: " + abilities.currentState);
        }
    }

    /// <summary>
    /// Clears each flag except the given index, so turning one toggle on behaves like a radio
    /// button.
    /// </summary>
    private static void ResetAbilitiesToggles(int index) {
        for(var i = 0; i < abilitiesToggles.Length; i++) {
            if(i != index) {
                abilitiesToggles[i] = false;
            }
        }
    }

    /// <summary>
    /// Starts camera waypoint placement and refuses clients. The brush switches to waypoint mode.
    /// For the item whose properties are open, a mi_waypoint_rotation item is looked up at its
    /// position, rotation and layer and placed there if missing. When a waypoint item exists, the
    /// item's MovingProp steps are recomputed and the FollowCamera is moved onto the last used
    /// step.
    /// </summary>
    public static void DOGUICameraWaypoints() {
        if(GUILayoutEx.Button("SET WAYPOINTS", ButtonSound.yes)) {
            if(NetworkEx.isClient) {
                DebugEx.LogError("Clients cannot set waypoints for now.");
                return;
            }            
            if(GridMouse.Instance) {
                GridMouse.Instance.BrushSetMode = GridMouse.BrushMode.cameraWaypoint;
                Design.ResetDesignCursor();

                MapItem cameraItem = GridMouse.PropertiesSource;
                MapItem pointProp = null;
                if(cameraItem) {
                    GameObject go = AtmoResources.Get("mi_waypoint_rotation");
                    if(go) {
                        MapItem mapItemToInstantiate = go.GetComponent<MapItem>();
                        if(mapItemToInstantiate) {
                            // Map.Get runs again after Map.Set so pointProp refers to the placed
                            // item, which is also recorded as GridMouse's last set item.
                            pointProp = Map.Get(cameraItem.AssignedPosition, cameraItem.WorldRotation, mapItemToInstantiate.layer);
                            if(pointProp == null) {
                                Map.Set(go, cameraItem.WorldPosition, cameraItem.WorldRotation, 1.0f, string.Empty);
                                pointProp = Map.Get(cameraItem.AssignedPosition, cameraItem.WorldRotation, mapItemToInstantiate.layer);
                                GridMouse.Instance.lastSetMapItem = pointProp;

                                DebugEx.Log("The starting camera item waypoint has been set");
                            }
                        }
                    }
                }

                if(pointProp) {
                    MovingProp movingProp = cameraItem.GetComponentInChildren<MovingProp>();
                    if(movingProp) {
                        if(!movingProp.ComputeSteps(true)) {
                            DebugEx.LogWarning("Could not compute steps");
                        }

                        MovingProp.Step lastUsedStep = movingProp.LastUsedStep;
                        if(lastUsedStep != null) {
                            FollowCamera cam = FollowCamera.Instance;
                            if(cam) {
                                DebugEx.Log("Moving camera to the last used step");
                                GridMouse gmouse = GridMouse.Instance;
                                cam.FreeMoveTargetPosition = lastUsedStep.Position;
                                cam.headNormal = gmouse.GridNormal;
                                cam.Forward = lastUsedStep.Rotation.QuaternionForward();
                                // Distance 0 places the camera at the step itself, facing the
                                // forward vector of the step's rotation, with its head normal
                                // taken from the grid.
                                cam.distance = 0;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Temporary character spawned for customization; non-null while a customization session is
    /// open.
    /// </summary>
    private static UnityEngine.GameObject currentCustomizingGameObject = null;
    /// <summary>
    /// Spawn position for that character, from the camera or from the list owner.
    /// </summary>
    private static Vector3 currentCustomizingSpawnPosition = Vector3.zero;
    /// <summary>
    /// Offers a Customize button for BPInstance owners when not a client. It clears the list
    /// owner's spawned objects, then spawns the instance's prefab once, 1.5 units above the owner
    /// against gravity or at the camera. With gravity (0, -9.81, 0), that is the owner position +
    /// (0, 1.5, 0). The copy gets the BPInstance's settings, AI thinking off and no return to its
    /// spawner, and becomes Customization.MyCharacterGO. The game then switches in-game with the
    /// customization popup requested, and CharacterSaved finishes the session.
    /// </summary>
    public static void DoGUICustomizer(ref string valueObject, MemberInfo memberInfo, object instance) {
		BPInstance bpInstance = instance as BPInstance;

        GUILayout.BeginVertical();

        GUILayout.BeginHorizontal();
        if (bpInstance != null && !NetworkEx.isClient) {
	        if(GUILayoutEx.Button("Customize", ButtonSound.yes, GUILayout.ExpandWidth(false))) {
                Quaternion srcRot = Quaternion.identity;
                FollowCamera cam = FollowCamera.Instance;
                if (cam) {
                    currentCustomizingSpawnPosition = cam.transform.position;
                    srcRot = cam.transform.rotation;
                }
                if (currentEditingBPInstanceOwner != null) {
                    MonoBehaviour bpOwner = currentEditingBPInstanceOwner as MonoBehaviour;
                    if (bpOwner) {
                        Spawner spawner = bpOwner.GetComponentInChildren<Spawner>();
                        if (spawner) {
                            DebugEx.LogWarning("SPAWNER FOUND!!!!");
                            spawner.DestroySpawnedObjects();
                        }
                        currentCustomizingSpawnPosition = bpOwner.transform.position - Physics.gravity.normalized * 1.5f;
                    }
                }

                if (currentCustomizingGameObject == null) {
		            // Only one customizing character exists at a time; pressing again reuses it.
		            currentCustomizingGameObject = Net.Instantiate(bpInstance.Name, currentCustomizingSpawnPosition, srcRot);
                    bpInstance.Apply(currentCustomizingGameObject);
	            }
                
                if (currentCustomizingGameObject) {
                    // Tells CharacterSaved which property of the BPInstance receives the result.
                    currentEditingField = memberInfo;
                    CharacterAI srcAI = currentCustomizingGameObject.GetComponent<CharacterAI>();
                    if (srcAI) {
                        srcAI.allowThinking = false;
                    }
                    Spawnable sp = currentCustomizingGameObject.GetComponent<Spawnable>();
                    sp.returnToSpawner = false;
                    Customization.MyCharacterGO = currentCustomizingGameObject;
				    NetPlayer.DisableSpawningForSomeFrames();
				    Game.SwitchToIngame();
				    Ingame.CCPopupRequest(false, true);
                }
	        }
        }
        else {
            GUILayout.Label("BPInstance not found " + instance.GetType() + " " + memberInfo.Name); 
        }
        GUILayout.EndHorizontal();

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Completes customization. Customizers other than the current temporary character are ignored.
    /// The character's startingResources go into the matching property of the edited BPInstance,
    /// then the character is destroyed, the owner's Spawner restored and the session state cleared.
    /// </summary>
    public static void CharacterSaved(Customizer c) {
        DebugEx.LogWarning("CharacterSaved " + c);
        if (c.gameObject != currentCustomizingGameObject || currentCustomizingGameObject == null)
            return;
        
        BPInstance bpInstance = currentEditingFieldOwner as BPInstance;
        if (bpInstance != null) {
            foreach (FieldValue fv in bpInstance.GetProperties(false))
                if (fv.memberInfo == currentEditingField)
                    fv.value = c.startingResources;
        }
        Net.Destroy(currentCustomizingGameObject);

        if (currentEditingBPInstanceOwner != null) {
            MonoBehaviour bpOwner = currentEditingBPInstanceOwner as MonoBehaviour;
            if (bpOwner) {
                Spawner spawner = bpOwner.GetComponentInChildren<Spawner>();
                if (spawner) {
                    spawner.Restore();
                }
            }
        }
        currentCustomizingGameObject = null;
        currentEditingField = null;
    }
    /// <summary>
    /// Returns the first HintTitled attribute declared on the member, or null when there is none.
    /// </summary>
    public static HintTitled GetFieldHintTitled(MemberInfo memberInfo) {
        foreach(HintTitled hint in memberInfo.GetCustomAttributes(typeof(HintTitled), false))
            return hint;
        return null;
    }

	/// <summary>
	/// Walks the BaseProps under the map, inactive ones included, and skips those under this prop's
	/// own MapItem. When this prop has no MapItem, other props without one are skipped too, since
	/// both lookups return null. From the rest, conditions tied to this prop are stripped out of
	/// public Trigger fields, those not marked Local. Only fields are scanned, not properties. A
	/// prop that lost references is notified via OnModified, and the elapsed time is logged.
	/// </summary>
	public void RemoveMyLocalConditionsFromAllPublicTriggers() {
        float pstart = Time.realtimeSinceStartup;

        MapItem myMapItem = MapItem.FindInParents(gameObject);

        //Get all BaseProps
        foreach(BaseProp bp in Map.Instance.GetComponentsInChildren<BaseProp>(true)) {

			MapItem otherMapItem = MapItem.FindInParents(bp.gameObject);
			if(myMapItem == otherMapItem) {
				continue;
            }
		
		//Get all properties
        foreach(FieldInfo fi in bp.GetType().GetFields()) {

            //and find all triggers
            if(fi.FieldType == typeof(Trigger)) {

                //That are public
                if(fi.IsDefined(typeof(Local), true))
                    continue;

                Trigger t = (Trigger)fi.GetValue(bp);

                if(t != null) {
                    // A count of zero means the trigger held no such conditions, so no log or
                    // notification follows.
                    int rCount = t.RemoveLocalConditionsFrom(this);
                    if(rCount != 0) {
                        DebugEx.Log(string.Empty + 
                                        bp.name + 
                                        " has removed " + 
                                        rCount + 
                                        " references to " + 
                                        name);
                        bp.OnModified(fi.Name);
                    }
                }
            }
        }
    }
        DebugEx.Log("Removing references to: " + name + " took: " + (Time.realtimeSinceStartup - pstart));
    }
}
