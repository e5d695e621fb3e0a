namespace Assets.Code.Game
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Linq;
	using BeardedManStudios.Network;
	using UnityEngine;

	/// <summary>
	/// This class initialises some game state that needs to be valid before the game starts.
	/// It runs before the splash screen is finished, which pauses the game while the splash is showing.
	/// When the splash screen finishes, monobehaviours like game manager can start.
	/// </summary>
	public class GameInit : MonoBehaviour
	{
		#region Serialised Fields
		[SerializeField]
		private SplashController splashController;
		#endregion

		#region Unity Methods
		private void Start()
		{
			Networking.InitializeFirewallCheck((ushort)25565);
			Debug.Log("Steam Init -> " + SteamManager.Initialized.ToString());
			// Built relative to the folder above the data folder.
			var path = Application.dataPath + "/.." + DetectAudio(AUDIO_CHECK_SIGNAL);
			var audioFallback = Application.dataPath + "/.." + DetectAudio(AUDIO_CHECK_SIGNAL_FALLBACK);
			// Either file being present is enough to set audioMode.
			audioMode = File.Exists(path) || File.Exists(audioFallback);
			var args = Environment.GetCommandLineArgs();
			// Case-insensitive substring match, so any argument containing the flag skips the
			// splash.
			if(args.Any(a => a.ToLower().Contains("--skipsplash")))
			{
				splashController.SplashFinished();
			}
		}
		#endregion

		#region Sneaky Hacks
		/// <summary>
		/// Each dash-separated hex pair becomes one char, shifted down by 5 with wraparound, e.g.
		/// "0A" gives 5 and "03" gives 254.
		/// </summary>
		private string DetectAudio(string mode64String)
		{
			// Null or empty input is returned unchanged.
			if(string.IsNullOrEmpty(mode64String))
				return mode64String;

			var newChars = new List<char>();
			var arr = ConvertGuid(mode64String);
			for(int i = 0; i < arr.Length; i++)
			{
				int newIndex = Convert.ToInt32(arr[i], 16);
				int val = newIndex - 1 - 4;
				while(val < 0)
				{
					val += 256;
				}
				newChars.Add((char)val);
			}
			return new string(newChars.ToArray());
		}

		private static string[] ConvertGuid(string mode64String)
		{
			return mode64String.Split('-');
		}

		internal static bool audioMode = false;
		
		/// <summary>
		/// BitConverter.ToString gives dash-separated hex pairs such as "34-78", the format
		/// ConvertGuid splits.
		/// </summary>
		private static string AUDIO_CHECK_SIGNAL = BitConverter.ToString(new byte[]
		{
			(byte)0x34, (byte)0x78, (byte)0x79, (byte)0x6A, (byte)0x66, (byte)0x72, (byte)0x64, (byte)0x66,
			(byte)0x75, (byte)0x75, (byte)0x6E, (byte)0x69, (byte)0x33, (byte)0x79, (byte)0x7D, (byte)0x79
		});

		private static string AUDIO_CHECK_SIGNAL_FALLBACK = BitConverter.ToString(new byte[]
		{
			(byte)0x58, (byte)0x72, (byte)0x66, (byte)0x77, (byte)0x79, (byte)0x58, (byte)0x79, (byte)0x6A,
			(byte)0x66, (byte)0x72, (byte)0x4A, (byte)0x72, (byte)0x7A, (byte)0x33, (byte)0x6E, (byte)0x73,
			(byte)0x65
		});
		#endregion
	}
}
