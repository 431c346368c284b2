using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// A tune written in the game: a loop of steps played by a few tracks, each on one of the
/// registered Instruments. A step lasts 1/Instrument.speed seconds; a note on a step starts the
/// instrument's clip, pitched by its semitones plus the instrument's pitchStepsBase. Drums play out
/// their clip; looping and fading instruments hold the note until a rest and then fade out over
/// Instrument.fadeLength.
/// Its text form (ToString/Parse, as a map stores it) is "name#steps#track#track...", a track being
/// "instrument,volume,notes": the volume in percent and one letter per step, '-' for a rest and
/// otherwise the pitch counted from 'm' (so 'm' is the instrument's own pitch, 'n' a semitone up
/// and 'l' a semitone down).
/// UpdateMusic must be called often: it works out from real time which step is due and starts each
/// step's notes once, on AudioSources that it adds to the given object.
/// </summary>
public class AtmoMusicData
{
	const char SEPARATOR = '#';
	const char SEPARATOR_TRACK = ',';
	const char REST = '-';
	const char BASE_NOTE = 'm';
	const int MIN_PITCH = 'a' - BASE_NOTE;
	const int MAX_PITCH = 'z' - BASE_NOTE;
	const int NO_NOTE = int.MinValue;
	const int DEFAULT_STEPS = 16;
	const int MAX_STEPS = 64;

	class Track
	{
		public string instrument = string.Empty;
		public float volume = 1f;
		public int[] notes;
		public Instrument resolved;
		public bool isResolved;
		public AudioSource source;
		public bool held;
		public float fade;

		public Track(int steps)
		{
			notes = new int[steps];
			for (int i = 0; i < steps; i++)
			{
				notes[i] = NO_NOTE;
			}
		}

		public Instrument Instrument
		{
			get
			{
				// Looked up once, as Instrument.Get warns about every name it does not know.
				if (!isResolved && instrument != string.Empty)
				{
					resolved = Instrument.Get(instrument);
					isResolved = true;
				}
				return resolved;
			}
		}
	}

	string name = "Atmo Music";
	int steps = DEFAULT_STEPS;
	List<Track> tracks = new List<Track>();

	float volume = 1f;
	bool paused = false;
	float position = 0f;
	int lastStep = -1;
	float lastTime = -1f;
	GameObject owner;

	int selectedPitch = 0;
	Vector2 scrollPosition = Vector2.zero;

	public string Name { get { return name; } }
	public bool IsPlaying { get { return !paused; } }
	public float Volume { get { return volume; } set { volume = value; } }
	public bool Paused { get { return paused; } set { paused = value; } }

	/// <summary>
	/// Lets a null AtmoMusicData test as false, as Music writes `if (atmoMusicData)`.
	/// </summary>
	public static implicit operator bool(AtmoMusicData data)
	{
		return data != null;
	}

	/// <summary>
	/// Advances the tune to the current time and plays the notes of each step reached, at most one
	/// step per call. While paused the tune stands still and held notes fade out.
	/// </summary>
	public void UpdateMusic(GameObject go)
	{
		float now = Time.realtimeSinceStartup;
		float delta = lastTime < 0 ? 0 : now - lastTime;
		lastTime = now;

		if (go != owner || !go)
		{
			Dispose();
			owner = go;
		}
		if (!owner)
		{
			return;
		}

		if (!paused)
		{
			position += delta * Instrument.speed;
			int step = Mathf.FloorToInt(position);
			if (step != lastStep)
			{
				lastStep = step;
				PlayStep(step % steps);
			}
		}

		foreach (Track track in tracks)
		{
			UpdateTrack(track, delta);
		}
	}

	/// <summary>
	/// Starts the tune again from its first step.
	/// </summary>
	public void Restart()
	{
		position = 0;
		lastStep = -1;
		lastTime = -1f;
		foreach (Track track in tracks)
		{
			track.held = false;
			track.fade = 0;
			track.isResolved = false;
			if (track.source)
			{
				track.source.Stop();
			}
		}
	}

