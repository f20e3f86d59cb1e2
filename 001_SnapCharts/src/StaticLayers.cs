/*
 * Holds Unity layer indices and single-bit layer masks as static ints, looked up by layer name in
 * InitLayers. InitLayers must run before any field or lookup is used; until then every index is 0,
 * and every mask is 0 too. GetLayer and GetLayerMask map a GameLayer plus an EntityBucket to one
 * of three parallel layer sets (Client, Server, Mirror). GreenTeam is the exception: it has a
 * single layer for all buckets.
 */
using UnityEngine;
using System;

public class StaticLayers
{
	/// <summary>
	/// Layer indices set by InitLayers; LayerMask.NameToLayer gives -1 for a name that is not
	/// defined in the project's layer settings.
	/// </summary>
	static public int Default;
	static public int LootbagPlacement;
	static public int tk2dUI;
	static public int Distortion;
	static public int Terrain;
	static public int GreenTeam;
	static public int Human;
	static public int AI;
	static public int HitHuman;
	static public int HitAI;
	static public int Wall;
	static public int Human_Server;
	static public int AI_Server;
	static public int HitHuman_Server;
	static public int HitAI_Server;
	static public int Wall_Server;
	static public int Human_Mirror;
	static public int AI_Mirror;
	static public int HitHuman_Mirror;
	static public int HitAI_Mirror;
	static public int Wall_Mirror;

	/// <summary>
	/// Masks with only the matching layer's bit set, in the form Unity layer-mask parameters take;
	/// several can be combined with |.
	/// </summary>
	static public int Default_Mask;
	static public int LootbagPlacement_Mask;
	static public int tk2dUI_Mask;
	static public int Distortion_Mask;
	static public int Terrain_Mask;
	static public int GreenTeam_Mask;
	static public int Human_Mask;
	static public int AI_Mask;
	static public int HitHuman_Mask;
	static public int HitAI_Mask;
	static public int Wall_Mask;
	static public int Human_Server_Mask;
	static public int AI_Server_Mask;
	static public int HitHuman_Server_Mask;
	static public int HitAI_Server_Mask;
	static public int Wall_Server_Mask;
	static public int Human_Mirror_Mask;
	static public int AI_Mirror_Mask;
	static public int HitHuman_Mirror_Mask;
	static public int HitAI_Mirror_Mask;
	static public int Wall_Mirror_Mask;

	static public void InitLayers()
	{
		Default = LayerMask.NameToLayer("Default");
		// The names differ here: LootbagPlacement holds the index of the layer named Water.
		LootbagPlacement = LayerMask.NameToLayer("Water");
		tk2dUI = LayerMask.NameToLayer("tk2dUI");
		Distortion = LayerMask.NameToLayer("Distortion");
		Terrain = LayerMask.NameToLayer("Terrain");
		GreenTeam = LayerMask.NameToLayer("GreenTeam");
		Human = LayerMask.NameToLayer("Human");
		AI = LayerMask.NameToLayer("AI");
		HitHuman = LayerMask.NameToLayer("HitHuman");
		HitAI = LayerMask.NameToLayer("HitAI");
		Wall = LayerMask.NameToLayer("Wall");
		Human_Server = LayerMask.NameToLayer("Human_Server");
		AI_Server = LayerMask.NameToLayer("AI_Server");
		HitHuman_Server = LayerMask.NameToLayer("HitHuman_Server");
		HitAI_Server = LayerMask.NameToLayer("HitAI_Server");
		Wall_Server = LayerMask.NameToLayer("Wall_Server");
		Human_Mirror = LayerMask.NameToLayer("Human_Mirror");
		AI_Mirror = LayerMask.NameToLayer("AI_Mirror");
		HitHuman_Mirror = LayerMask.NameToLayer("HitHuman_Mirror");
		HitAI_Mirror = LayerMask.NameToLayer("HitAI_Mirror");
		Wall_Mirror = LayerMask.NameToLayer("Wall_Mirror");

		// Each mask is 1 shifted left by the index, so layer 8 gives 256. An index of -1 shifts by
		// 31, because C# uses only the low five bits of an int shift count, and gives
		// int.MinValue.
		Default_Mask = 1 << Default;
		LootbagPlacement_Mask = 1 << LootbagPlacement;
		tk2dUI_Mask = 1 << tk2dUI;
		Distortion_Mask = 1 << Distortion;
		Terrain_Mask = 1 << Terrain;
		GreenTeam_Mask = 1 << GreenTeam;
		Human_Mask = 1 << Human;
		AI_Mask = 1 << AI;
		HitHuman_Mask = 1 << HitHuman;
		HitAI_Mask = 1 << HitAI;
		Wall_Mask = 1 << Wall;
		Human_Server_Mask = 1 << Human_Server;
		AI_Server_Mask = 1 << AI_Server;
		HitHuman_Server_Mask = 1 << HitHuman_Server;
		HitAI_Server_Mask = 1 << HitAI_Server;
		Wall_Server_Mask = 1 << Wall_Server;
		Human_Mirror_Mask = 1 << Human_Mirror;
		AI_Mirror_Mask = 1 << AI_Mirror;
		HitHuman_Mirror_Mask = 1 << HitHuman_Mirror;
		HitAI_Mirror_Mask = 1 << HitAI_Mirror;
		Wall_Mirror_Mask = 1 << Wall_Mirror;
	}

