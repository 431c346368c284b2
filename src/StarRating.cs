/*
 * StarRating is a five-star Rating whose icon textures come from inspector fields in Awake, and
 * which sends a new rating to the server through Request.AddMapRating for the current map.
 */
using UnityEngine;

public class StarRating : Rating
{
	// Textures 
	public Texture2D starImageOn;
	public Texture2D starImageOff;

	private static string[] STAR_LABELS = new string[]
	{
		"POOR", "BELOW AVERAGE", "AVERAGE", "GREAT", "PERFECT"
	};
	
	private const string DEF_LABEL = "MY STAR RATING";
	private const string LABEL_STYLE = "Label12Center";
	private const int MAX_STARS = 5;
	private const int LABEL_WIDTH = 150;

	public StarRating()
		: base(MAX_STARS, STAR_LABELS, DEF_LABEL, LABEL_STYLE, LABEL_WIDTH)
	{
	}

	void Awake()
	{
		for(int i = 0; i < this.maxRating; i++)
		{
			// Checked per icon, so missing textures log the error once for each of the five stars.
			if(this.starImageOn && this.starImageOff)
			{
				this.icons[i].OnImage = this.starImageOn;
				this.icons[i].OffImage = this.starImageOff;
			}
			else
			{
				DebugEx.Log("StarRating Error: You must set the images for each state!");
			}
		}
	}

	protected override void OnRatingChanged(int index)
	{
		// Example: index 2 gives 60; the five stars map to 20 through 100.
		int editorRating = (index + 1) * 20;

		// The base class calls this before updating currentRate, so clicking the already-chosen
		// star sends nothing.
		if (index != this.currentRate)
		{
			RatingInfo rateInfo = new RatingInfo ();
			rateInfo.starRating = editorRating;
			Request.AddMapRating (Map.currentMap.id, rateInfo);
		}
	}
}
