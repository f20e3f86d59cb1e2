using System.Collections.Generic;

// This file must be synchronized with the file that exists in the alleraServer project
// Everything specific to any particular game, should be put in the struct named AlleraPlafabExchange
// In that way we can extend the recorder server in a downward and easy compatible way for future games.

public static class AlleraPlafabExchange
{
	/// <summary>
	/// Field names are lowercase and underscore-prefixed as they stand, so any rename changes the
	/// exchanged record shape.
	/// </summary>
	public class Item
	{
		public string instanceid; //playfab instance
		public string _id; //allera instance
		public string _class; //class and subclass have a strong relation.
		public string displayname;
	}

	/// <summary>
	/// Items, character data and statistics start as empty collections, so a fresh Character never
	/// holds null lists.
	/// </summary>
	public class Character
	{
		public string id;
		public string type; // class
		public string name; // allera cares little about this. Name and type have two concepts.

		/// <summary>
		/// Each character owns its own item list, separate from the user-level items.
		/// </summary>
		public List<Item> items = new List<Item>();

		public Dictionary<string, string> characterdata = new Dictionary<string, string>();
		public Dictionary<string, int> statistics = new Dictionary<string, int>();
	}

	// allera is super lax about multiple sources of data, so user is not a perfect mapper to playfab
	public class User
	{
		public string id;
		public string name;
		public string type; // subscriber
		public string email;
		public string steamid;
		
		public string playfabid;
		/// <summary>
		/// Starts empty; a user with no characters has an empty list, never null.
		/// </summary>
		public List<Character> characters = new List<Character>();

		public Dictionary<string, string> playerdata = new Dictionary<string, string>();
		/// <summary>
		/// Statistics are whole numbers only; keys are free-form strings.
		/// </summary>
		public Dictionary<string, int> statistics = new Dictionary<string, int>();

		public List<Item> items = new List<Item>(); //this is our only link for persistent items between sessions.
	}
}
