/*
 * Turns parsed config documents into a compact binary stream and back, and supplies config sources
 * that load that stream from a file path, an open stream or a byte array. Serialize first walks
 * every file tree through the filter to count how often each object key and string value appears,
 * and gives numeric ids to repeated ones. It then writes a plain header, wraps the output in
 * optional encryption and then optional compression, and writes the string table followed by each
 * file's metadata and filtered node tree. Deserialize reads the header, unwraps the layers in
 * reverse order, rebuilds the id table and then each file's nodes. The filter, its cache and the
 * string tables are instance fields reset by each call, so one instance should serve one call at a
 * time.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;
using RequestVerbosity = LogVerbosity;

namespace DarkConfig
{
    public class BinarySerializer
    {
        /// <summary>
        /// Each value is written as one header byte and checked on read; the reader rejects
        /// anything above LZMA, so new members must go after it.
        /// </summary>
        public enum CompressionEnum
        {
            None = 0, Deflate = 1, Gzip = 2, LZMA = 3,
        }

        /// <summary>
        /// Stored as one header byte; the reader rejects any value above Rijndael.
        /// </summary>
        public enum EncryptionEnum
        {
            None = 0, Rijndael = 1
        }

        // placeholder: set the salt used by the data files
        private static byte[] saltBytes = new byte[] {
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};

        /// <summary>
        /// Written as the first encrypted bytes and compared right after decryption, so a wrong
        /// password fails with "Decryption failed" instead of yielding garbage.
        /// </summary>
        private static byte[] checkBytes = new byte[] {
			0x38, 0x1d, 0xbf, 0x67
		};

        /// <summary>
        /// Occurrence count of every key and non-null string value that passes the filter; rebuilt
        /// at the start of each Serialize.
        /// </summary>
        private Dictionary<string, int> usedStrings = null;
        /// <summary>
        /// Maps strings seen more than once to ids starting at 1, most frequent first; strings
        /// missing from it are written inline.
        /// </summary>
        private Dictionary<string, int> assignedStringIds = null;
        /// <summary>
        /// Filled from the stream's string table in Deserialize and used to resolve every
        /// 0xFF-tagged key or value.
        /// </summary>
        private Dictionary<int, string> stringIdsForReading = null;

        //assume a big list of reused doc nodes when allocating this filter results cache
        private Dictionary<DocNode, bool> filterResults = new Dictionary<DocNode, bool>(500, new DocNodeStrictComparer());

        /// <summary>
        /// When null, GetFiltered lets every node through; Serialize always sets a non-null filter.
        /// </summary>
        private Func<List<string>, DocNode, bool> currentFilter = null;

        public BinarySerializer()
        {
        }

        /// <summary>
        /// TryGetValue leaves used at 0 for an unseen string, so its first sighting stores 1.
        /// </summary>
        private void IncrementUsedCounter(string x)
        {
            int used;
            usedStrings.TryGetValue(x, out used);
            used++;
            usedStrings[x] = used;
        }

        /// <summary>
        /// Caches the verdict per node instance, so the filter runs once per node although the
        /// counting pass and both serialize passes ask again; a node object reached by two paths
        /// keeps the verdict from the first path.
        /// </summary>
        private bool GetFiltered(List<string> path, DocNode node)
        {
            if (currentFilter == null)
                return true;

            bool result;

            if (!filterResults.TryGetValue(node, out result))
            {
                result = currentFilter(path, node);
                filterResults[node] = result;
            }

            return result;
        }

        private void AddToDictionaries(ConfigFileInfo finfo)
        {
            // Paths start with the file name, matching SerializeFile, so the filter sees the same
            // paths in both passes.
            List<string> path = new List<string>();
            path.Add(finfo.Name);
            DocNode realDoc = finfo.Parsed;
            AddToDictionaries(path, realDoc);
        }

        /// <summary>
        /// Counting pass that mirrors SerializeDocNode's filtering, so counts cover only what will
        /// actually be written; a key is counted only when its value passes.
        /// </summary>
        private void AddToDictionaries(List<string> path, DocNode node)
        {
            if (!GetFiltered(path, node))
                return;

            switch (node.Type)
            {
                case DocNodeType.Object:
                {
                    foreach (var kvp in node.Pairs)
                    {
                        // PathAddition pushes the key onto the shared list and pops it on dispose,
                        // keeping the path correct for sibling entries.
                        using (new PathAddition(path, kvp.Key))
                        {
                            var val = kvp.Value;
                            if (!GetFiltered(path, val))
                                continue;

                            IncrementUsedCounter(kvp.Key);
                            AddToDictionaries(path, val);
                        }
                    }
                    break;
                }
                case DocNodeType.Array:
                {
                    for (int i = 0; i < node.Count; ++i)
                    {
                        // Array elements are addressed by their index as a string, e.g. "0", "1".
                        using (new PathAddition(path, i.ToString()))
                        {
                            var val = node[i];
                            if (!GetFiltered(path, val))
                                continue;

                            AddToDictionaries(path, val);
                        }
                    }
                    break;
                }
                case DocNodeType.String:
                {
                    // Null values are not counted because they are written as a bare 0x00 tag with
                    // no string.
                    if (node.StringValue != null)
                        IncrementUsedCounter(node.StringValue);
                    break;
                }
                case DocNodeType.Error:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sorts by count descending and assigns id = rank + 1, skipping strings used once; because
        /// all repeated strings sort first, ids run from 1 without gaps. Example: counts {a:5, b:3,
        /// c:1} give a=1, b=2 and c stays inline. Low ids fit in one varint byte, so the commonest
        /// strings get the shortest encoding; equal counts end up in no fixed order.
        /// </summary>
        private void FinalizeDictionaries()
        {
            var byFrequency = new List<KeyValuePair<string, int>>();
            foreach (var kvp in usedStrings)
            {
                byFrequency.Add(kvp);
            }

            byFrequency.Sort(
                (a, b) => { return b.Value.CompareTo(a.Value); }
            );

            assignedStringIds = new Dictionary<string, int>();
            for (var i = 0; i < byFrequency.Count; ++i)
            {
                if (byFrequency[i].Value <= 1)
                    continue;
                int index = i + 1;
                assignedStringIds.Add(byFrequency[i].Key, index);
            }
        }

        /// <summary>
        /// Joins the decimal byte values with ", ", e.g. {1, 2} becomes "1, 2".
        /// </summary>
        private string StringFromBytes(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < bytes.Length; ++i)
            {
                sb.Append(bytes[i]);
                if (i < bytes.Length - 1)
                    sb.Append(", ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Every file must have Parsed set or SerializeFile throws after its metadata has been
        /// written. The order is count, assign ids, header, then wrap and write the body.
        /// </summary>
        public void Serialize(List<ConfigFileInfo> files, Stream stream,
                              CompressionEnum compression = CompressionEnum.None,
                              EncryptionEnum encryption = EncryptionEnum.None,
                              byte[] password = null,
                              Func<List<string>, DocNode, bool> filter = null)
        {
            if (filter == null)
            {
                // A filter that accepts everything keeps GetFiltered uniform; its results are
                // still cached.
                filter = (path, node) => true;
            }

            currentFilter = filter;

            // A fresh cache per call keeps verdicts from an earlier filter from leaking into this
            // run.
            filterResults = new Dictionary<DocNode, bool>(500, new DocNodeStrictComparer());

            usedStrings = new Dictionary<string, int>();
            foreach (ConfigFileInfo finfo in files)
            {
                AddToDictionaries(finfo);
            }

            FinalizeDictionaries();

            BinaryWriter topWriter = new BinaryWriter(stream);
            // The header is 7 plain bytes: the 4-byte magic, version, compression and encryption,
            // so the reader can pick the unwrapping steps before touching the body.
            topWriter.Write(0x337fb3e3); // magic number. first 4 bytes are not compressed.
            topWriter.Write((byte) 0x1); // version number
            topWriter.Write((byte) compression);
            topWriter.Write((byte) encryption);

            //encrypt first -- this way people can't read the compression header to get metadata
            Stream encryptedStream = null;
            // Encryption wraps the raw stream first and compression wraps that, so data is
            // compressed and then encrypted; Deserialize undoes them in the reverse order.
            switch (encryption)
            {
                case EncryptionEnum.Rijndael:
                    encryptedStream = SetupRijndaelWriter(stream, password);
                    break;
                case EncryptionEnum.None:
                    encryptedStream = stream;
                    break;
            }

            //we're going to incrementally compress things -- we won't generate this
            //entire thing in memory and then write to the outfile. So we need to
            //recreate the binarywriter based on the compression method.
            //(except in the case of LZMA)
            BinaryWriter writer = null;
            Stream wrappedStream = null;
            switch (compression)
            {
                // Deflate and Gzip compress as the writer writes, so the body is never held whole
                // in memory.
                case CompressionEnum.Deflate:
                    wrappedStream = new DeflateStream(encryptedStream, CompressionMode.Compress);
                    writer = new BinaryWriter(wrappedStream);
                    break;

                case CompressionEnum.Gzip:
                    wrappedStream = new GZipStream(encryptedStream, CompressionMode.Compress);
                    writer = new BinaryWriter(wrappedStream);
                    break;

                // LZMA collects the whole body in memory and compresses it after writing finishes.
                case CompressionEnum.LZMA:
                    wrappedStream = new MemoryStream();
                    writer = new BinaryWriter(wrappedStream);
                    break;

                case CompressionEnum.None:
                    wrappedStream = encryptedStream;
                    writer = new BinaryWriter(wrappedStream);
                    break;
            }

            // The string count is a fixed 4-byte int, read with ReadInt32; each entry is a varint
            // id followed by a length-prefixed string.
            writer.Write(assignedStringIds.Count);

            foreach (var kvp in assignedStringIds)
            {
                writer.WriteCompressedInt(kvp.Value);
                writer.Write(kvp.Key);
            }

            // The file count is stored in two bytes and read back as UInt16.
            writer.Write((ushort) files.Count);

            foreach (ConfigFileInfo finfo in files)
            {
                SerializeFile(finfo, writer);
            }

            // Closing the writer closes the whole chain, which flushes the compressor and the
            // final cipher block and closes the caller's stream; for LZMA it closes only the
            // memory buffer.
            writer.Close();         //close BinaryWriter

            //we use memorystream to hold the full uncompressed file in memory,
            //and then compress it in one go, because LZMA compression requires the
            //size to be written into the header.
            if (compression == CompressionEnum.LZMA)
            {
                MemoryStream uncompressedMem = (MemoryStream) wrappedStream;
                // GetBuffer exposes the MemoryStream's backing array without a copy, and a new
                // MemoryStream over it feeds the encoder.
                MemoryStream compressedChunk = new MemoryStream(uncompressedMem.GetBuffer());
                CompressLZMA(compressedChunk, encryptedStream);
                // Closing here flushes the final cipher block when encrypting, and closes the
                // caller's stream in both cases.
                encryptedStream.Close();
            }
        }

        /// <summary>
        /// The layout is name, checksum, size and Modified as the Int64 from ToBinary, which keeps
        /// the DateTime kind; DeserializeFile reads the same fields in the same order.
        /// </summary>
        private void SerializeFile(ConfigFileInfo finfo, BinaryWriter writer)
        {
            writer.Write(finfo.Name);
            writer.Write(finfo.Checksum);
            writer.Write(finfo.Size);
            writer.Write(finfo.Modified.ToBinary());

            if (finfo.Parsed == null)
            {
                throw new ArgumentNullException("Null Parsed on ConfigFileInfo " + finfo);
            }

            List<string> path = new List<string>(20);
            path.Add(finfo.Name);
            SerializeDocNode(path, finfo.Parsed, writer);
        }

        /// <summary>
        /// Writes a type byte and then the payload; a node the filter rejects writes nothing, and
        /// callers have already left it out of their count. Strings use a tag byte: 0xFF with a
        /// varint id, 0xF0 with an inline string, or 0x00 for null.
        /// </summary>
        public void SerializeDocNode(List<string> path, DocNode node, BinaryWriter writer)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            if (!GetFiltered(path, node))
                return;

            writer.Write((byte) node.Type);
            switch (node.Type)
            {
                case DocNodeType.Object:
                {
                    //we need to compute how many valid nodes are in here before we write anything
                    int count = 0;
                    // This counting loop is needed because the count comes before the children and
                    // a compressed or encrypted stream cannot seek back to patch it.
                    foreach (var kvp in node.Pairs)
                    {
                        string key = kvp.Key;
                        DocNode val = kvp.Value;
                        using (new PathAddition(path, key))
                        {
                            if (GetFiltered(path, val))
                                count++;
                        }
                    }

                    writer.WriteCompressedInt(count);

                    foreach (var kvp in node.Pairs)
                    {
                        string key = kvp.Key;
                        DocNode val = kvp.Value;

                        using (new PathAddition(path, key))
                        {
                            if (!GetFiltered(path, val))
                                continue;

                            int id;

                            // Keys share the string table with values, so a key that also occurs
                            // as a value counts toward the same total.
                            if (assignedStringIds != null && assignedStringIds.TryGetValue(key, out id))
                            {
                                // The reader matches this tag as 0xFF.
                                writer.Write((byte) 0xff);
                                writer.WriteCompressedInt(id);
                            }
                            else
                            {
                                writer.Write((byte) 0xF0);
                                writer.Write(key);
                            }

                            SerializeDocNode(path, val, writer);
                        }
                    }
                    break;
                }
                case DocNodeType.Array:
                {
                    //we need to compute how many valid nodes are in here before we write anything
                    int count = 0;
                    // The same two-pass scheme as objects: count the surviving elements, then
                    // write only those.
                    for (int i = 0; i < node.Count; ++i)
                    {
                        using (new PathAddition(path, i.ToString()))
                        {
                            if (GetFiltered(path, node[i]))
                                count++;
                        }
                    }

                    writer.WriteCompressedInt(count);

                    for (int i = 0; i < node.Count; ++i)
                    {
                        using (new PathAddition(path, i.ToString()))
                        {
                            if (!GetFiltered(path, node[i]))
                                continue;

                            // Kept elements are written in order with no index, so a filtered
                            // array comes back shorter with its indices shifted down.
                            SerializeDocNode(path, node[i], writer);
                        }
                    }
                    break;
                }
                case DocNodeType.String:
                {
                    if (node.StringValue == null)
                    {
                        writer.Write((byte) 0x00);
                    }
                    else
                    {
                        int id;
                        if (assignedStringIds != null && assignedStringIds.TryGetValue(node.StringValue, out id))
                        {
                            writer.Write((byte) 0xff);
                            writer.WriteCompressedInt(id);
                        }
                        else
                        {
                            writer.Write((byte) 0xF0);
                            writer.Write(node.StringValue);
                        }
                    }
                    break;
                }
                // Error nodes carry only their type byte.
                case DocNodeType.Error:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The output is 5 coder property bytes, the 8-byte uncompressed length in BitConverter's
        /// machine byte order, then the compressed data; DecompressLZMA reads these in the same
        /// order.
        /// </summary>
        private static void CompressLZMA(Stream inStream, Stream outStream)
        {
            SevenZip.Compression.LZMA.Encoder coder = new SevenZip.Compression.LZMA.Encoder();
            long fileSize = inStream.Length;

            coder.WriteCoderProperties(outStream);
            outStream.Write(BitConverter.GetBytes(fileSize), 0, 8);

            coder.Code(inStream, outStream, fileSize, -1, null);
            outStream.Flush();
        }

        /// <summary>
        /// The input length is passed only when the stream can seek, otherwise -1; the output
        /// length comes from the 8-byte header field.
        /// </summary>
        private static void DecompressLZMA(Stream inStream, Stream outStream)
        {
            SevenZip.Compression.LZMA.Decoder coder = new SevenZip.Compression.LZMA.Decoder();
            long fileSize = inStream.CanSeek ? inStream.Length : -1;

            byte[] properties = new byte[5];
            inStream.Read(properties, 0, 5);

            byte[] fileLengthBytes = new byte[8];
            inStream.Read(fileLengthBytes, 0, 8);
            long fileLength = BitConverter.ToInt64(fileLengthBytes, 0);
            coder.SetDecoderProperties(properties);
            coder.Code(inStream, outStream, fileSize, fileLength, null);
            outStream.Flush();
        }

        /// <summary>
        /// Each call makes a random IV and writes it unencrypted ahead of the ciphertext. The
        /// 32-byte key comes from Rfc2898DeriveBytes over the password and the shared salt, so the
        /// reader, which derives it the same way, needs the same password.
        /// </summary>
        private Stream SetupRijndaelWriter(Stream wrappedStream, byte[] password)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.GenerateIV();

            // ORDER - GenerateIV, then CreateEncryptor

            int keyBitSize = 256;

            int keyByteSize = keyBitSize / 8;

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, saltBytes, 10); ;

            byte[] keyBytes = key.GetBytes(keyByteSize);

            // The IV goes to the raw stream before the CryptoStream wraps it, so the reader can
            // read those 16 bytes directly.
            wrappedStream.Write(aes.IV, 0, aes.BlockSize / 8);

            ICryptoTransform encryptor = aes.CreateEncryptor(keyBytes, aes.IV);
            // The returned CryptoStream must be closed to emit the final padded block; Serialize
            // does this by closing its writer or the stream itself.
            CryptoStream encryptedStream = new CryptoStream(wrappedStream, encryptor, CryptoStreamMode.Write);

            //write a known sequence of bytes at the beginning to be able to check correct password

            encryptedStream.Write(checkBytes, 0, checkBytes.Length);

            return encryptedStream;
        }

        /// <summary>
        /// Reads the 16-byte IV from the raw stream, derives the key the same way as the writer,
        /// and checks that the first decrypted bytes match checkBytes before returning the stream
        /// for the rest of the read.
        /// </summary>
        private Stream SetupRijndaelReader(Stream wrappedStream, byte[] password)
        {
            RijndaelManaged aes = new RijndaelManaged();
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;

            byte[] iv = new byte[aes.BlockSize / 8];
            int read = wrappedStream.Read(iv, 0, aes.BlockSize / 8);

            // A stream too short to hold an IV fails here.
            if (read < aes.BlockSize / 8)
            {
                throw new ApplicationException("Decryption failed");
            }

            aes.IV = iv;

            int keyBitSize = 256;

            int keyByteSize = keyBitSize / 8;

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, saltBytes, 10);

            byte[] keyBytes = key.GetBytes(keyByteSize);

            ICryptoTransform decryptor = aes.CreateDecryptor(keyBytes, aes.IV);
            CryptoStream decryptedStream = new CryptoStream(wrappedStream, decryptor, CryptoStreamMode.Read);

            byte[] testBytes = new byte[checkBytes.Length];
            int testBytesRead = decryptedStream.Read(testBytes, 0, checkBytes.Length);

            // Any mismatch with the known prefix means a wrong password or corrupt data.
            for (int i = 0; i < checkBytes.Length; ++i)
            {
                if (testBytes[i] != checkBytes[i])
                {
                    throw new ApplicationException("Decryption failed");
                }
            }

            return decryptedStream;
        }

        /// <summary>
        /// BinaryReader reads exactly the 7 header bytes, so the same stream is left at the body
        /// when it is handed to the decryptor or decompressor.
        /// </summary>
        public List<ConfigFileInfo> Deserialize(Stream stream, byte[] password = null)
        {
            BinaryReader reader = new BinaryReader(stream);
            int magicNumber = reader.ReadInt32();

            if (magicNumber != 0x337fb3e3)
            {
                throw new ArgumentException("Unknown magic number in stream" + magicNumber);
            }

            byte version = reader.ReadByte();

            // Only version 1 is understood; any other value is rejected.
            if (version != 0x01)
            {
                throw new ArgumentException("Unknown version of stream " + version);
            }

            byte compressionMode = reader.ReadByte();

            // The mode is an unsigned byte, so this one upper-bound check covers every unknown
            // value.
            if (compressionMode > (int) CompressionEnum.LZMA)
            {
                throw new NotSupportedException("Don't know how to decompress format " + compressionMode);
            }

            byte encryptionMethod = reader.ReadByte();

            if (encryptionMethod > (int) EncryptionEnum.Rijndael)
            {
                throw new NotSupportedException("Don't know how to decrypt format " + encryptionMethod);
            }

            // Decryption comes before decompression, the reverse of the writer's wrapping.
            switch ((EncryptionEnum) encryptionMethod)
            {
                case EncryptionEnum.Rijndael:
                    stream = SetupRijndaelReader(stream, password);
                    break;
                case EncryptionEnum.None:
                    break;
            }

            BinaryReader decompressedReader = null;
            switch ((CompressionEnum) compressionMode)
            {
                // Deflate and Gzip are decompressed fully into memory before parsing, and then the
                // buffer is rewound.
                case CompressionEnum.Deflate:
                    MemoryStream buffer = new MemoryStream();
                    DeflateStream deflatedStream = new DeflateStream(stream, CompressionMode.Decompress);
                    deflatedStream.CopyTo(buffer);
                    buffer.Seek(0, SeekOrigin.Begin);
                    decompressedReader = new BinaryReader(buffer);
                    break;

                case CompressionEnum.Gzip:
                    MemoryStream buffer2 = new MemoryStream();
                    GZipStream gzippedStream = new GZipStream(stream, CompressionMode.Decompress);
                    gzippedStream.CopyTo(buffer2);
                    buffer2.Seek(0, SeekOrigin.Begin);
                    decompressedReader = new BinaryReader(buffer2);
                    break;

                // The LZMA header inside the decrypted stream gives the uncompressed length.
                case CompressionEnum.LZMA:
                    MemoryStream buffer3 = new MemoryStream();
                    DecompressLZMA(stream, buffer3);
                    buffer3.Seek(0, SeekOrigin.Begin);
                    decompressedReader = new BinaryReader(buffer3);
                    break;

                case CompressionEnum.None:
                    decompressedReader = new BinaryReader(stream);
                    break;
            }

            // Ids are read exactly as written; a repeated id would make Add throw.
            int numStrings = decompressedReader.ReadInt32();
            stringIdsForReading = new Dictionary<int, string>(numStrings);
            for (int i = 0; i < numStrings; ++i)
            {
                int key = decompressedReader.ReadCompressedInt();
                string val = decompressedReader.ReadString();
                stringIdsForReading.Add(key, val);
            }

            List<ConfigFileInfo> finfos = new List<ConfigFileInfo>();
            // Files are read back in the order they were written.
            ushort numFiles = decompressedReader.ReadUInt16();

            for (int i = 0; i < numFiles; ++i)
            {
                ConfigFileInfo finfo = DeserializeFile(decompressedReader);
                finfos.Add(finfo);
            }

            return finfos;
        }

        /// <summary>
        /// Reads the fields in SerializeFile's order; Modified is restored with
        /// DateTime.FromBinary.
        /// </summary>
        private ConfigFileInfo DeserializeFile(BinaryReader reader)
        {
            string filename = reader.ReadString();
            int checksum = reader.ReadInt32();
            int size = reader.ReadInt32();
            long binmod = reader.ReadInt64();

            DocNode parsed = DeserializeDocNode(reader, filename);

            return new ConfigFileInfo
            {
                Name = filename,
                Checksum = checksum,
                Size = size,
                Modified = DateTime.FromBinary(binmod),
                Parsed = parsed
            };
        }

        /// <summary>
        /// A type byte outside the known node types gives an Error node without reading anything
        /// more, and the file name is passed down to every node built.
        /// </summary>
        public DocNode DeserializeDocNode(BinaryReader reader, string filename = null)
        {
            DocNodeType nodeType = (DocNodeType) reader.ReadByte();
            switch (nodeType)
            {
                case DocNodeType.Object:
                {
                    int count = reader.ReadCompressedInt();
                    ComposedDocNode node = new ComposedDocNode(nodeType, count, filename);

                    for (int i = 0; i < count; ++i)
                    {
                        // Key tags match the writer: 0xF0 for an inline string and 0xFF for a
                        // table id.
                        byte keyType = reader.ReadByte();
                        string key = null;
                        if (keyType == 0xF0)
                        {
                            key = reader.ReadString();
                        }
                        else if (keyType == 0xFF)
                        {
                            int keyId = reader.ReadCompressedInt();
                            // An id missing from the table throws KeyNotFoundException.
                            key = stringIdsForReading[keyId];
                        }

                        DocNode child = DeserializeDocNode(reader, filename);
                        node[key] = child;
                    }

                    return node;
                }

                case DocNodeType.Array:
                {
                    int count = reader.ReadCompressedInt();
                    ComposedDocNode node = new ComposedDocNode(nodeType, count, filename);

                    for (int i = 0; i < count; ++i)
                    {
                        DocNode child = DeserializeDocNode(reader, filename);
                        node.Add(child);
                    }

                    return node;
                }

                case DocNodeType.String:
                {
                    // Leaf nodes are built with a count of -1.
                    DocNode node = new ComposedDocNode(nodeType, -1, filename);

                    byte valueType = reader.ReadByte();
                    // Tag 0x00 marks a value that was null when written.
                    if (valueType == 0x00)
                    {
                        node.StringValue = null;
                    }
                    else if (valueType == 0xFF)
                    {
                        int valueId = reader.ReadCompressedInt();
                        node.StringValue = stringIdsForReading[valueId];
                    }
                    else if (valueType == 0xF0)
                    {
                        node.StringValue = reader.ReadString();
                    }

                    return node;
                }

                case DocNodeType.Error:
                {
                    return new ComposedDocNode(DocNodeType.Error, -1, filename);
                }
                // Unknown type bytes also become Error nodes.
                default:
                {
                    return new ComposedDocNode(DocNodeType.Error, -1, filename);
                }
            }
        }

        /// <summary>
        /// Builds a readable path for log messages, e.g. ["cfg", "items", "0"] gives
        /// "[cfg/items/0]"; null gives "[]".
        /// </summary>
        public static string PathToString(List<string> path)
        {
            if (path == null)
            {
                return "[]";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("[");

            for (int i = 0; i < path.Count; ++i)
            {
                sb.Append(path[i]);
                if (i < path.Count - 1)
                    sb.Append("/");
            }

            sb.Append("]");

            return sb.ToString();
        }
    }

    public static class BinaryExtensions
    {
        /// <summary>
        /// Writes 7 bits per byte, lowest first, and sets the high bit while more bytes follow.
        /// Example: 300 becomes 0xAC (44 with the high bit) and then 0x02. Negative values go
        /// through uint, so they always take 5 bytes.
        /// </summary>
        public static void WriteCompressedInt(this BinaryWriter self, int value)
        {
            uint val = (uint) value;

            while (val >= 128)
            {
                // The cast to byte keeps the low 8 bits, and OR with 0x80 marks that another byte
                // follows.
                self.Write((byte) (val | 0x80));
                val >>= 7;
            }

            self.Write((byte) val);
        }

        /// <summary>
        /// Reverses WriteCompressedInt: 0xAC then 0x02 gives 44 | (2 &lt;&lt; 7) = 300. A fifth
        /// byte shifted by 28 restores the top bits of a negative value.
        /// </summary>
        public static int ReadCompressedInt(this BinaryReader self)
        {
            int value = 0;
            int offset = 0;
            byte nextbyte;
            do
            {
                nextbyte = self.ReadByte();
                value |= (nextbyte & 127) << offset;
                offset += 7;
            } while ((nextbyte & 0x80) != 0);

            return value;
        }
    }

    /// <summary>
    /// Pushes one element onto a shared path list when created and pops it when disposed, so a
    /// using block keeps the path balanced even when an exception is thrown; disposing twice does
    /// nothing.
    /// </summary>
    internal class PathAddition : IDisposable
    {
        bool m_disposed;
        List<string> m_path;
        string m_elt;
        int m_startingCount;

        public PathAddition(List<string> path, string elt)
        {
            m_path = path;
            m_elt = elt;
            m_disposed = false;
            m_startingCount = path.Count;
            path.Add(elt);
        }

        public void Dispose()
        {
            if (m_disposed)
                return;

            // When nested additions are not disposed in reverse order, the last element differs
            // from the one added here; it logs the mismatch at medium verbosity and still removes
            // the last element.
            var lastElt = m_path[m_path.Count - 1];
            if (lastElt != m_elt)
            {
                VeldeNia.Common.Jot.Out(RequestVerbosity.Medium, "Path error " + BinarySerializer.PathToString(m_path) + " element: " + m_elt + " " + m_startingCount + " instead: " + lastElt + " " + m_path.Count);
            }

            m_path.RemoveAt(m_path.Count - 1);
            m_disposed = true;
        }
    }

    /// <summary>
    /// A config source that reads a binary config file from disk during Preload; it does not
    /// support hotloading.
    /// </summary>
    public class BinarySource : ConfigSource
    {
        byte[] m_password;
        string m_path;
        List<ConfigFileInfo> m_files;

        public BinarySource(string path, byte[] password = null)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("BinarySource needs non-null path");
            }
            m_path = path;
            m_password = password;
        }

        public bool CanLoadNow()
        {
            return File.Exists(m_path);
        }


        public bool CanHotload()
        {
            return false;
        }

        public List<ConfigFileInfo> GetFiles()
        {
            return m_files;
        }

        /// <summary>
        /// When the file is missing it returns without calling callback and leaves m_files
        /// unchanged.
        /// </summary>
        public void Preload(Action callback)
        {
            VeldeNia.Common.Jot.Out(RequestVerbosity.Low, "Loading binary: " + m_path);
            if (!File.Exists(m_path))
                return;
            LoadBinaryFile(m_path);
            callback();
        }

        /// <summary>
        /// Copies only the list, so later changes to the caller's list do not affect this source;
        /// the ConfigFileInfo objects are shared.
        /// </summary>
        public void ReceivePreloaded(List<ConfigFileInfo> files)
        {
            //make a copy just to be safe
            m_files = new List<ConfigFileInfo>(files);
        }

        void LoadBinaryFile(string path)
        {
            var start = System.Diagnostics.Stopwatch.StartNew();
            // FileShare.ReadWrite lets other processes keep the file open, even for writing, while
            // it is read; the stream is disposed once deserializing ends.
            using (var dataStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                LoadBinaryConfig(dataStream);
            }
            start.Stop();
        }

        public void LoadBinaryConfig(Stream stream)
        {
            // A new serializer for each load, since it keeps per-call state in its fields.
            BinarySerializer serializer = new BinarySerializer();
            m_files = serializer.Deserialize(stream, m_password);
        }

        public ConfigFileInfo TryHotload(ConfigFileInfo finfo)
        {
            return null;
        }

        public override string ToString()
        {
            return String.Format("BinarySource({0})", m_path);
        }
    }

    /// <summary>
    /// A config source that deserializes from a stream the caller provides, starting at its current
    /// position; it does not close the stream.
    /// </summary>
    public class BinaryStreamSource : ConfigSource
    {
        byte[] m_password;
        Stream m_stream;
        List<ConfigFileInfo> m_files;

        public BinaryStreamSource(Stream stream, byte[] password = null)
        {
            m_stream = stream;
            m_password = password;
        }

        public bool CanLoadNow()
        {
            return !(m_stream == null);
        }

        public bool CanHotload()
        {
            return false;
        }

        public List<ConfigFileInfo> GetFiles()
        {
            return m_files;
        }

        /// <summary>
        /// With a null stream it returns without calling callback.
        /// </summary>
        public void Preload(Action callback)
        {
            VeldeNia.Common.Jot.Out(RequestVerbosity.Low, "Loading binary stream");
            if (!CanLoadNow())
                return;
            LoadBinaryConfig(m_stream);
            callback();
        }

        public void ReceivePreloaded(List<ConfigFileInfo> files)
        {
            //make a copy just to be safe
            m_files = new List<ConfigFileInfo>(files);
        }

        public void LoadBinaryConfig(Stream stream)
        {
            BinarySerializer serializer = new BinarySerializer();
            m_files = serializer.Deserialize(stream, m_password);
        }

        public ConfigFileInfo TryHotload(ConfigFileInfo finfo)
        {
            return null;
        }
    }

    /// <summary>
    /// A config source that deserializes an in-memory byte array wrapped in a MemoryStream.
    /// </summary>
    public class ByteSource: ConfigSource
    {
        byte[] m_password;
        byte[] m_bytes;
        List<ConfigFileInfo> m_files;

        public ByteSource(byte[] bytes, byte[] password = null)
        {
            m_bytes = bytes;
            m_password = password;
        }

        public bool CanLoadNow()
        {
            return true;
        }

        public bool CanHotload()
        {
            return false;
        }

        public List<ConfigFileInfo> GetFiles()
        {
            return m_files;
        }

        public void Preload(Action callback)
        {
            VeldeNia.Common.Jot.Out(RequestVerbosity.Low, "Loading bytes");
            // CanLoadNow is always true, so the bytes are used as given; a null array makes the
            // MemoryStream constructor throw.
            LoadBytes(m_bytes);
            callback();
        }

        public void ReceivePreloaded(List<ConfigFileInfo> files)
        {
            //make a copy just to be safe
            m_files = new List<ConfigFileInfo>(files);
        }

        void LoadBytes(byte[] bytes)
        {
            var start = System.Diagnostics.Stopwatch.StartNew();
            using (var dataStream = new MemoryStream(bytes))
            {
                LoadBinaryConfig(dataStream);
            }
            start.Stop();
        }

        public void LoadBinaryConfig(Stream stream)
        {
            BinarySerializer serializer = new BinarySerializer();
            m_files = serializer.Deserialize(stream, m_password);
        }

        public ConfigFileInfo TryHotload(ConfigFileInfo finfo)
        {
            return null;
        }

        public override string ToString()
        {
            return String.Format("ByteSource");
        }
    }

    /// <summary>
    /// Compares nodes by reference so the filter cache keeps one verdict per node object, even when
    /// two nodes look alike.
    /// </summary>
    internal class DocNodeStrictComparer : IEqualityComparer<DocNode>
    {
        public DocNodeStrictComparer()
        {
        }

        public bool Equals(DocNode a, DocNode b)
        {
            return object.ReferenceEquals(a, b);
        }

        public int GetHashCode(DocNode obj)
        {
            // Reference-equal nodes always have equal hash codes, so using the node's own hash
            // stays consistent with Equals.
            return obj.GetHashCode();
        }
    }

    /// <summary>
    /// Copies stream to stream in 32 KB chunks through one static buffer that all calls share.
    /// </summary>
    public static class StreamExtensions
    {
        const int bufferlen = 32768;
        static byte[] buffer = new byte[bufferlen];

        public static void CopyTo(this Stream input, Stream output)
        {
            int bytesRead;
            // Ends when Read returns 0, meaning the input is exhausted.
            while ((bytesRead = input.Read(buffer, 0, bufferlen)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
