using System.IO;
using System.Diagnostics;
using System.Collections;
using UnityEngine;

public class Launcher : MonoBehaviour
{
    void Start()
    {
        StartCoroutine(DownloadBinary());
    }

    /// <summary>
    /// Saves the downloaded bytes to file.jpg in the working directory, starts the game executable,
    /// then quits the launcher.
    /// </summary>
    IEnumerator DownloadBinary()
    {
        WWW www = new WWW("http://images.example:9000/image?id=248242&lid=76216&width=400&height=280");
        while (!www.isDone)
        {
            yield return new WaitForEndOfFrame();
        }
        FileStream fileStream = new FileStream("file.jpg", FileMode.Create);
        fileStream.Write(www.bytes, 0, www.bytes.Length);
        fileStream.Flush();
        fileStream.Dispose();
        fileStream.Close();
        
        // Create a new process info structure.
        ProcessStartInfo pInfo = new ProcessStartInfo();
        
        // Set the file name member of the process info structure.
        pInfo.FileName = "atmosphir.exe";
        
        // Start the process.
        Process.Start(pInfo);

        Application.Quit();
    }
}
