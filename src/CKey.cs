/*
 * Wraps one bindable input (a keyboard key, a mouse button, a scroll direction, a joystick button,
 * or 0 for unbound) plus an optional on-screen touch rectangle. Draw shows a button labelled with
 * the binding; clicking it sets the options scheme to "Custom" and opens a modal popup whose
 * callback, KeyBindingDialog, waits for the next input and stores it. Gameplay polls IsPressed and
 * IsDown, which check the touch rectangle before the bound key. The static lastBindingTime is
 * shared by all instances and blocks Draw from reopening a dialog for half a second after any
 * binding completes.
 */
using UnityEngine;
using System;
using Object = UnityEngine.Object;

public class CKey {

    private KeyCode key;
    public Rect touchRect;

    /// <summary>
    /// Shared by every CKey. KeyBindingDialog sets it when a binding completes, and Draw ignores
    /// clicks until 0.5 s of real time have passed. For example, a Left Click captured at t=10.0
    /// cannot trigger a button under the cursor before t=10.5.
    /// </summary>
    public static float lastBindingTime = 0;
    
    public CKey(KeyCode keyCode){
        key = keyCode;
    }

    public bool HasValidRect{
        get{
            // A default Rect has zero size, so it means that no touch area is assigned.
            return touchRect.width > 0 && touchRect.height > 0;
        }
    }

    public void Draw(){
        // Key 0 is the unbound state and shows as an empty label. Mouse5 and Mouse6 stand for the
        // two scroll directions that the dialog records.
        string k = key == 0 ? string.Empty : key.ToString();
        if (key == KeyCode.Mouse0){
            k = "Left Click";
        }else if (key == KeyCode.Mouse1){
            k = "Right Click";
        }else if (key == KeyCode.Mouse2){
            k = "Click Scrollwheel";
        }else if (key == KeyCode.Mouse5){
            k = "Scrollwheel Down";
        }else if (key == KeyCode.Mouse6){
            k = "Scrollwheel Up";
        }
        // Real time is used for the cool-down, so it keeps running when Time.timeScale is zero.
        if (GUILayout.Button(k, Skins.AtmoSkin.OPKeyButton) && lastBindingTime + 0.5f < Time.realtimeSinceStartup){
            Options.CurrentScheme = "Custom";
			// Centres the 409x166 dialog with integer division. For example, a 1280x720 screen
			// gives x=(1280-409)/2=435 and y=(720-166)/2=277.
			Popup.Create(Interface.Instance, KeyBindingDialog, new Rect(((Screen.width -409) / 2), ((Screen.height - 166) / 2), 409, 166), DialogBehaviour.IsModal);
        }
    }

