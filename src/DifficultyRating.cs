/*
 * Five-step difficulty rating widget built on Rating. It supplies one lit texture per level and a
 * shared off texture, and submits the user's pick for the current map as a difficulty rating.
 */
using UnityEngine;

public class DifficultyRating : Rating 
{
	public static string[] DIFFICULTY_LABELS = new string[]
	{
		"Very Easy",
		"Beginner",
		"Intermediate",
		"Advanced",
		"Expert",
	};
	
	private const string DEF_LABEL = "MY DIFFICULTY RATING";
	private const string LABEL_STYLE = "Label12Center";
	private const int MAX_BOXES = 5;
	private const int LABEL_WIDTH = 150;

	public Texture2D[] difficultyImagesOn;
	public Texture2D difficultyImageOff;

	public DifficultyRating() : base(MAX_BOXES, DIFFICULTY_LABELS, DEF_LABEL, LABEL_STYLE, LABEL_WIDTH) {}
	
	void Awake()
	{
		// Only the off image is set here; lit images are assigned when a rating is initialized or
		// changed.
		for(int i = 0;i < maxRating;i++)
		{
			if(difficultyImageOff) // turn on all
				icons[i].OffImage = difficultyImageOff;
			else DebugEx.Log("DifficultyRating Error: You must set the images for each state!");
		}
	}
	
	public override void Initialize(int rating)
	{
		base.Initialize(rating);

		// Every icon up to and including index rating gets the texture of level rating.
		for(int i = 0;i <= rating;i++)
			icons[i].OnImage = difficultyImagesOn[rating];
	}
	
	protected override void OnRatingChanged(int index)
	{
		if(icons[index].IsOn)
		{
			icons[index].OnImage = difficultyImagesOn[index]; // update texture
		}
		
		// Maps index 0 to 4 onto 20 to 100; index 2 sends 60.
		int rating = (index + 1) * 20;
		
		// A request is sent only when the new index differs from currentRate.
		if(index != currentRate)
		{
			RatingInfo ratingInfo = new RatingInfo();

			ratingInfo.difficultyRating = rating;
			Request.AddMapRating(Map.currentMap.id, ratingInfo);
		}
	}

	protected override void OnPrevRatesUpdate(int index)
	{
		icons[index].OnImage = difficultyImagesOn[currentRate];
	}
}
