/*
 * Checks the wire layer and the transport binding. PvPPacketCodec.Encode turns a payload into
 * frames, each a 16-byte header plus up to 49,152 payload bytes.
 * PvPPacketReassembler.TryAcceptFrame collects frames per sender until a packet is complete. The
 * header fields sit at fixed offsets, which the header test corrupts one at a time.
 * SnapshotSerializer turns a run into JSON and validates it, and PvPTransportHost decides which
 * transport the controller listens to.
 */
using System;
using System.Linq;
using System.Text;
using _9_Kings_Mod.Gameplay;
using _9_Kings_Mod.Networking;
using Xunit;

namespace PvPMod.Tests
{
    /// <summary>J21 (wire protocol) and J22 (transport override).</summary>
    public class NetworkingTests
    {
        /// <summary>
        /// A fixed seed makes the bytes repeat across runs.
        /// </summary>
        private static byte[] RandomBytes(int n, int seed)
        {
            var b = new byte[n];
            new Random(seed).NextBytes(b);
            return b;
        }

        [Fact]
        public void Encode_ChunksOver48KB_AndReassemblerJoinsOutOfOrderChunksPerSender()
        {
            byte[] a = RandomBytes(100_000, 1), b = RandomBytes(100_000, 2);
            var fa = PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 7, a);
            var fb = PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 7, b);
            // The 100,000 bytes split as 49,152 + 49,152 + 1,696, and each frame adds the 16-byte
            // header.
            Assert.Equal(new[] { 16 + 49_152, 16 + 49_152, 16 + 1_696 }, fa.Select(f => f.Length));

            // Two senders with the same sequence, chunks interleaved and out of order.
            var r = new PvPPacketReassembler();
            // Both packets use sequence 7, but the chunks are keyed by sender, so the two never
            // mix. Each packet completes only when its last missing chunk arrives, whatever the
            // order.
            Assert.False(r.TryAcceptFrame(1, fa[2], fa[2].Length, out _));
            Assert.False(r.TryAcceptFrame(2, fb[1], fb[1].Length, out _));
            Assert.False(r.TryAcceptFrame(1, fa[0], fa[0].Length, out _));
            Assert.False(r.TryAcceptFrame(2, fb[2], fb[2].Length, out _));
            Assert.True(r.TryAcceptFrame(1, fa[1], fa[1].Length, out var pa));
            Assert.True(r.TryAcceptFrame(2, fb[0], fb[0].Length, out var pb));
            Assert.Equal(PvPPacketType.KingdomSnapshot, pa.Type);
            Assert.Equal(7u, pa.SequenceId);
            Assert.Equal(a, pa.Payload);
            Assert.Equal(b, pb.Payload);

