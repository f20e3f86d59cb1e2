/*
 * Converts a TerritoryTile to and from a Lidgren NetBuffer in a fixed field order: point x and y,
 * territory ID, four ground tile bytes, four ground tile asset placements, a scatter count with
 * its placements, and then a wall flag with an optional square grid. Read consumes fields in
 * exactly the order Write produces them, so any change must be made to both. Placements start with
 * a flag byte that says which optional fields follow. Positions, scales and rotations are packed
 * into single bytes unless a placement asks for full precision.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using VeldeNia.Common;
using UnityEngine;

public class TerritoryTileSerializer : ICopperSerializer<TerritoryTile>
{
	private static void WritePosition(NetBuffer buf, Vector2 position)
	{
		// The value is stored in half-unit steps and the cast truncates toward zero. For example,
		// 3.7 becomes 7.4, then 7, and reads back as 3.5. Only values from -64 to 63.5 fit a
		// signed byte.
		buf.Write((sbyte) (position.x * 2));
		buf.Write((sbyte) (position.y * 2));
	}

	private static Vector2 ReadPosition(NetBuffer buf)
	{
		sbyte x = buf.ReadSByte();
		sbyte y = buf.ReadSByte();
		return new Vector2(x / 2f, y / 2f);
	}

	private static void WriteScale(NetBuffer buf, Vector2 scale)
	{
		// Scale is stored in eighths. For example, 1.3 becomes 10.4, then 10, and reads back as
		// 1.25. The range is -16 to 15.875.
		buf.Write((sbyte) (scale.x * 8));
		buf.Write((sbyte) (scale.y * 8));
	}

	private static Vector2 ReadScale(NetBuffer buf)
	{
		sbyte x = buf.ReadSByte();
		sbyte y = buf.ReadSByte();
		return new Vector2(x / 8f, y / 8f);
	}

	private static void WriteGroundAssetPlacement(NetBuffer buf, GroundAssetPlacement p)
	{
		bool hasRotation = p.rotation.HasValue;
		// A zero scale is not sent, so the reader leaves scale unset.
		bool hasScale = p.scale != Vector2.zero;
		int b = 0;
		// Flag bits: 16 marks scale, 8 rotation, 4 full precision and 2 a territory override. Bit
		// 1 is not used.
		if(hasScale)
			b |= 16;
		if(hasRotation)
			b |= 8;
		if(p.isFullPrecision)
			b |= 4;
		if(p.territoryIDOverride != 0)
			b |= 2;

		buf.Write((byte) b);
		buf.Write(p.ID);
		if(hasScale)
		{
			WriteScale(buf, p.scale);
		}
		if(hasRotation)
		{
			// The rotation is stored in 2-degree steps. For example, 359 becomes 179.5, is cast to
			// 179, and reads back as 358.
			buf.Write((byte)(MathPlus.NormalizeAngle0To360(p.rotation.Value) / 2));
		}
		if(p.territoryIDOverride != 0)
		{
			buf.Write(p.territoryIDOverride);
		}
		if(p.isFullPrecision)
		{
			buf.Write(p.position.x);
			buf.Write(p.position.y);
			buf.Write(p.position.z);
		}
		else
		{
			// The Vector3 is narrowed to x and y here, so a compact position reads back with z
			// equal to 0.
			WritePosition(buf, p.position);
		}
	}

	private static GroundAssetPlacement ReadGroundAssetPlacement(NetBuffer buf)
	{
		byte b = buf.ReadByte();
		bool hasScale = (b & 16) > 0;
		bool hasRotation = (b & 8) > 0;
		bool isFullPrecision = (b & 4) > 0;
		bool hasTerritoryIDOverride = (b & 2) > 0;

		GroundAssetPlacement gap = new GroundAssetPlacement
		{
			isFullPrecision = isFullPrecision
		};

		gap.ID = buf.ReadUInt16();
		if(hasScale)
		{
			gap.scale = ReadScale(buf);
		}
		if(hasRotation)
		{
			gap.rotation = buf.ReadByte() * 2f;
		}
		if(hasTerritoryIDOverride)
		{
			gap.territoryIDOverride = buf.ReadByte();
		}
		if(gap.isFullPrecision)
		{
			float x = buf.ReadFloat();
			float y = buf.ReadFloat();
			float z = buf.ReadFloat();
			gap.position = new Vector3(x, y, z);
		}
		else
		{
			gap.position = ReadPosition(buf);
		}
		return gap;
	}

	public void Write(NetBuffer buf, ref TerritoryTile tt)
	{
		buf.Write(tt.pt.x);
		buf.Write(tt.pt.y);
		buf.Write(tt.territoryID);
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				if (tt.groundTiles == null)
				{
					// A tile with no ground grid writes the fixed value 4 in each of the four
					// slots.
					buf.Write((byte) 4);
				}
				else
				{
					buf.Write((byte) tt.groundTiles[i, j]);
				}
			}
		}
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				if (tt.groundTiles == null || tt.groundTileAssets == null)
				{
					// Stands in for the missing assets: ID 10 placed at the centre of each
					// quarter, from (0.5, 0.5) to (1.5, 1.5). These points are exact in the
					// half-unit encoding.
					GroundAssetPlacement gap = new GroundAssetPlacement
					{
							ID = 10,
							position = new Vector3(i + 0.5f, j + 0.5f, 0)
					};
					WriteGroundAssetPlacement(buf, gap);
				}
				else
				{
					WriteGroundAssetPlacement(buf, tt.groundTileAssets[i, j]);
				}
			}
		}
		// The count is cast to a byte, and the loop uses that cast value, so the writer never
		// sends more placements than the count the reader sees.
		byte groundScatterAssetSize = (tt.groundScatterAssets == null) ? (byte) 0 : (byte) tt.groundScatterAssets.Count;
		buf.Write(groundScatterAssetSize);
		for (var i = 0; i < groundScatterAssetSize; i++)
		{
			GroundAssetPlacement p = tt.groundScatterAssets[i];
			WriteGroundAssetPlacement(buf, p);
		}
		bool hasWalls = false;
		int nWalls = 0;
		if(tt.walls != null)
		{
			nWalls = tt.walls.GetLength(0);
			for(int i = 0; i < nWalls; i++)
			{
				for(int j = 0; j < nWalls; j++)
				{
					if(tt.walls[i,j])
					{
						hasWalls = true;
					}
				}
			}
		}
		// Walls are sent only if at least one is set. Otherwise the reader leaves walls null.
		buf.Write(hasWalls);
		if(hasWalls)
		{
			buf.Write((byte)nWalls);
			for(int k = 0; k < nWalls; k++)
			{
				for(int l = 0; l < nWalls; l++)
				{
					buf.Write(tt.walls[k,l]);
				}
			}
		}
	}

	public void Read(NetBuffer buf, out TerritoryTile tt)
	{
		// x, y are the territory coordinates of the tile.
		int x = buf.ReadInt32();
		int y = buf.ReadInt32();
		byte territoryID = buf.ReadByte();
		FourPieceTile[,] gt = new FourPieceTile[2, 2];
		GroundAssetPlacement[,] gtAssets = new GroundAssetPlacement[2, 2];
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				gt[i, j] = (FourPieceTile) buf.ReadByte();
			}
		}
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < 2; j++)
			{
				ref GroundAssetPlacement p = ref gtAssets[i, j];
				p = ReadGroundAssetPlacement(buf);
			}
		}
		byte n = buf.ReadByte();
		List<GroundAssetPlacement> groundScatterAssets = new List<GroundAssetPlacement>(n);
		for (int i = 0; i < n; i++)
		{
			GroundAssetPlacement groundScatterAsset = ReadGroundAssetPlacement(buf);
			groundScatterAssets.Add(groundScatterAsset);
		}
		bool hasWalls = buf.ReadBoolean();
		byte nWalls = 0;
		bool[,] walls = null;
		if(hasWalls)
		{
			nWalls = buf.ReadByte();
			walls = new bool[nWalls, nWalls];
			for(int i = 0; i< nWalls; i++)
			{
				for(int j = 0; j < nWalls; j++)
				{
					walls[i,j] = buf.ReadBoolean();
				}
			}
		}

		// territoryName is not on the wire. LookupTerritoryName can fill it in from the ID.
		tt = new TerritoryTile
		{
			pt = new Point(x, y),
			territoryID = territoryID,
			walls = walls,
			groundTiles = gt,
			groundTileAssets = gtAssets,
			groundScatterAssets = groundScatterAssets
		};
	}

	public int GetSize(ref TerritoryTile tt)
	{
		// Returns a fixed 100 whatever the tile holds.
		return 100;
	}
}
