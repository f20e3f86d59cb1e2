/*
 * Indexes a list of sprites three ways when Init runs: by name, by terrain and tile neighborhood
 * for terrain tiles, and by base name for numbered variants. Init clears and rebuilds all three
 * from Sprites, skipping null entries. GetSprites reads the terrain index and returns null when
 * the terrain or the neighborhood has no entry. The dictionaries start empty, so lookups made
 * before Init find nothing.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using VeldeNia.Common;
using SteamTerrain;

public class SpriteAssetContainer : ScriptableObject {
	public List<Sprite> Sprites = new List<Sprite>();
	/// <summary>
	/// A later sprite with the same name replaces an earlier one.
	/// </summary>
	public Dictionary<string, Sprite> SpritesByName = new Dictionary<string, Sprite>();
	public Dictionary<string, Dictionary<SteamTerrain.TileNeighborhoodEnum, SpriteTileCollection>> TilesByTerrain = new Dictionary<string, Dictionary<TileNeighborhoodEnum, SpriteTileCollection>>();
	public Dictionary<string, List<Sprite>> SpriteVariants = new Dictionary<string, List<Sprite>>();

	/// <summary>
	/// Returns the stored list itself, so a caller's changes alter the index.
	/// </summary>
	public List<SpriteTileDescription> GetSprites(string terrain, TileNeighborhoodEnum neighborhood, bool isCliff) {
		var ts = TilesByTerrain.GetDefault(terrain);
		if (ts == null) return null;

		var st = ts.GetDefault(neighborhood);
		if (st == null) return null;

		if (isCliff) return st.Cliffs;
		else return st.Tiles;
	}

	public void Init() {
		SpritesByName.Clear();

		for (int i = 0; i < Sprites.Count; i++) {
			if (Sprites[i] == null) continue;
			SpritesByName[Sprites[i].name] = Sprites[i];
		}
		
		TilesByTerrain.Clear();

		// Group 1 is the terrain, group 2 is "_cliff" or empty, group 3 the neighborhood name and
		// group 4 an optional trailing number; e.g. "terrain_grass_tile_cliff_inside_tl_2" gives
		// terrain "grass", a cliff, "inside_tl" and variant 2.
		var tileRegex = new Regex(@"terrain_(.*?)_tile(_cliff|)_(.*?|.*?_.*?)(?:_([0-9]+)|)$");

		for (int i = 0; i < Sprites.Count; i++) {
			if (Sprites[i] == null) continue;
			var spriteName = Sprites[i].name;

			var match = tileRegex.Match(spriteName);
			if (! match.Success) continue;

			// Names with "road" anywhere past their first character are left out of the terrain
			// index.
			if (spriteName.IndexOf("road") > 0) {
				continue;
			}

			var description = new SpriteTileDescription(Sprites[i]);
			description.terrain = match.Groups[1].Value;
			description.isCliff = match.Groups[2].Length > 0;
			// Names that GetNeighborhood doesn't list map to Empty, so such tiles are filed under
			// Empty.
			description.neighborhood = GetNeighborhood(match.Groups[3].Value);

			if (match.Groups[4].Length > 0) {
				// Group 4 holds only digits, but a run too long for Int32 makes Parse throw an
				// OverflowException.
				description.variant = Int32.Parse(match.Groups[4].Value);
			}

			var byNeighborhood = TilesByTerrain.GetDefault(description.terrain);
			// The comparer hashes each neighborhood to its int value.
			if (byNeighborhood == null) byNeighborhood = new Dictionary<SteamTerrain.TileNeighborhoodEnum, SpriteTileCollection>(new SteamTerrain.TileNeighborhoodEnumComparer());
			// Written back every time, which changes nothing when the entry was already present.
			TilesByTerrain[description.terrain] = byNeighborhood;

			var tileCollection = byNeighborhood.GetDefault(description.neighborhood);
			if (tileCollection == null) tileCollection = new SpriteTileCollection();
			byNeighborhood[description.neighborhood] = tileCollection;

			if (description.isCliff) {
				tileCollection.Cliffs.Add(description);
			} else {
				tileCollection.Tiles.Add(description);			
			}
		}

		// Unanchored, so the first "_digits" anywhere ends the base: "rock_2" gives "rock", and
		// "terrain_grass_tile_c_3" gives "terrain_grass_tile_c".
		var variantRegex = new Regex(@"(.*?)_([0-9]+)");

		SpriteVariants.Clear();
		for (int i = 0; i < Sprites.Count; i++) {
			if (Sprites[i] == null) continue;
			string name = Sprites[i].name;
			string baseName = name;

			var match = variantRegex.Match(name);
			if (match.Success) {
				baseName = match.Groups[1].Value;
			}

			// A name with no number is its own base, so every non-null sprite, terrain tiles
			// included, lands in some list.
			if (! SpriteVariants.ContainsKey(baseName)) {
				SpriteVariants[baseName] = new List<Sprite>();
			}
			SpriteVariants[baseName].Add(Sprites[i]);
		}
	}
	
	public TileNeighborhoodEnum GetNeighborhood(string name) {
		// Only these thirteen names are recognized; any other name, including the split
		// neighborhoods, yields Empty.
		if (name == "inside_bl") return SteamTerrain.TileNeighborhoodEnum.BottomLeft;
		else if (name == "inside_br") return SteamTerrain.TileNeighborhoodEnum.BottomRight;
		else if (name == "c") return SteamTerrain.TileNeighborhoodEnum.Center;
		else if (name == "inside_b") return SteamTerrain.TileNeighborhoodEnum.InsideBottom;
		else if (name == "inside_l") return SteamTerrain.TileNeighborhoodEnum.InsideLeft;
		else if (name == "inside_r") return SteamTerrain.TileNeighborhoodEnum.InsideRight;
		else if (name == "inside_t") return SteamTerrain.TileNeighborhoodEnum.InsideTop;
		else if (name == "outside_b") return SteamTerrain.TileNeighborhoodEnum.OutsideBottom;
		else if (name == "outside_l") return SteamTerrain.TileNeighborhoodEnum.OutsideLeft;
		else if (name == "outside_r") return SteamTerrain.TileNeighborhoodEnum.OutsideRight;
		else if (name == "outside_t") return SteamTerrain.TileNeighborhoodEnum.OutsideTop;
		else if (name == "inside_tl") return SteamTerrain.TileNeighborhoodEnum.TopLeft;
		else if (name == "inside_tr") return SteamTerrain.TileNeighborhoodEnum.TopRight;
		return SteamTerrain.TileNeighborhoodEnum.Empty;
	}
	
}