    /// <summary>
    /// Called by the popup for each GUI event while it is open. Returns Close once input is
    /// captured or cancelled, and None to keep waiting.
    /// </summary>
    public DialogAction KeyBindingDialog(Popup popup){

        bool keyDown = false;

        GUILayout.Label(string.Empty, Skins.AtmoSkin.OPKeyBindingDialog);

        if (Event.current.rawType == EventType.KeyDown){
            // Alpha1 to Alpha9 and Escape cancel without changing the binding. Use() consumes the
            // event so the keystroke goes no further.
            if (Event.current.keyCode >= KeyCode.Alpha1 && Event.current.keyCode <= KeyCode.Alpha9 || Event.current.keyCode == KeyCode.Escape){
                Event.current.Use();
                return DialogAction.Close;
            }else if (Event.current.keyCode == KeyCode.Delete){
                // Delete unbinds and closes without calling RemoveDuplicatedKeys or updating
                // lastBindingTime.
                key = 0;
                return DialogAction.Close;
            }else{
                keyDown = true;
                key = Event.current.keyCode;
            }
        }else if (Event.current.rawType == EventType.MouseDown){
            // Mouse buttons 3 and above fall through, so the dialog stays open.
            switch(Event.current.button){
                case 0://left mouse
                    key = KeyCode.Mouse0;
                    keyDown = true;
                    break;
                case 1://right mouse
                    key = KeyCode.Mouse1;
                    keyDown = true;
                    break;
                case 2://middle mouse
                    key = KeyCode.Mouse2;
                    keyDown = true;
                    break;
            }
        }else if (Event.current.rawType == EventType.ScrollWheel){
            // Positive delta.y is stored as Mouse5 ("Scrollwheel Down") and negative as Mouse6. A
            // zero delta is ignored.
            if (Event.current.delta.y > 0){
                key = KeyCode.Mouse5;
                keyDown = true;
            }else if (Event.current.delta.y < 0){
                key = KeyCode.Mouse6;
                keyDown = true;
            }
        }else{
            // Joystick buttons raise no GUI events, so on any other event type the first held
            // button from JoystickButton0 to JoystickButton19 is taken.
            for (KeyCode k = KeyCode.JoystickButton0; k <= KeyCode.JoystickButton19; k ++){
                if (Input.GetKey(k)){
                    keyDown = true;
                    key = k;
                    break;
                }
            }
        }
        
        if (keyDown){
            // Runs after key already holds the new value, so Options.RemoveDuplicatedKeys sees the
            // new binding.
            Options.RemoveDuplicatedKeys(this);
            lastBindingTime = Time.realtimeSinceStartup;
            Event.current.Use();
            return DialogAction.Close;
        }
        return DialogAction.None;
    }

    public bool IsMouseButton{
        get{
            return key == KeyCode.Mouse0 || key == KeyCode.Mouse1 || key == KeyCode.Mouse2 || key == KeyCode.Mouse3 || key == KeyCode.Mouse4 || key == KeyCode.Mouse5 || key == KeyCode.Mouse6;
        }
    }
    
    /// <summary>
    /// The touch rectangle is checked first. For a mouse binding that has a rect, an untouched rect
    /// returns false without reading the mouse, so clicks elsewhere do not count.
    /// </summary>
    public bool IsPressed{
        get{
            if (HasValidRect){
                if (InputEx.IsTouchingRect(touchRect)){
                    return true;
                }else if (IsMouseButton){
                    return false;
                }
            }
            if (key == 0){
                return false;
            }
            // Scroll bindings read the "Mouse ScrollWheel" axis: Mouse5 is true while the axis is
            // negative, and Mouse6 while it is positive.
            if (key == KeyCode.Mouse5){
                return Input.GetAxis("Mouse ScrollWheel") < 0;
            }
            else if (key == KeyCode.Mouse6){
                return Input.GetAxis("Mouse ScrollWheel") > 0;
            }
            return Input.GetKey(key);
        }
    }
    
    /// <summary>
    /// Edge-triggered version of IsPressed, using IsTouchingRectDown and GetKeyDown. Scroll
    /// bindings still test the axis level, so they report true on every frame the wheel moves.
    /// </summary>
    public bool IsDown{
        get{
            if (HasValidRect){
                if (InputEx.IsTouchingRectDown(touchRect)){
                    return true;
                }else if (IsMouseButton){
                    return false;
                }
            }
            if (key == 0){
                return false;
            }
            if (key == KeyCode.Mouse5){
                return Input.GetAxis("Mouse ScrollWheel") < 0;
            }
            else if (key == KeyCode.Mouse6){
                return Input.GetAxis("Mouse ScrollWheel") > 0;
            }
            return Input.GetKeyDown(key);
        }
    }
    
    /// <summary>
    /// Serialises as the enum's integer value, for example KeyCode.Space gives "32".
    /// </summary>
    public override string ToString(){
        return ((int)key).ToString();
    }
    public KeyCode Key{
        get{
            return key;
        }
        // Assigns directly, skipping RemoveDuplicatedKeys and the lastBindingTime cool-down.
        set{
            this.key = value;
        }
    }
}
