/*
 * Emulates one touch with the left mouse button, keeping a list of at most one touch; Update must
 * be called once per frame. A press adds a Began touch. While the button is held, later calls
 * switch it to Moved or Stationary and record the position delta. On release it is marked Ended
 * with zero delta for one call, then removed on the next call if the button is still up. The
 * static readers expose this state, and touches returns a new array each time.
 */
using UnityEngine;

public class iPhoneInput : Object{
    private static iPhoneTouch mouseTouch;
    /// <summary>
    /// Real time of the previous Update call, used for deltaTime.
    /// </summary>
    private static float lastTime = 0;
    private static System.Collections.Generic.List<iPhoneTouch> _touches = new System.Collections.Generic.List<iPhoneTouch>();

    private static Vector3 _acceleration = Vector3.zero;
    private static iPhoneOrientation _orientation = iPhoneOrientation.Unknown;

    public static iPhoneTouch[] touches
    {
        get
        {
            return _touches.ToArray();
        }
    }

    public static int touchCount
    {
        get
        {
            return _touches.Count;
        }
    }

    public static Vector3 acceleration
    {
        get
        {
            return _acceleration;
        }
    }
    
    public static iPhoneOrientation orientation{
        get{
            return _orientation;
        }
    }

    public static void Update(){
        //emulate a single touch with the mouse
        if (_touches.Count == 0){
            if (Input.GetMouseButton(0)){
                iPhoneTouch touch = new iPhoneTouch();
                touch.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                touch.phase = iPhoneTouchPhase.Began;
                _touches.Add(touch);
            }
        }
        else{
            iPhoneTouch touch = _touches[0];
            // Measures real time since the previous Update call, not since the touch began.
            touch.deltaTime = Time.realtimeSinceStartup - lastTime;
            if (Input.GetMouseButton(0)){
                // Stationary only when x and y match the stored position exactly.
                bool stationary = Input.mousePosition.x == touch.position.x && Input.mousePosition.y == touch.position.y;
                touch.deltaPosition = new Vector2(Input.mousePosition.x - touch.position.x, Input.mousePosition.y - touch.position.y);
                touch.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                touch.phase = stationary ? iPhoneTouchPhase.Stationary : iPhoneTouchPhase.Moved;
                _touches[0] = touch;
            }else{
                // A touch already marked Ended is removed, so Ended is reported for exactly one
                // frame.
                if (touch.phase == iPhoneTouchPhase.Ended){
                    _touches.RemoveAt(0);
                }else{
                    touch.deltaPosition = Vector2.zero;
                    touch.phase = iPhoneTouchPhase.Ended;
                    _touches[0] = touch;
                }

            }
        }
        lastTime = Time.realtimeSinceStartup;
    }
}
