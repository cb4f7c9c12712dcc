/*
 * Rebuilds complete PvP messages from header-prefixed frames that may be split into several
 * chunks. PvPPacketCodec decodes each frame's header. A single-chunk message is copied and
 * returned at once. A multi-chunk message is buffered per sender and sequence until every index
 * has arrived, then joined in index order and gunzipped if the GZip flag is set. Pending state
 * lives only in the dictionary, is capped at sixteen messages, and is aged out by PruneStale;
 * Clear drops all of it.
 */
using System;
using System.Collections.Generic;

namespace _9_Kings_Mod.Networking
{
    /// <summary>
    /// Reassembles chunked multi-fragment PvP messages. Keyed by (senderSteamId, sequenceId).
    /// </summary>
    public sealed class PvPPacketReassembler
    {
        /// <summary>
        /// Cap on multi-chunk messages buffered at once across all senders. When the cap is
        /// reached, entries older than ten seconds are pruned before a new message is rejected.
        /// </summary>
        private const int MaxPendingMessages = 16;
        /// <summary>
        /// Upper bound in bytes (512 × 1024) on a reassembled payload before decompression. The
        /// same value is also the largest chunk count a frame may declare.
        /// </summary>
        private const int MaxCombinedPayloadSize = 524288;
        /// <summary>
        /// Keyed by sender and sequence id, so two peers that use the same sequence number never
        /// share chunks.
        /// </summary>
        private readonly Dictionary<(ulong sender, uint sequence), PendingMessage> _pending = new();

        /// <summary>
        /// Reassembly state for one message. Chunks has one slot per index, null until that index
        /// arrives, and ReceivedCount counts the filled slots.
        /// </summary>
        private sealed class PendingMessage
        {
            public PvPPacketType Type;
            public PvPPacketFlags Flags;
            public uint SequenceId;
            public byte[][] Chunks;
            public int ReceivedCount;
            public DateTime CreatedUtc;
        }