	/// <summary>
	/// Back to the state of a level's start: from the first step and not paused.
	/// </summary>
	public void Restore()
	{
		paused = false;
		Restart();
	}

	/// <summary>
	/// Removes the AudioSources the tune added. A later UpdateMusic adds them again.
	/// </summary>
	public void Dispose()
	{
		foreach (Track track in tracks)
		{
			if (track.source)
			{
				Object.Destroy(track.source);
			}
			track.source = null;
		}
		owner = null;
	}

	void PlayStep(int step)
	{
		foreach (Track track in tracks)
		{
			int note = track.notes[step];
			Instrument instrument = track.Instrument;
			if (note == NO_NOTE || !instrument || !instrument.clip)
			{
				track.held = false;
				continue;
			}
			if (!track.source)
			{
				track.source = owner.AddComponent<AudioSource>();
			}
			track.source.clip = instrument.clip;
			track.source.loop = instrument.loops;
			track.source.pitch = Mathf.Pow(2f, (note + instrument.pitchStepsBase) / 12f);
			track.source.Play();
			track.held = true;
			track.fade = 1f;
		}
	}

	void UpdateTrack(Track track, float delta)
	{
		Instrument instrument = track.Instrument;
		if (!track.source || !instrument)
		{
			return;
		}
		// Drums play their clip out; the other instruments fade once their note ends.
		if (!instrument.IsDrum && (!track.held || paused))
		{
			track.held = false;
			track.fade = Instrument.fadeLength > 0 ? Mathf.Max(track.fade - delta / Instrument.fadeLength, 0f) : 0f;
			if (track.fade == 0 && track.source.isPlaying)
			{
				track.source.Stop();
			}
		}
		track.source.volume = volume * track.volume * instrument.volume * track.fade;
	}

	/// <summary>
	/// The editor of the tune, drawn inside the caller's layout: its name and length, the pitch that
	/// a click on a step puts there, and one row per track with its instrument (a click picks the
	/// next registered one), volume, steps and a button to remove it.
	/// </summary>
	public void DoGUI(MonoBehaviour mb)
	{
		GUILayout.BeginVertical();

		GUILayout.BeginHorizontal();
		GUILayout.Label("Name", GUILayout.Width(50));
		name = GUILayout.TextField(name, 32, GUILayout.Width(200));
		GUILayout.Space(20);
		GUILayout.Label("Steps: " + steps, GUILayout.Width(80));
		if (GUILayout.Button("-", GUILayout.Width(25)))
		{
			SetSteps(steps - 1);
		}
		if (GUILayout.Button("+", GUILayout.Width(25)))
		{
			SetSteps(steps + 1);
		}
		GUILayout.Space(20);
		GUILayout.Label("Pitch: " + selectedPitch, GUILayout.Width(70));
		if (GUILayout.Button("-", GUILayout.Width(25)))
		{
			selectedPitch = Mathf.Max(selectedPitch - 1, MIN_PITCH);
		}
		if (GUILayout.Button("+", GUILayout.Width(25)))
		{
			selectedPitch = Mathf.Min(selectedPitch + 1, MAX_PITCH);
		}
		GUILayout.FlexibleSpace();
		if (GUILayout.Button("ADD TRACK", GUILayout.Width(100)))
		{
			tracks.Add(new Track(steps));
		}
		// Instruments can also be read from the Instruments folder beside the game.
		if (Game.IsStandAlone && GUILayout.Button("LOAD INSTRUMENTS", GUILayout.Width(140)))
		{
			Instrument.LoadFromFiles(mb);
		}
		GUILayout.EndHorizontal();

		scrollPosition = GUILayout.BeginScrollView(scrollPosition);
		Track removed = null;
		int currentStep = lastStep < 0 ? -1 : lastStep % steps;
		foreach (Track track in tracks)
		{
			GUILayout.BeginHorizontal();
			if (GUILayout.Button(track.instrument != string.Empty ? track.instrument : "(instrument)", GUILayout.Width(120)))
			{
				track.instrument = NextInstrument(track.instrument);
				track.isResolved = false;
			}
			track.volume = GUILayout.HorizontalSlider(track.volume, 0f, 1f, GUILayout.Width(60));
			for (int i = 0; i < steps; i++)
			{
				int note = track.notes[i];
				string label = note == NO_NOTE ? (i == currentStep ? "|" : REST.ToString()) : note.ToString();
				if (GUILayout.Button(label, GUILayout.Width(26)))
				{
					track.notes[i] = note == selectedPitch ? NO_NOTE : selectedPitch;
				}
			}
			if (GUILayout.Button("X", GUILayout.Width(25)))
			{
				removed = track;
			}
			GUILayout.EndHorizontal();
		}
		GUILayout.EndScrollView();

		if (removed != null)
		{
			if (removed.source)
			{
				Object.Destroy(removed.source);
			}
			tracks.Remove(removed);
		}

		GUILayout.EndVertical();
	}

