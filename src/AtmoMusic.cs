/*
 * Unity component that runs an AtmoMusicData: it registers instruments on wake, creates the data
 * in the first physics step, updates it from both FixedUpdate and a repeating invoke, draws its
 * GUI full-screen, and disposes it when disabled.
 */
using UnityEngine;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public class AtmoMusic : MonoBehaviour {

    public AtmoMusicData data;
    public InstrumentContainer instrumentContainer;

    private void Awake () {
        // Keeps the updates running while the application is unfocused.
        Application.runInBackground = true;
        instrumentContainer.RegisterInstruments();
        InvokeRepeating("RepeatUpdate", 0f, 0.00002f);

    }
    private void OnDisable()
    {
        if (data != null)
            data.Dispose();
    }
    void Restore () {
        if (data != null)
            data.Restore();
    }
    void FixedUpdate () {
        if (data == null) {
            // Created only here, so RepeatUpdate and OnGUI do nothing before the first physics
            // step.
            data = new AtmoMusicData();
        }
        if (data != null) {
            data.UpdateMusic(this.gameObject);
        }
    }
    void RepeatUpdate () {
        if (data != null) {
            data.UpdateMusic(this.gameObject);
        }
    }
    void LateUpdate () {
        if (data != null) {

        }
    }
    void OnGUI () {
        if (data != null) {
            // A lower depth draws this GUI on top of other OnGUI output.
            GUI.depth = -9000;
            GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
            data.DoGUI(this);
            GUILayout.EndArea();
        }
    }
}
