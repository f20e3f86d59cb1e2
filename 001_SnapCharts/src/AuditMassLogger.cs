/*
 * Keeps one open StreamWriter per file under the auditing folder of Unity's persistent data path,
 * for callers such as AuditLog that write a line and then flush. Every access to the writer map
 * holds a lock on it. Once more than 50 files are open, every handle is closed and reopened on its
 * next request, and Dispose closes them all.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class AuditMassLogger : IDisposable
{
	private readonly string basePath;
	private Dictionary<string, StreamWriter> fileWriterMap = new Dictionary<string, StreamWriter>();
	
	public const int MAX_OPEN_FILES = 50;
	
	public AuditMassLogger()
	{
		basePath = Path.Combine( Application.persistentDataPath, "auditing" );
	}

	public string BasePath
	{
		get { return basePath; }
	}

	public void CloseAllFileHandles()
	{
		lock (fileWriterMap)
		{
			foreach (var writerPair in fileWriterMap)
			{
				if (writerPair.Value != null)
				{
					StreamWriter writer = writerPair.Value;
					writer.Flush();
					writer.Close();
					writer.Dispose();
				}
			}
			
			fileWriterMap.Clear();
		}
	}

	public void Dispose()
	{
		CloseAllFileHandles();
	}

	private StreamWriter PrepareWriterRaw( string filename, string header, bool overwrite )
	{
		lock (fileWriterMap)
		{
			try
			{
				// The check is Count above MAX_OPEN_FILES, so the sweep runs once 51 writers are
				// open, and each writer is flushed before it closes.
				if (fileWriterMap.Count > MAX_OPEN_FILES)
				{
					CloseAllFileHandles();
				}
			}
			catch (Exception err)
			{
				Jot.Msg( "audit", "Failed to flush and write all log handles.", err );
			}

			try
			{
				string path = this.basePath;
				string fullFAQ = Path.Combine( path, filename );
				
				StreamWriter writer = null;
				
				if (!fileWriterMap.TryGetValue( fullFAQ, out writer ))
				{
					if (!Directory.Exists( path ))
					{
						Directory.CreateDirectory( path );
					}
					
					// A new file, or one being overwritten, starts with the header, while an
					// existing file is appended to as it is.
					if (overwrite || !File.Exists( fullFAQ ))
					{
						File.WriteAllText( fullFAQ, header );
					}
					
					writer = File.AppendText( fullFAQ );
					fileWriterMap[fullFAQ] = writer;
				}
				else if (overwrite)
				{
					writer.Flush();
					// Writes resume just after the header, so the size check below sees a small
					// position.
					writer.BaseStream.Seek( header.Length, SeekOrigin.Begin );
				}
				
				long size = writer.BaseStream.Position;
				// Past 5 MB the writer stays open but null is returned, so a caller such as
				// AuditLog drops its line.
				if (size > 5 * 1024 * 1024) // 5 mb
				{
					return null;
				}
				else
				{
					return writer;
				}
			}
			catch (Exception err)
			{
				Jot.Msg( "audit", "Failed to write some log.", err );
				return null;
			}
		}
	}
				                 
	public StreamWriter PrepareWriterAppend( string filename, string header )
	{
		return PrepareWriterRaw( filename, header, false );
	}
				                 
	public StreamWriter PrepareWriterOverwrite( string filename, string header )
	{
		return PrepareWriterRaw( filename, header, true );
	}
}