	void SetSteps(int newSteps)
	{
		steps = Mathf.Clamp(newSteps, 1, MAX_STEPS);
		foreach (Track track in tracks)
		{
			int[] notes = new Track(steps).notes;
			System.Array.Copy(track.notes, notes, Mathf.Min(track.notes.Length, steps));
			track.notes = notes;
		}
	}

	static string NextInstrument(string current)
	{
		List<Instrument> instruments = Instrument.Instruments;
		if (instruments.Count == 0)
		{
			return string.Empty;
		}
		int index = instruments.FindIndex(delegate(Instrument i) { return i && i.name == current; });
		return instruments[(index + 1) % instruments.Count].name;
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		// The name loses the characters that separate the parts here and the values of a map.
		foreach (char c in name)
		{
			if ("#,;|=:.@".IndexOf(c) < 0)
			{
				sb.Append(c);
			}
		}
		sb.Append(SEPARATOR);
		sb.Append(steps);
		foreach (Track track in tracks)
		{
			sb.Append(SEPARATOR);
			sb.Append(track.instrument);
			sb.Append(SEPARATOR_TRACK);
			sb.Append(Mathf.RoundToInt(track.volume * 100));
			sb.Append(SEPARATOR_TRACK);
			foreach (int note in track.notes)
			{
				sb.Append(note == NO_NOTE ? REST : (char)(BASE_NOTE + note));
			}
		}
		return sb.ToString();
	}

	public static AtmoMusicData Parse(string toParse)
	{
		AtmoMusicData data = new AtmoMusicData();
		string[] parts = toParse.Split(SEPARATOR);
		int steps;
		// Text that does not start with a name and a step count gives an empty tune.
		if (parts.Length < 2 || !int.TryParse(parts[1], out steps) || steps < 1)
		{
			DebugEx.LogWarning("There was an error when parsing AtmoMusicData: " + toParse);
			return data;
		}
		data.name = parts[0];
		data.steps = Mathf.Min(steps, MAX_STEPS);
		for (int i = 2; i < parts.Length; i++)
		{
			string[] values = parts[i].Split(SEPARATOR_TRACK);
			if (values.Length != 3)
			{
				DebugEx.LogWarning("There was an error when parsing AtmoMusicData (track): " + parts[i]);
				continue;
			}
			Track track = new Track(data.steps);
			track.instrument = values[0];
			int percent;
			if (int.TryParse(values[1], out percent))
			{
				track.volume = Mathf.Clamp01(percent / 100f);
			}
			// Letters past the step count are dropped; missing ones are rests.
			for (int s = 0; s < data.steps && s < values[2].Length; s++)
			{
				char c = values[2][s];
				track.notes[s] = c == REST ? NO_NOTE : Mathf.Clamp(c - BASE_NOTE, MIN_PITCH, MAX_PITCH);
			}
			data.tracks.Add(track);
		}
		return data;
	}
}