            // More chunks than any receiver takes (16): refused at the sender, not sent to be dropped.
            Assert.Throws<InvalidOperationException>(() => PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 8, RandomBytes(17 * 49_152, 4)));
        }

        [Fact]
        public void Encode_UsesGzipOnlyWhenSmaller_AndCompressedPacketRoundTrips()
        {
            byte[] compressible = Encoding.UTF8.GetBytes(new string('k', 20_000));
            // 20,000 identical bytes gzip to under 1,000, so the single frame sets GZipCompressed
            // in byte 4, and the reassembler inflates it back to the same bytes.
            var frames = PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 3, compressible, compress: true);
            Assert.Single(frames);
            Assert.Equal((byte)PvPPacketFlags.GZipCompressed, frames[0][4]);
            Assert.True(frames[0].Length < 1_000);
            Assert.True(new PvPPacketReassembler().TryAcceptFrame(5, frames[0], frames[0].Length, out var p));
            Assert.Equal(compressible, p.Payload);

            // Incompressible data, and data too short to try, go out raw.
            Assert.Equal(0, PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 4, RandomBytes(2_000, 3), true)[0][4]);
            Assert.Equal(0, PvPPacketCodec.Encode(PvPPacketType.ChatMessage, 5, Encoding.UTF8.GetBytes(new string('k', 60)), true)[0][4]);
        }

        [Theory]
        [InlineData(0, 0x00)]  // bad magic
        [InlineData(2, 2)]     // other protocol version
        [InlineData(3, 0)]     // type 0
        [InlineData(3, 13)]    // type 13 (one past the last type)
        [InlineData(6, 1)]     // chunk index 1 of 1
        [InlineData(8, 17)]    // 17 chunks (> 16)
        [InlineData(14, 11)]   // payload length 11 in a frame holding 10
        public void TryDecodeHeader_RejectsBadHeaders(int offset, byte value)
        {
            // A valid frame is built first, its payload "wave=3|x=1" being 10 bytes, so each case
            // changes one byte and any refusal comes from that byte alone.
            var frame = PvPPacketCodec.Encode(PvPPacketType.ReadyState, 9, Encoding.UTF8.GetBytes("wave=3|x=1"))[0];
            Assert.True(PvPPacketCodec.TryDecodeHeader(frame, frame.Length, out _, out _, out _, out _, out _, out var len));
            Assert.Equal(10, len);

            frame[offset] = value;
            Assert.False(PvPPacketCodec.TryDecodeHeader(frame, frame.Length, out _, out _, out _, out _, out _, out _));
            // The reassembler refuses the same frame, so its header checks agree with
            // TryDecodeHeader.
            Assert.False(new PvPPacketReassembler().TryAcceptFrame(1, frame, frame.Length, out _));
        }

        [Fact]
        public void Reassembler_RejectsGzipThatInflatesBeyond512KB()
        {
            // 600 KB of zeros gzip into one small frame, but inflating it would pass the 512 KB
            // limit, so the reassembler refuses it.
            var bomb = PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 1, new byte[600 * 1024], compress: true);
            Assert.Single(bomb);
            Assert.Equal((byte)PvPPacketFlags.GZipCompressed, bomb[0][4]);
            Assert.False(new PvPPacketReassembler().TryAcceptFrame(1, bomb[0], bomb[0].Length, out _));

            // 500 KB stays under the 512 KB limit and comes back whole.
            var fine = PvPPacketCodec.Encode(PvPPacketType.KingdomSnapshot, 2, new byte[500 * 1024], compress: true);
            Assert.True(new PvPPacketReassembler().TryAcceptFrame(1, fine[0], fine[0].Length, out var p));
            Assert.Equal(500 * 1024, p.Payload.Length);
        }

        [Fact]
        public void SnapshotSerializer_CapturesTheRunAndValidates_RejectsBadJson()
        {
            Game.Reset();
            // Outside a run the capture fails and returns a non-empty reason.
            Assert.False(SnapshotSerializer.TryCaptureAndSerialize(out _, out _, out var notInRun));
            Assert.False(string.IsNullOrEmpty(notInRun));

            Game.PickKing("King_Cinder");
            Game.StringAssert(Core.GameStandIn.Place("Spearmen", 4), "placed Spearmen");
            // The error text is passed as the assertion message so a failure shows why.
            Assert.True(SnapshotSerializer.TryCaptureAndSerialize(out _, out var json, out var err), err);
            Assert.True(SnapshotSerializer.TryDeserializeAndValidate(json, out var snap, out err), err);
            Assert.Equal("King_Cinder", snap.Kings.PlayerKing);
            Assert.Equal(1, snap.WaveData.WaveNumber);
            Assert.Contains(snap.Areas, a => a.PlacedCardName == "Spearmen" && a.TroopQuantity == 4);

            // Each case fails a different stage: parsing, validation of a negative wave, and a
            // missing king. Each must still give a reason.
            foreach (var bad in new[]
            {
                "{not json",                                                        // parse error
                "{\"WaveData\":{\"WaveNumber\":-1},\"Kings\":{\"PlayerKing\":\"K\"},\"Areas\":[]}", // fails validation
                "{\"WaveData\":{\"WaveNumber\":2},\"Areas\":[]}",                   // no king: required data missing
            })
            {
                Assert.False(SnapshotSerializer.TryDeserializeAndValidate(bad, out _, out var why), bad);
                Assert.False(string.IsNullOrEmpty(why));
            }
        }

        [Fact]
        public void TransportOverride_RebindsTheController_AndClearRestoresSteam()
        {
            Game.Reset();
            var t = new TestTransport();
            // SetOverride makes the test transport active and rebinds the controller to it, so
            // arming the mode sends MatchConfig through it.
            PvPTransportHost.SetOverride(t);
            Assert.Same(t, PvPTransportHost.Active);
            // Sent is cleared first so the check counts only the packet from arming.
            t.Sent.Clear();
            Game.Ctrl.SetPvPModeArmed(true);
            Assert.Contains("armed=1", t.Last(PvPPacketType.MatchConfig));

            // ClearOverride returns to SteamPvPManager.Instance. Disarming then sends nothing
            // through the old transport, whose MatchConfig count stays at 1.
            PvPTransportHost.ClearOverride();
            Assert.Same(SteamPvPManager.Instance, PvPTransportHost.Active);
            Game.Ctrl.SetPvPModeArmed(false);
            Assert.Equal(1, t.Count(PvPPacketType.MatchConfig));
            // The old transport's events no longer reach the controller (a join would arm the mode).
            t.RaiseJoined();
            Assert.False(Game.Ctrl.IsPvPModeArmed);
        }
    }
}
