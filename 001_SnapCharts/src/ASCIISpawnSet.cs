/*
 * Maps single map characters to entity recipes. The constructor seeds five fixed tile characters.
 * FromDoc merges a config document into a new or given set: it reads the top-level fields only
 * when a "spawns" key exists, and otherwise treats the whole document as the character table. Each
 * spawn character gets its recipe list plus a placeholder recipe for the character itself.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using VeldeNia.Common;
using DarkConfig;

public class ASCIISpawnSet
{
	public float weight;
	public string name;
	DocNode spawns; // Unused.
	public Dictionary<char,IList<EntityRecipe>> spawnListsByMapping;
	public Dictionary<char,EntityRecipe> characterMapping;

	public ASCIISpawnSet()
	{
		this.weight = 1f;
		this.name = "unnamed";
		this.spawnListsByMapping = new Dictionary<char, IList<EntityRecipe>>();
		this.characterMapping = new Dictionary<char, EntityRecipe>()
		{
			{'.', new EntityRecipe() { name = MapAsset.ExteriorName }},
			{'-', new EntityRecipe() { name = MapAsset.InteriorName }},
			{'W', new EntityRecipe() { name = MapAsset.WallName }},
			{'o', new EntityRecipe() { name = MapAsset.OriginName }},
			{'s', new EntityRecipe() { name = MapAsset.StartName }},
		};
	}

	public static ASCIISpawnSet FromDoc(ASCIISpawnSet existing, DocNode doc)
	{
		if(existing == null) {
			existing = new ASCIISpawnSet();
		}
		// Without a spawns key, weight and name keep their defaults or their existing values.
		if(doc.ContainsKey("spawns")) {
			ConfigReifier.SetFieldsOnObject(ref existing, doc);
			return FromDocSpawns(existing, doc["spawns"]);
		}
		else {
			return FromDocSpawns(existing, doc);
		}
	}

	static ASCIISpawnSet FromDocSpawns(ASCIISpawnSet existing, DocNode spawnDoc)
	{
		foreach (var spawnKvp in spawnDoc.Pairs)
		{
			var name = spawnKvp.Key;
			// A longer key only warns and then uses its first character, so "ab" is stored under
			// 'a'.
			if(name.Length != 1) {
				Jot.Warn("spawn keys should be single characters", spawnDoc.SourceInformation);
			}
			var c = name[0];
			// A single value or dictionary becomes a one-element list. Key 'g' yields
			// spawnListsByMapping['g'] holding one recipe, and characterMapping['g'] named "g"
			// with prefab "char". Either replaces any earlier entry for that character, including
			// a seeded one.
			if(spawnKvp.Value.Type == DocNodeType.Value || spawnKvp.Value.Type == DocNodeType.Dictionary) {
				existing.spawnListsByMapping[c] = new EntityRecipe[] {spawnKvp.Value.As<EntityRecipe>()};
				existing.characterMapping[c] = new EntityRecipe() { name = c.ToString(), prefabName = "char" };
			} else if(spawnKvp.Value.Type == DocNodeType.List) {
				var listNode = spawnKvp.Value.As<EntityRecipe[]>();
				existing.spawnListsByMapping[c] = listNode;
				existing.characterMapping[c] = new EntityRecipe() { name = c.ToString(), prefabName = "char" };
			} else {
				Jot.Warn("unknown spawn, expected unit or list of units at", spawnKvp.Value.SourceInformation);
			}
		}
		return existing;
	}
}
