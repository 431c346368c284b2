using UnityEngine;

/// <summary>
/// Текст обратной связи, который содержит условия 
/// своего появления и скрытия.
/// </summary>
class RuleFeedback : FeedbackItem
{
    public string name;
    public string feedbackDescription;
    public string title;
    public string value;
    public string initialValue;
    public bool isActive;
    public TestRuleMethod testRule;

    /// <summary>
    /// Returns whether the notice applies to the given player.
    /// </summary>
    public delegate bool TestRuleMethod(NetPlayer player);

    public RuleFeedback(string name, string title, string value)
    {
        this.name = name;
        this.title = title;
        this.value = value;
    }
}