        /// <summary>
        /// Accepts one outer chunk frame. Returns true plus a fully reassembled (and, if flagged,
        /// decompressed) payload in <paramref name="completedPacket"/> once the final chunk arrives.
        /// </summary>
        public bool TryAcceptFrame(ulong senderSteamId, byte[] frame, int frameLength, out PvPPacket completedPacket)
        {
            completedPacket = default;

            // Frames whose header cannot be decoded are rejected. payloadLength is the number of
            // bytes that follow HeaderSize in frame.
            if (!PvPPacketCodec.TryDecodeHeader(frame, frameLength, out var type, out var flags, out var chunkIndex,
                out var chunkCount, out var sequenceId, out var payloadLength))
                return false;

            // Chunk count must lie between 1 and MaxCombinedPayloadSize, and the index must lie in
            // [0, chunkCount). For example, index 3 with a count of 3 is refused.
            if (chunkCount <= 0 || chunkCount > MaxCombinedPayloadSize || chunkIndex < 0 || chunkIndex >= chunkCount)
                return false;

            if (chunkCount == 1)
            {
                // Single-chunk fast path: no need to touch the reassembly dictionary at all.
                var payloadCopy = new byte[payloadLength];
                if (payloadLength > 0)
                    Buffer.BlockCopy(frame, PvPPacketCodec.HeaderSize, payloadCopy, 0, payloadLength);

                if ((flags & PvPPacketFlags.GZipCompressed) != 0)
                {
                    // If decompression fails, the whole message is dropped rather than returned as
                    // raw bytes.
                    if (!PvPPacketCodec.TryGZipDecompress(payloadCopy, out var decompressed))
                        return false;
                    completedPacket = new PvPPacket(type, sequenceId, decompressed);
                    return true;
                }

                completedPacket = new PvPPacket(type, sequenceId, payloadCopy);
                return true;
            }

            var key = (senderSteamId, sequenceId);
            // The first chunk seen for a key, whatever its index, creates the pending entry.
            if (!_pending.TryGetValue(key, out var pending))
            {
                if (_pending.Count >= MaxPendingMessages)
                {
                    // Only entries older than ten seconds are evicted. If all sixteen are younger,
                    // the new message is dropped.
                    PruneStale(TimeSpan.FromSeconds(10));
                    if (_pending.Count >= MaxPendingMessages)
                    {
                        Plugin.Log?.LogWarning($"[PvP] Dropped chunked packet seq={sequenceId}: pending reassembly buffer full.");
                        return false;
                    }
                }

                pending = new PendingMessage
                {
                    Type = type,
                    Flags = flags,
                    SequenceId = sequenceId,
                    Chunks = new byte[chunkCount][],
                    ReceivedCount = 0,
                    CreatedUtc = DateTime.UtcNow,
                };
                _pending[key] = pending;
            }

            // Defensive: a malformed/hostile sender could reuse a sequenceId with a different chunkCount.
            if (pending.Chunks.Length != chunkCount || pending.Type != type || pending.Flags != flags)
                return false;

            // A repeated chunk index is ignored, so a retransmit neither overwrites the first copy
            // nor inflates ReceivedCount.
            if (pending.Chunks[chunkIndex] == null)
            {
                var chunkCopy = new byte[payloadLength];
                if (payloadLength > 0)
                    Buffer.BlockCopy(frame, PvPPacketCodec.HeaderSize, chunkCopy, 0, payloadLength);
                pending.Chunks[chunkIndex] = chunkCopy;
                pending.ReceivedCount++;
            }

            // Completion depends on the count, not the order. With chunkCount 3, chunks arriving
            // as 2, 0, 1 complete on the third frame.
            if (pending.ReceivedCount < chunkCount)
                return false;

            // The entry is removed before the size check and decompression, so a rejected message
            // does not stay in the buffer.
            _pending.Remove(key);

            var totalLength = 0;
            // Every slot is non-null here, because ReceivedCount only grows when a null slot is
            // filled.
            for (var i = 0; i < pending.Chunks.Length; i++)
                totalLength += pending.Chunks[i].Length;

            // Guard against a sender lying about total length across chunks.
            if (totalLength > MaxCombinedPayloadSize)
            {
                Plugin.Log?.LogWarning($"[PvP] Dropped oversized multi-chunk packet ({totalLength} bytes).");
                return false;
            }

            // Chunks are placed by index. For example, lengths 1000, 1000 and 200 land at offsets
            // 0, 1000 and 2000 of a 2200-byte buffer.
            var combined = new byte[totalLength];
            var offset = 0;
            for (var i = 0; i < pending.Chunks.Length; i++)
            {
                Buffer.BlockCopy(pending.Chunks[i], 0, combined, offset, pending.Chunks[i].Length);
                offset += pending.Chunks[i].Length;
            }

            // The flags come from the pending entry, which every accepted chunk had to match.
            if ((pending.Flags & PvPPacketFlags.GZipCompressed) != 0)
            {
                if (!PvPPacketCodec.TryGZipDecompress(combined, out var decompressed))
                    return false;
                completedPacket = new PvPPacket(pending.Type, pending.SequenceId, decompressed);
                return true;
            }

            completedPacket = new PvPPacket(pending.Type, pending.SequenceId, combined);
            return true;
        }

        /// <summary>
        /// Removes entries whose age since their first chunk exceeds maxAge. Keys are collected
        /// first because the dictionary cannot be changed while it is enumerated, and the list is
        /// only allocated when something is stale.
        /// </summary>
        public void PruneStale(TimeSpan maxAge)
        {
            if (_pending.Count == 0)
                return;

            var now = DateTime.UtcNow;
            List<(ulong sender, uint sequence)> toRemove = null;
            foreach (var kv in _pending)
            {
                if (now - kv.Value.CreatedUtc > maxAge)
                {
                    toRemove ??= new List<(ulong, uint)>();
                    toRemove.Add(kv.Key);
                }
            }

            if (toRemove != null)
            {
                for (var i = 0; i < toRemove.Count; i++)
                    _pending.Remove(toRemove[i]);
            }
        }

        public void Clear() => _pending.Clear();
    }
}
