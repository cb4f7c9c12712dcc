/*
 * Turns a payload into binary frames for the PvP protocol and checks incoming frame headers.
 * Encode may gzip the payload. It then splits the bytes into chunks of at most
 * MaxChunkPayloadBytes. Each chunk gets a 16-byte little-endian header that carries the same type,
 * flags, sequence id and chunk count. TryDecodeHeader checks a received frame against the same
 * magic, version and limits before its fields are trusted. The GZip helpers sit on either side of
 * that path, and PvPPacket carries a decoded packet's type, sequence id and payload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// Represents a fully reassembled, decoded PvP transport packet.
    /// </summary>
    public readonly struct PvPPacket
    {
        public PvPPacketType Type { get; }
        public uint SequenceId { get; }
        public byte[] Payload { get; }

        /// <summary>
        /// A null payload is stored as an empty array, so Payload and GetPayloadAsUtf8 need no null
        /// check on packets built through this constructor.
        /// </summary>
        public PvPPacket(PvPPacketType type, uint sequenceId, byte[] payload)
        {
            Type = type;
            SequenceId = sequenceId;
            Payload = payload ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Decodes every payload byte as UTF-8; an empty payload yields an empty string.
        /// </summary>
        public string GetPayloadAsUtf8()
            => Encoding.UTF8.GetString(Payload);
    }

    /// <summary>
    /// Binary codec for the PvP transport protocol.
    /// Handles chunking, header serialization/deserialization, and reassembly metadata.
    /// </summary>
    public static class PvPPacketCodec
    {
        private const byte Magic0 = 0x39; // '9'
        private const byte Magic1 = 0x4B; // 'K'
        public const byte ProtocolVersion = 1;

        public const int HeaderSize = 16;
        /// <summary>
        /// Chunk size bounds each frame's payload and also fits the 16-bit PayloadLength header
        /// field, whose maximum is 65,535.
        /// </summary>
        public const int MaxChunkPayloadBytes = 49_152; // 48 KB per chunk
        public const int MaxWireFrameBytes = HeaderSize + MaxChunkPayloadBytes; // 49,168 bytes
        /// <summary>
        /// With 16 chunks, the largest encodable wire payload after any compression is 16 × 49,152
        /// = 786,432 bytes.
        /// </summary>
        public const int MaxChunksPerPacket = 16;
        /// <summary>
        /// Limits the output of TryGZipDecompress, not the size of anything sent on the wire.
        /// </summary>
        public const int MaxDecompressedPayloadBytes = 512 * 1024; // 512 KB cap to prevent decompression-bomb attacks

        /// <summary>
        /// Encodes a payload into one or more binary wire frames, chunking if needed.
        /// </summary>
        public static List<byte[]> Encode(PvPPacketType type, uint sequenceId, byte[]? payload, bool compress = false)
        {
            // A null payload is treated as empty and still produces one header-only frame.
            if (payload == null) payload = Array.Empty<byte>();

            PvPPacketFlags flags = PvPPacketFlags.None;
            byte[] wirePayload = payload;

            // Compression is tried only for payloads over 64 bytes and kept only if the gzip
            // output is strictly smaller. Otherwise the raw bytes go out with the GZipCompressed
            // flag clear, so a receiver must read the flag rather than assume compression.
            if (compress && payload.Length > 64)
            {
                byte[] gzipData = GZipCompress(payload);
                if (gzipData.Length < payload.Length)
                {
                    wirePayload = gzipData;
                    flags |= PvPPacketFlags.GZipCompressed;
                }
            }

            int totalBytes = wirePayload.Length;
            // Ceiling division with a floor of one chunk. For example, 100,000 bytes gives
            // (100,000 + 49,151) / 49,152 = 3 chunks of 49,152, 49,152 and 1,696 bytes, and 0
            // bytes gives 1 chunk.
            int totalChunks = Math.Max(1, (totalBytes + MaxChunkPayloadBytes - 1) / MaxChunkPayloadBytes);

            // Checked before any frame is built, so an oversized payload yields an exception and
            // no partial frame list.
            if (totalChunks > MaxChunksPerPacket)
                throw new InvalidOperationException($"Payload too large ({totalBytes} bytes).");

            var frames = new List<byte[]>(totalChunks);

            for (int i = 0; i < totalChunks; i++)
            {
                int offset = i * MaxChunkPayloadBytes;
                int chunkLen = Math.Min(MaxChunkPayloadBytes, totalBytes - offset);

                // Each frame is sized exactly to header plus its chunk, so only the last frame can
                // be shorter than MaxWireFrameBytes.
                var frame = new byte[HeaderSize + chunkLen];

                // Header layout:
                // [0-1]  Magic "9K"
                // [2]    Version
                // [3]    PacketType
                // [4]    Flags
                // [5]    ReservedHi
                // [6-7]  ChunkIndex (0-based)
                // [8-9]  TotalChunks
                // [10-13] SequenceId
                // [14-15] PayloadLength

                frame[0] = Magic0;
                frame[1] = Magic1;
                frame[2] = ProtocolVersion;
                frame[3] = (byte)type;
                // The flags byte is identical in every chunk, so compression describes the whole
                // payload rather than a single chunk.
                frame[4] = (byte)flags;
                frame[5] = 0x00; // Reserved

                // Multi-byte fields are little-endian. The ushort casts cannot truncate, because
                // chunk index, count and length are bounded by MaxChunksPerPacket and
                // MaxChunkPayloadBytes.
                WriteUInt16(frame, 6, (ushort)i);
                WriteUInt16(frame, 8, (ushort)totalChunks);
                WriteUInt32(frame, 10, sequenceId);
                WriteUInt16(frame, 14, (ushort)chunkLen);

                // Skipped for the empty-payload frame, where there is nothing to copy.
                if (chunkLen > 0)
                {
                    Buffer.BlockCopy(wirePayload, offset, frame, HeaderSize, chunkLen);
                }

                frames.Add(frame);
            }

            return frames;
        }

        /// <summary>
        /// Safely parses and validates a PvP wire frame header.
        /// </summary>
        public static bool TryDecodeHeader(
            byte[] frame,
            int frameLength,
            out PvPPacketType type,
            out PvPPacketFlags flags,
            out ushort chunkIndex,
            out ushort totalChunks,
            out uint sequenceId,
            out int payloadLength)
        {
            // All outputs are reset first, so every false return leaves them at their defaults.
            type = default;
            flags = PvPPacketFlags.None;
            chunkIndex = 0;
            totalChunks = 0;
            sequenceId = 0;
            payloadLength = 0;

            // frameLength is the number of valid bytes and may be less than frame.Length, which
            // lets a caller pass a larger buffer holding fewer received bytes. The 16-byte minimum
            // is checked before any index is read.
            if (frame == null || frameLength < HeaderSize)
                return false;

            if (frame[0] != Magic0 || frame[1] != Magic1)
                return false;

            // Frames from any other protocol version are rejected outright rather than parsed.
            if (frame[2] != ProtocolVersion)
                return false;

            byte rawType = frame[3];
            // The accepted type range runs from the first to the last PvPPacketType value.
            if (rawType < (byte)PvPPacketType.Handshake || rawType > (byte)PvPPacketType.RematchReady)
                return false;

            type = (PvPPacketType)rawType;
            flags = (PvPPacketFlags)frame[4];
            chunkIndex = ReadUInt16(frame, 6);
            totalChunks = ReadUInt16(frame, 8);
            sequenceId = ReadUInt32(frame, 10);
            payloadLength = ReadUInt16(frame, 14);

            // Rejects a zero count, a count above 16 and an index past the end; for totalChunks 3,
            // only indexes 0 to 2 pass.
            if (totalChunks == 0 || totalChunks > MaxChunksPerPacket || chunkIndex >= totalChunks)
                return false;

            if (payloadLength > MaxChunkPayloadBytes)
                return false;

            // The declared payload must fit inside the valid bytes; trailing bytes beyond header
            // plus payload are not rejected here.
            if (HeaderSize + payloadLength > frameLength)
                return false;

            return true;
        }

        /// <summary>
        /// Uses the fastest compression level. leaveOpen keeps the MemoryStream usable after the
        /// GZipStream is disposed, and that disposal writes out the remaining gzip data, so ToArray
        /// must come after the inner using block.
        /// </summary>
        public static byte[] GZipCompress(byte[] input)
        {
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            {
                gz.Write(input, 0, input.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Safe, size-bounded GZip decompression. Protects against decompression bombs.
        /// </summary>
        public static bool TryGZipDecompress(byte[] input, out byte[] output)
        {
            // On a false return output stays null, so callers must check the result before using
            // it.
            output = null!;
            // Null or empty input counts as a successful decompression to an empty array, not as
            // corrupt data.
            if (input == null || input.Length == 0)
            {
                output = Array.Empty<byte>();
                return true;
            }

            try
            {
                using (var ms = new MemoryStream(input))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                using (var decompressed = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int totalRead = 0;
                    int bytesRead;

                    // Reads in 8 KB blocks and checks the running total before writing, so no more
                    // than MaxDecompressedPayloadBytes is ever kept. For example, a stream
                    // inflating to 600 KB is dropped once the total passes 524,288.
                    while ((bytesRead = gz.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        totalRead += bytesRead;
                        if (totalRead > MaxDecompressedPayloadBytes)
                        {
                            Plugin.Log?.LogWarning($"[PvP] Dropped oversized compressed packet (> {MaxDecompressedPayloadBytes} bytes).");
                            return false;
                        }
                        decompressed.Write(buffer, 0, bytesRead);
                    }

                    output = decompressed.ToArray();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading, such as from a malformed gzip header, is logged and
                // reported as a false return instead of propagating.
                Plugin.Log?.LogWarning($"[PvP] Dropped corrupt GZip packet: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes the low byte first (little-endian); 0x1234 is stored as 0x34 then 0x12.
        /// </summary>
        private static void WriteUInt16(byte[] buf, int offset, ushort val)
        {
            buf[offset] = (byte)(val & 0xFF);
            buf[offset + 1] = (byte)((val >> 8) & 0xFF);
        }

        /// <summary>
        /// Inverse of WriteUInt16. It does no bounds check, so callers must verify the length
        /// first, as TryDecodeHeader does with HeaderSize.
        /// </summary>
        private static ushort ReadUInt16(byte[] buf, int offset)
        {
            return (ushort)(buf[offset] | (buf[offset + 1] << 8));
        }

        /// <summary>
        /// Same little-endian order over four bytes; 0x0A0B0C0D is stored as 0D 0C 0B 0A.
        /// </summary>
        private static void WriteUInt32(byte[] buf, int offset, uint val)
        {
            buf[offset] = (byte)(val & 0xFF);
            buf[offset + 1] = (byte)((val >> 8) & 0xFF);
            buf[offset + 2] = (byte)((val >> 16) & 0xFF);
            buf[offset + 3] = (byte)((val >> 24) & 0xFF);
        }

        /// <summary>
        /// Reassembles four little-endian bytes. The shifts are done on int, and the cast back to
        /// uint keeps the top bit as data.
        /// </summary>
        private static uint ReadUInt32(byte[] buf, int offset)
        {
            return (uint)(buf[offset] |
                         (buf[offset + 1] << 8) |
                         (buf[offset + 2] << 16) |
                         (buf[offset + 3] << 24));
        }
    }
}