	/// <summary>
	/// The outer switch picks the kind of object and the inner switch picks the bucket. A kind with
	/// no case, or a bucket other than the three handled ones, falls out of the switch into the
	/// exception.
	/// </summary>
	public static int GetLayer(GameLayer layer, EntityBucket bucket)
	{
		switch (layer)
		{
			case GameLayer.Human:
				switch (bucket)
				{
					case EntityBucket.Client:
						return Human;
					case EntityBucket.Server:
						return Human_Server;
					case EntityBucket.Mirror:
						return Human_Mirror;
				}
				// Leaving the inner switch without a return means the bucket was not handled, so
				// control reaches the throw.
				break;
			case GameLayer.AI:
				switch (bucket)
				{
					case EntityBucket.Client:
						return AI;
					case EntityBucket.Server:
						return AI_Server;
					case EntityBucket.Mirror:
						return AI_Mirror;
				}
				break;
			case GameLayer.HitHuman:
				switch (bucket)
				{
					case EntityBucket.Client:
						return HitHuman;
					case EntityBucket.Server:
						return HitHuman_Server;
					case EntityBucket.Mirror:
						return HitHuman_Mirror;
				}
				break;
			case GameLayer.HitAI:
				switch (bucket)
				{
					case EntityBucket.Client:
						return HitAI;
					case EntityBucket.Server:
						return HitAI_Server;
					case EntityBucket.Mirror:
						return HitAI_Mirror;
				}
				break;
			case GameLayer.Wall:
				switch (bucket)
				{
					case EntityBucket.Client:
						return Wall;
					case EntityBucket.Server:
						return Wall_Server;
					case EntityBucket.Mirror:
						return Wall_Mirror;
				}
				break;
			case GameLayer.GreenTeam:
				// Returned for every bucket; GreenTeam has no server or mirror variant.
				return GreenTeam;
		}
		// The message names both the layer and the bucket so the unmatched pair can be identified.
		throw new ArgumentException("Don't know layer/bucket combination " + layer + " " + bucket);
	}

	/// <summary>
	/// Mirrors GetLayer case for case but returns the mask fields. Both tables must be changed
	/// together when a kind or bucket is added, or layer and mask lookups will disagree.
	/// </summary>
	public static int GetLayerMask(GameLayer layer, EntityBucket bucket)
	{
		switch (layer)
		{
			case GameLayer.Human:
				switch (bucket)
				{
					case EntityBucket.Client:
						return Human_Mask;
					case EntityBucket.Server:
						return Human_Server_Mask;
					case EntityBucket.Mirror:
						return Human_Mirror_Mask;
				}
				break;
			case GameLayer.AI:
				switch (bucket)
				{
					case EntityBucket.Client:
						return AI_Mask;
					case EntityBucket.Server:
						return AI_Server_Mask;
					case EntityBucket.Mirror:
						return AI_Mirror_Mask;
				}
				break;
			case GameLayer.HitHuman:
				switch (bucket)
				{
					case EntityBucket.Client:
						return HitHuman_Mask;
					case EntityBucket.Server:
						return HitHuman_Server_Mask;
					case EntityBucket.Mirror:
						return HitHuman_Mirror_Mask;
				}
				break;
			case GameLayer.HitAI:
				switch (bucket)
				{
					case EntityBucket.Client:
						return HitAI_Mask;
					case EntityBucket.Server:
						return HitAI_Server_Mask;
					case EntityBucket.Mirror:
						return HitAI_Mirror_Mask;
				}
				break;
			case GameLayer.Wall:
				switch (bucket)
				{
					case EntityBucket.Client:
						return Wall_Mask;
					case EntityBucket.Server:
						return Wall_Server_Mask;
					case EntityBucket.Mirror:
						return Wall_Mirror_Mask;
				}
				break;
			case GameLayer.GreenTeam:
				return GreenTeam_Mask;
		}
		throw new ArgumentException("Don't know layer/bucket combination " + layer + " " + bucket);
	}
}
