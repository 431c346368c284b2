/*
 * Once restored, the item stays opaque for half of durationTime, then fades its colors each Update
 * until it hides itself; Restore must run first to set the start time.
 */
using UnityEngine;

class VisualFeedback : FeedbackItem
{
    public string name;
    public bool isFading;
    public float fadeY;
    private float startTime;
    public float durationTime;
    public Color mainColor = Color.white;
    public Color shadowColor = Color.black;
    private float alpha = 1f;
    private float alphaStep = 2.5f;
    public FeedbackType feedbackType = FeedbackType.information;

    public VisualFeedback(GUIStyle style)
        : base(style)
    {
    }

    public VisualFeedback()
    { 
    }

    public override void Restore()
    {
        base.Restore();
        startTime = Time.realtimeSinceStartup;
        alpha = 1;
        mainColor = Color.white;
        shadowColor = Color.black;
    }

    public override void Update()
    {
        base.Update();

        // Fading begins after half the duration; for example, with durationTime 4 it starts 2
        // seconds after Restore.
        if (startTime + (durationTime * 0.5f) < Time.realtimeSinceStartup && !isFading)
        {
            isFading = true;
        }

        if (isFading)
        {
            // Alpha drops by 2.5 per unit of UpdateDeltaTime, so going from 1 to 0 takes a total
            // of 0.4.
            alpha -= alphaStep * TimeEx.UpdateDeltaTime;
            mainColor.a = alpha;
            shadowColor.a = alpha * 0.2f;
            if (alpha <= 0)
            {
                isVisible = false;
                isFading = false;

                // Clamping to zero undoes the overshoot from the last step.
                alpha = 0;
                mainColor.a = alpha;
                shadowColor.a = alpha;
            }
        }
    }
}
