/*
 * Polls for a params file beside the game's data folder, roughly once per second in standalone
 * builds, and hands its second line to the subscribed callback when the first-line timestamp is
 * under five seconds old. It also creates an empty marker file there if it is missing. The params
 * file is deleted after every read, whatever its age.
 */
using UnityEngine;
using System.IO;
using System;

public class IPCFile : MonoBehaviour 
{
	private string ipcFile = string.Empty;
	private string ipcParams = string.Empty;
	
	public delegate void OnIPCMessageRead(string message);
	public OnIPCMessageRead onIPCMessageRead;	
	
	private float lastFileExistCheck = 0.0f;
	
	private void Awake()
	{
		this.ipcFile = Application.dataPath + "/../ipcfile";
		this.ipcParams = Application.dataPath + "/../ipcparams";			
	}		

	
	public void Update()
	{
		if (Game.IsStandAlone)
		{
			if (Time.realtimeSinceStartup - lastFileExistCheck > 1.0f) 
			{
				this.UpdateNow();
				lastFileExistCheck = Time.realtimeSinceStartup;
			}
		}
	}
	
	
	public void UpdateNow()
	{
		if (!File.Exists(this.ipcFile)) 
		{
			FileStream fs = File.Create(this.ipcFile);
            fs.Close();						
		}	
		
		if (File.Exists(this.ipcParams)) 
		{
			StreamReader stream = File.OpenText(this.ipcParams);
			try
			{
			
			string date = stream.ReadLine();
            // If this parse throws, the finally block still closes and deletes the file, and the
            // exception then propagates.
            DateTime ipcParamsDate = DateTime.Parse(date);

            // Subtracting from UtcNow means the stored timestamp is treated as UTC.
            TimeSpan time = DateTime.UtcNow.Subtract(ipcParamsDate);
            if (time.TotalSeconds < 5) 
			{
				string message = stream.ReadLine();
				
                if (this.onIPCMessageRead != null) 
				{
                    this.onIPCMessageRead(message);
                }
			}
			}
			finally
			{
				stream.Close();
				
				File.Delete(this.ipcParams);
			}
        }
	}	
}
