/*
 * Static text helpers: removing and escaping characters, hex conversion of byte arrays, display
 * formatting for names, times, sizes and resolutions, colour codes, profanity masking and parsing
 * of hit parameters. The methods stand alone except where one calls another: RemoveUglyNames uses
 * HasSpecialTag, ProfanityReplace reads ProfanityList, and ToString(WWW) uses ToString(byte[]).
 * The only shared state is the static profanity list, which reads as empty until it is assigned.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class StringUtils
{
	/// <summary>
	/// Used on collectable times, will be replaced with total collectables possible
	/// </summary>
	public const string COLLECTABLE_POINTS = "$COLLECTABLE_POINTS$";

	/// <summary>
	/// Filled by ParseHitTime; the two flags tell whether position and direction were read, because
	/// a zero Vector3 can't mark a missing value.
	/// </summary>
	public struct HitTimeData
	{
		public float damage;
		public float impulse;
		public float radius;

		public Vector3 position;
		public Vector3 direction;

		public bool positionParsed;
		public bool directionParsed;

		public bool unblockable;
	}

    private static string[] profanityList = null;
	
	public static string Remove(string text, char[] charList)
	{
		// Splitting on the given characters and joining the pieces drops every occurrence; e.g.
		// "a-b_c" with {'-','_'} gives "abc".
		string[] words = text.Split(charList);

		text = string.Empty;
		foreach (string word in words)
		{
			text += word;
		}

		return text;
	}

	public static string Remove(string text, string[] stringList)
	{
		// Same idea for substrings; StringSplitOptions.None keeps empty pieces, which add nothing
		// when joined.
		string[] words = text.Split(stringList, StringSplitOptions.None);

		text = string.Empty;
		foreach (string word in words)
		{
			text += word;
		}

		return text;
	}
	
	/// <summary>
	/// Useful for encoding a string to be parsed as an html, byte array, etc (i.e: scape each char that is not arithmetic)
	/// </summary>
	/// <returns>The chars.</returns>
	/// <param name="text">Text.</param>
	public static string ScapeChars(string text)
	{
		StringBuilder sb = new StringBuilder();

		foreach (char c in text)
		{
			char safeValue = c;

			// Convert non arithmetic values and (diacritics, not `whitespaces)
			if (!Char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c))
			{
				sb.Append('/');
				// "{0:x2}" writes the code as lowercase hex with at least two digits; e.g. '.'
				// becomes "/2e" and '/' itself becomes "/2f", so a literal slash can't be taken
				// for an escape. Only codes up to 0xFF give exactly the two digits that
				// UnScapeChars reads back.
				sb.Append(string.Format("{0:x2}", Convert.ToUInt32(c)));
			}
			else
			{
				sb.Append(safeValue);
			}
		}

		return sb.ToString();
	}
	
	/// <summary>
	/// Pair-oposite function for ScapeChars: takes an encoded string and returns an unencoded one
	/// </summary>
	/// <returns>The chars.</returns>
	/// <param name="text">Text.</param>
	public static string UnScapeChars(string text)
	{
		StringBuilder sb = new StringBuilder();

		for (int i = 0, n = text.Length; i < n; i++)
		{
			char c = text[i];

			if (c == '/')
			{
				// Reads exactly two hex digits after each '/' and skips past them; a '/' within
				// the last two characters makes Substring throw.
				string hexCode = text.Substring(i + 1, 2);
				int hexValue = Int32.Parse(hexCode, System.Globalization.NumberStyles.HexNumber);

				c = Convert.ToChar(hexValue);
				i += 2;
			}
			sb.Append(c);
		}

		return sb.ToString();
	}
	
	/// <summary>
	/// Obsolete: just find-replace "<br />" with "\n"
	/// </summary>
	/// <returns>The chars.</returns>
	/// <param name="text">Text.</param>
	public static string UnScapeHTMLChars(string text)
	{
		return text.Replace("<br />", "\n");
	}
	
	public static string ByteArrayToString(byte[] bytes)
	{
		StringBuilder sb = new StringBuilder();

		for (int i = 0; i < bytes.Length; i++)
		{
			// "X2" writes each byte as two uppercase hex digits; e.g. {0x0A, 0xFF} gives "0AFF".
			sb.Append(bytes[i].ToString("X2"));
		}

		return sb.ToString();
	}

	public static byte[] StringToByteArray(string hex)
	{
		byte[] bytes = new byte[hex.Length / 2];

		// Expects an even-length string of hex pairs in either case; with an odd length the final
		// Substring throws.
		for (int i = 0; i < hex.Length; i += 2)
		{
			bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
		}

		return bytes;
	}

	public static bool IsValidName(string name)
	{
		// Trim makes a name made only of whitespace invalid.
		return name.Trim() != string.Empty;
	}

	public static string ParseGameContent(string s)
	{
		// Parse game's collectable points place holder
		if (s.Contains(COLLECTABLE_POINTS))
		{
			// Map.CollectablesPoints is rounded up to a whole number, and the sentence replaces
			// every occurrence of the placeholder.
			string collectablePoints = "Current map's collectable points: " + Mathf.CeilToInt(Map.CollectablesPoints);
			s = s.Replace(StringUtils.COLLECTABLE_POINTS, collectablePoints);
		}

		return s;
	}

    public static string[] ProfanityList
    {
        get
        {
            if (profanityList == null)
            {
                // A fresh empty array when unset lets ProfanityReplace loop without a null check.
                return new string[0];
            }

            return profanityList;
        }
        set
        {
            profanityList = value;
        }
    }

    public static string ProfanityReplace(string message)
    {
        // Each entry is used as a regular expression pattern, not as a literal word.
        foreach (string bad_word in ProfanityList)
        {
			//exception: we don't censor color tags
			MatchCollection color_matches = GUILayoutEx.colorHeader.Matches(message);
			// Colour tags are stripped before matching so a pattern can't match text inside a tag.
			// They are then reinserted at their recorded indices in ascending order, which puts
			// them back in place because the masking keeps the message length unchanged.
			foreach (Match match in color_matches)
			{
				message = message.Replace(match.Value, string.Empty);
			}

			Regex r = new Regex(bad_word, RegexOptions.Singleline);
			MatchCollection matches = r.Matches(message);
			foreach (Match match in matches)
			{
				// Every occurrence of the matched text becomes the same number of asterisks; e.g.
				// "abc" becomes "***".
				message = message.Replace(match.Value, string.Empty.PadLeft(match.Value.Length, '*'));
			}

			foreach (Match match_tag in color_matches)
			{
				message = message.Insert(match_tag.Index, match_tag.Value);
			}
        }
        return message;
    }
    
	public static Color ColorFromText(string text)
	{
		// Unknown codes fall through to white.
		Color color = Color.white; // ^^ says white

		switch (text)
		{
			case "^^":
			case "^W":
			case "^w":
				color = Color.white;
				break;
			case "^Y":
			case "^y":
				color = Color.yellow;
				break;
			case "^F":
			case "^f":
				color = Color.magenta;
				break;
			case "^R":
			case "^r":
				color = Color.red;
				break;
			case "^S":
			case "^s":
				color = Color.white * 0.75f;
				break;
			case "^G":
			case "^g":
				color = Color.gray;
				break;
			case "^V":
			case "^v":
				color = Color.yellow * 0.5f;
				break;
			case "^P":
			case "^p":
				color = Color.magenta * 0.5f;
				break;
			case "^M":
			case "^m":
				color = Color.red * 0.5f;
				break;
			case "^C":
			case "^c":
				color = Color.cyan;
				break;
			case "^L":
			case "^l":
				color = Color.green;
				break;
			case "^T":
			case "^t":
				color = Color.cyan * 0.5f;
				break;
			case "^N":
			case "^n":
				color = Color.green * 0.5f;
				break;
			case "^B":
			case "^b":
				color = Color.blue;
				break;
			case "^Q":
			case "^q":
				color = Color.blue * 0.5f;
				break;
			case "^K":
			case "^k":
				color = Color.black;
				break;
			case "^1":
				color = new Color(0.2f, 0.37f, 1f);
				break;
			case "^2":
				color = new Color(0.9f, 0.75f, 0.3f);
				break;
			case "^3":
				color = new Color(0.9f, 0.29f, 0.29f);
				break;
			case "^4":
				color = new Color(0.3f, 0.32f, 0.9f);
				break;
			case "^5":
				color = Interface.HeaderTextColor;
				break;
		}
		// Multiplying a Color by a float scales alpha too, so alpha is reset to fully opaque; e.g.
		// "^V" gives yellow at half brightness rather than at half transparency.
		color.a = 1f;
		return color;
	}

	public static void ParseHitTime(string stringParameter, ref HitTimeData data)
	{
		// Tokens are separated by semicolons. "unblockable" sets the flag. "k=v" sets damage,
		// radius or impulse for k of d, r or i. "k*v" multiplies the value already in data. Any
		// other token is read as a Vector3, first as position and then as direction, and later
		// vectors are ignored. E.g. "d=10;d*1.5" leaves damage at 15.
		string[] parameters = stringParameter.Split(';');
		// Only the flags are reset; damage, radius, impulse and the vectors keep whatever the
		// caller passed in, and the "*" tokens build on those values.
		data.positionParsed = false;
		data.directionParsed = false;
		data.unblockable = false;

		for (int i = 0; i < parameters.Length; i++)
		{
			string p = parameters[i];
			
			if (p == "unblockable")
			{
				data.unblockable = true;
			}
			else
			{
				string[] eq = p.Split('=');
				string[] mul = p.Split('*');

				// '=' is tested first, so a token that splits into two parts on '=' is an
				// assignment even if it also contains '*'. Unknown keys are ignored.
				if (eq.Length == 2)
				{
					string paramType = eq[0];
					float v = (float)FieldBase.LoadObject(eq[1], typeof(float));
					
					if (paramType == "d")
					{
						data.damage = v;
					}
					else if (paramType == "r")
					{
						data.radius = v;
					}
					else if (paramType == "i")
					{
						data.impulse = v;
					}
				}
				else if (mul.Length == 2)
				{
					string paramType = mul[0];
					float v = (float)FieldBase.LoadObject(mul[1], typeof(float));
					
					if (paramType == "d")
					{
						// A negative damage is left unscaled.
						if (data.damage >= 0)
						{
							data.damage *= v;
						}
					}
					else if (paramType == "r")
					{
						data.radius *= v;
					}
					else if (paramType == "i")
					{
						data.impulse *= v;
					}
				}
				else
				{
					Vector3 v = (Vector3)FieldBase.LoadObject(p, typeof(Vector3));
					
					if (!data.positionParsed)
					{
						data.position = v;
						data.positionParsed = true;
					}
					else if (!data.directionParsed)
					{
						data.direction = v;
						data.directionParsed = true;
					}
				}
			}
		}
	}

	public static string RemoveUglyNames(string s)
	{
		// Names carrying the "<hidden>" tag are returned unchanged.
		if (HasSpecialTag(s)) return s;

		// Strips one leading prefix, turns underscores into spaces and capitalizes each word that
		// starts with a lowercase letter; e.g. "w_heavy_gun" becomes "Heavy Gun".
		s = Regex.Replace(s, @"\A(mi_|ci_|cs_|w_|e_)", string.Empty);
		s = s.Replace('_', ' ');
		return Regex.Replace(s, @"\b[a-z]+", match => {
				var str = match.ToString();
				return char.ToUpper(str[0]) + str.Substring(1);
			});
	}

	public static string CamelToTitleCase(string s)
	{
		// Uppercases the first character, then puts a space before each capital that is not at the
		// start of a word; e.g. "maxHealth" gives "Max Health". An empty string makes Substring
		// throw.
		s = s.Substring(0, 1).ToUpper() + s.Substring(1);
		return Regex.Replace(s, @"(\B[A-Z])", " $1");
	}

	public static string ScreenResolutionLabel(string text)
	{
		// Expects "resolution@frequency". E.g. "1920x1080@60" gives "1920x1080@60Hz", a zero or
		// non-numeric frequency gives "@Auto", and text without exactly one '@' gives "N/A".
		string[] str = text.Split('@');
		if (str.Length == 2)
		{
			string label = str[0];
			int frequency = 0;
			int.TryParse(str[1], out frequency);

			if (frequency > 0)
			{
				label = label + "@" + frequency + "Hz";
			}
			else
			{
				label = label + "@Auto";
			}
			return label;
		}
		return "N/A";
	}

	public static bool HasSpecialTag(string text)
	{
		return text.Contains("<hidden>");
	}

	public static string TimeFormat(int t)
	{
		return TimeFormat(t, false);
	}

	public static string TimeFormat(int t, bool hours)
	{
		// The sign is removed first so the arithmetic works on the magnitude, and a '-' is put in
		// front at the end.
		bool positive = t >= 0;
		if (!positive) t = -t;

		string timeText = string.Empty;

		if (hours)
		{
			// t/60 is integer division, so the FloorToInt calls don't change the value. E.g. 3725
			// gives h = 1, m = 62 - 60 = 2 and s = 3725 - 120 - 3600 = 5, shown as "01:02:05".
			var h = (int)Mathf.FloorToInt(Mathf.FloorToInt(t/60)/60);
			string hh = h < 10 ? "0" + h.ToString() : h.ToString();
			var m = (int)Mathf.FloorToInt(t/60) - h * 60;
			string mm = m < 10 ? "0" + m.ToString() : m.ToString();
			var s = (int)(t - (m*60) - (h*60*60));
			string ss = s < 10 ? "0" + s.ToString() : s.ToString();
			timeText = (positive ? string.Empty : "-") + hh + ":" + mm.ToString() + ":" + ss;
			return timeText;
		}
		else
		{
			// Minutes are neither capped nor padded; e.g. 125 gives "2:05" and 3725 gives "62:05".
			var m = (int)Mathf.FloorToInt(t/60);
			var s = (int)(t - (m * 60));
			string ss = s < 10 ? "0" + s.ToString() : s.ToString();
			timeText = (positive ? string.Empty : "-") + m.ToString() + ":" +  ss;
			return timeText;
		}
	}
	
	public static string ShortenText(string text, int maxChars)
	{
		if (string.IsNullOrEmpty(text)) return string.Empty;
		if (text.Length <= maxChars) return text;

		// If the cut ends in anything but a dot, "..." is appended. If it already ends in exactly
		// two dots, one more makes three, and a single trailing dot is left as is. E.g. "Hello
		// world" with 5 gives "Hello...".
		string out_str = text.Substring(0, maxChars);

		if (out_str[out_str.Length - 1] != '.')
		{
			out_str += "...";
		}
		else if (out_str[out_str.Length - 2] == '.' && out_str[out_str.Length - 3] != '.')
		{
			out_str += ".";
		}

		return out_str;
	}

	public static string FirstBytes(MemoryStream memoryStream)
	{
		if (memoryStream != null)
		{
			try
			{
				// Rewinds to the start before reading and leaves the position just after the bytes
				// read.
				memoryStream.Seek(0, SeekOrigin.Begin);
				// Caps the dump at 128 bytes, which are decoded as ASCII.
				int size = Mathf.Min((int)memoryStream.Length, 128);
				var content_bytes = new Byte[size];
				memoryStream.Read(content_bytes, 0, size);
				string str = string.Empty + size + " bytes: " + Encoding.ASCII.GetString(content_bytes);
				return str;
			}
			catch (Exception e)
			{
				DebugEx.LogWarning(string.Empty + e);
				DebugEx.Log("MemoryStream Length: " + memoryStream.Length);
			}
		}
		return "?";
	}

	public static string ToString(byte[] bytes)
	{
		try
		{
			// A null array gives "bytes: null" rather than an exception.
			string str = "bytes: " + ((bytes != null) ? Encoding.ASCII.GetString(bytes) : "null");
			return str;
		}
		catch (Exception e)
		{
			DebugEx.LogError(string.Empty + e);
		}
		return "?";
	}

	public static string ToString(UnityEngine.WWW www)
	{
		try
		{
			return " data: " + www.text + "bytes: " + ToString(www.bytes) + " error: " + www.error;
		}
		catch (Exception e)
		{
			DebugEx.LogError(string.Empty + e);
		}
		return "?";
	}

	public static string FormatFileSize(float bytes)
	{
		return FormatFileSize(bytes, false);
	}

	public static string FormatFileSize(float bytes, bool forceMb)
	{
		// E.g. 1536 gives "1.50 Kb" and 2097152 gives "2.00 Mb". Exactly 1024 gives "1024 bytes",
		// since 1 is not greater than 1, and forceMb shows Mb even below one megabyte.
		float kb = bytes / 1024;
		float mb = kb / 1024;

		if (mb > 1 || forceMb)
		{
			return string.Format("{0:F2} Mb", mb);
		}
		else if (kb > 1)
		{
			return string.Format("{0:F2} Kb", kb);
		}
		else
		{
			return bytes + " bytes";
		}
	}

	public static bool IsInteger(string input)
	{
		// An empty string returns true, and a sign or decimal point returns false.
		foreach (char c in input)
		{
			if (!char.IsDigit(c))
			{
				return false;
			}
		}

		return true;
	}
}
