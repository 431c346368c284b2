/*
 * Shows a player's latest chat line in a TextMesh, wrapped to short lines, and blanks it eight
 * seconds later. Setting Text stops the previous timer, so each new line gets the full eight
 * seconds.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class ChatBubble : MonoBehaviour
{
  private const float BUBBLE_TIMER = 8;
  private const int MAX_LINE_LENGTH = 20;

  public TextMesh textMesh;

  public string Text
  {
    get { return textMesh.text; }
    set
    {
      textMesh.text = Wrap(value);
      StopAllCoroutines();
      StartCoroutine(ClearBubble());
    }
  }

  IEnumerator ClearBubble()
  {
    float end = Time.realtimeSinceStartup + BUBBLE_TIMER;
    while (Time.realtimeSinceStartup < end)
      yield return new WaitForEndOfFrame();
    textMesh.text = string.Empty;
  }

  static string Wrap(string value)
  {
    char[] chars = value.ToCharArray();
    int lastWhite = -1;
    int lineLength = 0;
    for (int i = 0; i < chars.Length; ++i)
    {
      if (chars[i] == ' ')
        lastWhite = i;

      // Past 20 characters on a line, the most recent space becomes a newline and counting
      // restarts after it; a word with no earlier space is never broken.
      if (lineLength > MAX_LINE_LENGTH && lastWhite >= 0)
      {
        chars[lastWhite] = '\n';
        lineLength = i - lastWhite - 1;
        lastWhite = -1;
      }

      ++lineLength;
    }

    return new string(chars);
  }
}
