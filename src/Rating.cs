/*
 * Rating keeps a row of toggleable icons and a selected index, drawn as GUILayout buttons above a
 * label. currentRate -1 means nothing is chosen; Initialize and a click both light every icon up
 * to the chosen index and turn the rest off. Subclasses supply textures and react through the
 * protected hooks, and OnRatingChanged runs before currentRate is updated, so an override can
 * compare old and new values.
 */
using UnityEngine;

public class Rating : MonoBehaviour
{
	protected int currentRate;

	protected RateIcon[] icons;
	protected string[] rateLabels;
	protected string initialLabel;
	protected string labelStyle;
	protected int maxRating;
	protected int labelWidth;

	public bool initialized;

	public Rating(int maxRating, string[] rateLabels, string initialLabel, string labelStyle, int labelWidth)
	{
		this.currentRate	= -1;
		this.initialized	= false;
		this.maxRating		= maxRating;
		this.rateLabels		= rateLabels;
		this.initialLabel	= initialLabel;
		this.labelStyle	 	= labelStyle;
		this.labelWidth		= labelWidth;

		// One icon per rating level; they have no textures until a subclass assigns them.
		this.icons = new RateIcon[maxRating];
		for(int i = 0; i < maxRating; i++)
		{
			this.icons[i] = new RateIcon();
		}
	}

	public int CurrentRate
	{
		get { return this.currentRate; }
	}

	/// <summary>
	/// Example: rating 2 lights icons 0 to 2; a value outside 0 to maxRating - 1 is still stored
	/// but lights nothing.
	/// </summary>
	public virtual void Initialize(int rating)
	{
		currentRate			= rating;
		this.initialized 	= true;
		
		if(rating >= 0 && rating < this.maxRating)
		{
			for(int i = 0; i <= rating; i++)
			{
				this.icons[i].Toggle(true);
			}
		}
	}

	public virtual void Draw()
	{
		var emptyBoxSize = GUILayout.ExpandWidth(true);
			
		GUILayout.BeginHorizontal(emptyBoxSize);
		
		GUILayout.BeginVertical();
		GUILayout.BeginHorizontal(emptyBoxSize);

		this.DrawRateButtons();

		GUILayout.EndHorizontal();

		GUILayout.BeginHorizontal(emptyBoxSize);
		
		// To show what quality was typed
		if(this.icons[0].IsOn) {
			GUILayout.Label(this.rateLabels[this.currentRate].ToUpper(), this.labelStyle);
		} else {
			GUILayout.Label(this.initialLabel, this.labelStyle.ToUpper());
		}
		
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		
		GUILayout.EndHorizontal();
	}
	
	protected virtual void DrawRateButtons()
	{
		for(int i = 0; i < this.maxRating; i++)
		{
			if(GUILayout.Button(this.icons[i].CurrentImage, Skins.AtmoSkin.ButtonDummy, GUILayout.Width(30.0f), GUILayout.Height(30.0f)))
			{
				// The toggle is overridden by Toggle(true) in the loop below, so the clicked icon
				// always ends up on.
				this.icons[i].Toggle();
				this.OnRatingChanged(i); // Store quality rating for build time
				
				this.currentRate = i;
				
				// Example with five icons: clicking index 2 turns icons 0 to 2 on and icons 3 and
				// 4 off.
				for(int j = i; j >= 0; j--)
				{
					this.icons[j].Toggle(true);
					this.OnPrevRatesUpdate(j);
				}
				for(int j = i + 1; j < this.maxRating; j++)
				{
					this.icons[j].Toggle(false);
					this.OnNextRatesUpdate(j);
				}
			}
		}
	}

	/// <summary>
	/// Returns to the unrated state so the initial label shows again.
	/// </summary>
	public virtual void Restore()
	{
		this.currentRate	= -1;
		this.initialized	= false;

		// Toggling Off stars
		for(int i = 0; i < this.maxRating; i++)
		{
			this.icons[i].Toggle(false);
		}
	}
	
	protected virtual void OnRatingChanged(int index) { }
	protected virtual void OnNextRatesUpdate(int index) { }
	protected virtual void OnPrevRatesUpdate(int index) { }
	
	protected class RateIcon
	{
		protected Texture2D imageOn;
		protected Texture2D imageOff;
		protected bool isOn;
		
		public Texture2D CurrentImage
		{
			get { return this.isOn ? this.imageOn : this.imageOff; }
		}
		
		public Texture2D OnImage
		{
			get { return this.imageOn; }
			set { this.imageOn = value; }
		}
		
		public Texture2D OffImage
		{
			get { return this.imageOff; }
			set { this.imageOff = value; }
		}
		
		public bool IsOn
		{
			get { return this.isOn; }
		}
		
		public bool Toggle()
		{
			this.isOn = !this.isOn;
			return this.isOn;
		}
		
		public bool Toggle(bool state)
		{
			this.isOn = state;
			return this.isOn;
		}
	}
}
