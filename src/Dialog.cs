using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Stack of modal dialogs drawn above other GUI; each draw function returns Close to be removed.
/// </summary>
public class Dialog : MonoBehaviour
{
    public delegate DialogAction Draw();
    public static Dialog instance;

    public List<Draw> drawingCalls = new List<Draw>();
    private List<Draw> toRemove = new List<Draw>();

    private void Awake()
    {
        // A second instance does not replace the first; Create always feeds the first one.
        if (instance)
        {
            DebugEx.LogWarning("There's already an instance of Popup");
            return;
        }
        instance = this;
    }

    // Static method to create a new dialog
    public static void Create(Draw drawingFunction)
    {
        if (instance)
            instance.drawingCalls.Add(drawingFunction);
    }

    private void OnGUI()
    {
        // Negative depth draws these dialogs in front of GUI with higher depth values.
        GUI.depth = -11;
        // Layout and Repaint go first to last so later dialogs paint on top; input events go last
        // to first so the topmost dialog handles them first.
        bool useFirstToLast = Event.current.type == EventType.Layout || Event.current.type == EventType.Repaint;
        
        int index = 0;
        int curDialog = useFirstToLast ? 0 : drawingCalls.Count - 1;
        while (index < drawingCalls.Count)
        {
            Draw dialog = drawingCalls[curDialog];
            DialogAction dialogAction = dialog();

            if (dialogAction == DialogAction.Close)
                toRemove.Add(dialog);
            ++index;
            curDialog = useFirstToLast ? curDialog + 1 : curDialog - 1;
        }
    }

    // Depending on the dialog return type, we might remove them. We do it here...
    // ...so we don't modify the list while drawing it
    private void LateUpdate()
    {
        for (int i = toRemove.Count - 1; i >= 0; --i)
        {
            // Each entry in toRemove is removed once, then the list is cleared.
            drawingCalls.Remove(toRemove[i]);
        }
        toRemove.Clear();
    }
}
