/*
 * Stores saves as text files in one folder per slot under a local app-data path. Each file name
 * carries a Unix timestamp, the sausage count and the last solved entry, as
 * time_count_lastSolved.sav. The static slot picks the folder for saving and loading, while
 * GetRecentSausageCount takes its slot as a parameter. Readers list the slot's .sav files and
 * choose by the timestamp prefix: the largest for the latest save, an exact match for a chosen
 * save, or every file parsed into game states. Every SlotPath call creates the folders if they are
 * missing.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

public class SaveGame : MonoBehaviour {
	public static long lastsavetime;

	public class SlotDat
	{
		public int sausagescooked;
		public TimeSpan playtime;
	}

	/// <summary>
	/// One entry for each of the three slots that LoadSlotSummaries and DeleteAll visit.
	/// </summary>
	public static SlotDat[] slotSummaries = new SlotDat[3];
	public static int slot=0;

	public static string homePath = Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
	public static string PersistentDataPath =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "..\\LocalLow\\velrilix games\\Sausage");

	void Start()
	{
		lastsavetime = DateTime.Now.ToBinary();
	}

	public static void LoadSlotSummary(int slot)
	{
	}

	public static void LoadSlotSummaries() 
	{
		LoadSlotSummary(0);
		LoadSlotSummary(1);
		LoadSlotSummary(2);
	}

	public static void LoadAll()
	{
	}

	public static void DeleteAll()
	{
		DeleteSlot(0);
		DeleteSlot(1);
		DeleteSlot(2);
	}

	public static DateTime FromUnixTime(long unixTime)
	{
		var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		return epoch.AddSeconds(unixTime);
	}

	public static long ToUnixTime(DateTime date)
	{
		var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// The date is converted to UTC first, so a local time and its UTC equivalent give the same
		// count; Convert.ToInt64 rounds fractional seconds.
		return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
	}

	public static void SaveToSlot(string leveldat, int sausagecount, string lastSolved)
	{

		// The timestamp comes first so readers can sort by it. Two saves in the same second with
		// the same count and lastSolved write the same file.
		string filename = SlotPath (slot) + "/" + ToUnixTime(DateTime.Now) + "_" + sausagecount + "_" +lastSolved +".sav";
		Directory.CreateDirectory(SlotPath(slot));
		File.WriteAllText (filename, leveldat);

	}

	public class SaveDat
	{
		public string lastSolved;
		public GameState gamestate;
	}

	public static Dictionary<long,SaveDat> AllSaves()
	{
		Dictionary<long,SaveDat> result = new Dictionary<long, SaveDat> ();
		string slotPath = SlotPath (slot);
		Debug.Log ("loadlatest " + slotPath);
		string[] paths = Directory.GetFiles(slotPath,"*.sav");

		Debug.Log ("paths " + paths.Length);

		foreach (string p in paths) {
			var finfo = new FileInfo (p);

			// For "100_12_abc.sav", the first underscore gives "100". The second underscore is at
			// index 6, and the rest without ".sav" is "abc". Underscores inside lastSolved survive
			// because only the first two are located.
			int i = finfo.Name.IndexOf ('_');
			string unixTime = finfo.Name.Substring (0, i);
			i = finfo.Name.IndexOf ('_', i + 1);
			string lastSolved = finfo.Name.Substring (i + 1, finfo.Name.Length - i - 1 - 4);

			long timestamp = long.Parse (unixTime);

			string filecontents = File.ReadAllText (p);
			GameState gamestate = GameState.Load (filecontents, new MetaGameState (), false);

			SaveDat savedat = new SaveDat ();
			savedat.lastSolved = lastSolved;
			savedat.gamestate = gamestate;
			// A later file with the same timestamp overwrites an earlier one in the dictionary.
			result[timestamp] = savedat;
		}
		Debug.Log ("result" + result.Count);
		return result;
	}

	public static string LoadTimestamp(long timestamp)
	{
		string slotPath = SlotPath (slot);

		Debug.Log ("loadlatest " + slotPath);

		string[] paths = Directory.GetFiles(slotPath,"*.sav");

		List <int> epochs = (from fn in paths 
			let finfo = new FileInfo(fn) 
			select ParseUtils.IntParseFast(finfo.Name.Split (new char[]{ '_' })[0])).ToList();

		epochs.Sort();

		if (epochs.Count == 0) 
		{
			return string.Empty;
		}

		// The file is chosen as the first path containing the timestamp digits; First throws when
		// no path contains them.
		string fpath = paths.First (p => p.IndexOf (timestamp.ToString ()) > -1);

		Debug.Log ("loading from " + fpath);
		return File.ReadAllText(fpath);
	}

	public static int GetRecentSausageCount(int slot, out DateTime date)
	{
		string slotPath = SlotPath (slot);

		Debug.Log ("loadlatest " + slotPath);

		string[] paths = Directory.GetFiles(slotPath,"*.sav");


		List <int> epochs = (from fn in paths 
			let finfo = new FileInfo(fn) 
			select ParseUtils.IntParseFast(finfo.Name.Split (new char[]{ '_' })[0])).ToList();

		epochs.Sort();

		if (epochs.Count == 0) 
		{
			date = DateTime.MinValue;
			return 0;
		}

		// The largest timestamp wins, then the first path containing that number. parts[1] of its
		// name is the sausage count, and the file's creation time becomes the date.
		string fpath = paths.First (p => p.IndexOf (epochs.Last ().ToString ()) > -1);

		FileInfo newest = new FileInfo (fpath);

		string[] parts = newest.Name.Split (new char[]{ '.' })[0].Split (new char[]{ '_' });

		string sausid = parts [1];

		date = newest.CreationTime;
		return ParseUtils.IntParseFast(sausid);
	}
		

	public static string LoadLatest() 
	{
		string slotPath = SlotPath (slot);

		Debug.Log ("loadlatest " + slotPath);

		string[] paths = Directory.GetFiles(slotPath,"*.sav");


		List <int> epochs = (from fn in paths 
		              let finfo = new FileInfo(fn) 
		              select ParseUtils.IntParseFast(finfo.Name.Split (new char[]{ '_' })[0])).ToList();

		epochs.Sort();

		if (epochs.Count == 0) 
		{
			return string.Empty;
		}
		 
		string fpath = paths.First (p => p.IndexOf (epochs.Last ().ToString ()) > -1);

		Debug.Log ("loading from " + fpath);
		return File.ReadAllText(fpath);
	}

	public static string SlotPath(int slot)
	{
		Debug.Log ("persistentDataPath = " + PersistentDataPath);
		if (!Directory.Exists (PersistentDataPath)) {
			Directory.CreateDirectory (PersistentDataPath);
		}

		string result = PersistentDataPath + "/Slot_" + slot;
		if (!Directory.Exists (result)) {
			Directory.CreateDirectory (result);
		}
		return result;
	}

	public static void DeleteSlot(int slot) {
		string result = SlotPath (slot);
		DirectoryInfo di = new DirectoryInfo (result);
		if (di.Exists) {
			di.Delete (true);
		}
		// The folder is deleted recursively, then recreated empty.
		Directory.CreateDirectory (result);//we want to preserve the folder;
	}
}
