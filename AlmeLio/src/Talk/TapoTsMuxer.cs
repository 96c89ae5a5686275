/*
 * Packs audio frames into 188-byte MPEG transport stream packets for one program with a single
 * elementary stream on PesPID. GetHeader builds the PAT and PMT tables through the TS and PSI
 * header helpers, appends a CRC computed with CrcTable, and pads each table to a packet boundary.
 * GetPayload wraps one frame in a PES packet with a presentation timestamp and splits it across as
 * many TS packets as needed. All output goes through the nested BitWriter, which packs fields most
 * significant bit first. The continuity counter and running PTS persist between GetPayload calls,
 * so each instance carries the state of one stream.
 */
using System;
using System.Collections.Generic;

namespace AlmeLio.Talk;

internal class TapoTsMuxer
{
    #region Constants

    public const byte StreamTypePCMATapo = 0x90;
    private const int PacketSize = 188;
    private const byte SyncByte = 0x47;

    private const ushort PatPID = 0x0000;
    private const ushort PmtPID = 0x1000;
    private const ushort PesPID = 0x0100;

    private const byte StreamID = 0xC0;

    #endregion

    #region Fields

    private readonly static uint[] CrcTable = new uint[256] {
          0x00000000, 0xB71DC104, 0x6E3B8209, 0xD926430D, 0xDC760413, 0x6B6BC517, 0xB24D861A, 0x0550471E,
          0xB8ED0826, 0x0FF0C922, 0xD6D68A2F, 0x61CB4B2B, 0x649B0C35, 0xD386CD31, 0x0AA08E3C, 0xBDBD4F38,
          0x70DB114C, 0xC7C6D048, 0x1EE09345, 0xA9FD5241, 0xACAD155F, 0x1BB0D45B, 0xC2969756, 0x758B5652,
          0xC836196A, 0x7F2BD86E, 0xA60D9B63, 0x11105A67, 0x14401D79, 0xA35DDC7D, 0x7A7B9F70, 0xCD665E74,
          0xE0B62398, 0x57ABE29C, 0x8E8DA191, 0x39906095, 0x3CC0278B, 0x8BDDE68F, 0x52FBA582, 0xE5E66486,
          0x585B2BBE, 0xEF46EABA, 0x3660A9B7, 0x817D68B3, 0x842D2FAD, 0x3330EEA9, 0xEA16ADA4, 0x5D0B6CA0,
          0x906D32D4, 0x2770F3D0, 0xFE56B0DD, 0x494B71D9, 0x4C1B36C7, 0xFB06F7C3, 0x2220B4CE, 0x953D75CA,
          0x28803AF2, 0x9F9DFBF6, 0x46BBB8FB, 0xF1A679FF, 0xF4F63EE1, 0x43EBFFE5, 0x9ACDBCE8, 0x2DD07DEC,
          0x77708634, 0xC06D4730, 0x194B043D, 0xAE56C539, 0xAB068227, 0x1C1B4323, 0xC53D002E, 0x7220C12A,
          0xCF9D8E12, 0x78804F16, 0xA1A60C1B, 0x16BBCD1F, 0x13EB8A01, 0xA4F64B05, 0x7DD00808, 0xCACDC90C,
          0x07AB9778, 0xB0B6567C, 0x69901571, 0xDE8DD475, 0xDBDD936B, 0x6CC0526F, 0xB5E61162, 0x02FBD066,
          0xBF469F5E, 0x085B5E5A, 0xD17D1D57, 0x6660DC53, 0x63309B4D, 0xD42D5A49, 0x0D0B1944, 0xBA16D840,
          0x97C6A5AC, 0x20DB64A8, 0xF9FD27A5, 0x4EE0E6A1, 0x4BB0A1BF, 0xFCAD60BB, 0x258B23B6, 0x9296E2B2,
          0x2F2BAD8A, 0x98366C8E, 0x41102F83, 0xF60DEE87, 0xF35DA999, 0x4440689D, 0x9D662B90, 0x2A7BEA94,
          0xE71DB4E0, 0x500075E4, 0x892636E9, 0x3E3BF7ED, 0x3B6BB0F3, 0x8C7671F7, 0x555032FA, 0xE24DF3FE,
          0x5FF0BCC6, 0xE8ED7DC2, 0x31CB3ECF, 0x86D6FFCB, 0x8386B8D5, 0x349B79D1, 0xEDBD3ADC, 0x5AA0FBD8,
          0xEEE00C69, 0x59FDCD6D, 0x80DB8E60, 0x37C64F64, 0x3296087A, 0x858BC97E, 0x5CAD8A73, 0xEBB04B77,
          0x560D044F, 0xE110C54B, 0x38368646, 0x8F2B4742, 0x8A7B005C, 0x3D66C158, 0xE4408255, 0x535D4351,
          0x9E3B1D25, 0x2926DC21, 0xF0009F2C, 0x471D5E28, 0x424D1936, 0xF550D832, 0x2C769B3F, 0x9B6B5A3B,
          0x26D61503, 0x91CBD407, 0x48ED970A, 0xFFF0560E, 0xFAA01110, 0x4DBDD014, 0x949B9319, 0x2386521D,
          0x0E562FF1, 0xB94BEEF5, 0x606DADF8, 0xD7706CFC, 0xD2202BE2, 0x653DEAE6, 0xBC1BA9EB, 0x0B0668EF,
          0xB6BB27D7, 0x01A6E6D3, 0xD880A5DE, 0x6F9D64DA, 0x6ACD23C4, 0xDDD0E2C0, 0x04F6A1CD, 0xB3EB60C9,
          0x7E8D3EBD, 0xC990FFB9, 0x10B6BCB4, 0xA7AB7DB0, 0xA2FB3AAE, 0x15E6FBAA, 0xCCC0B8A7, 0x7BDD79A3,
          0xC660369B, 0x717DF79F, 0xA85BB492, 0x1F467596, 0x1A163288, 0xAD0BF38C, 0x742DB081, 0xC3307185,
          0x99908A5D, 0x2E8D4B59, 0xF7AB0854, 0x40B6C950, 0x45E68E4E, 0xF2FB4F4A, 0x2BDD0C47, 0x9CC0CD43,
          0x217D827B, 0x9660437F, 0x4F460072, 0xF85BC176, 0xFD0B8668, 0x4A16476C, 0x93300461, 0x242DC565,
          0xE94B9B11, 0x5E565A15, 0x87701918, 0x306DD81C, 0x353D9F02, 0x82205E06, 0x5B061D0B, 0xEC1BDC0F,
          0x51A69337, 0xE6BB5233, 0x3F9D113E, 0x8880D03A, 0x8DD09724, 0x3ACD5620, 0xE3EB152D, 0x54F6D429,
          0x7926A9C5, 0xCE3B68C1, 0x171D2BCC, 0xA000EAC8, 0xA550ADD6, 0x124D6CD2, 0xCB6B2FDF, 0x7C76EEDB,
          0xC1CBA1E3, 0x76D660E7, 0xAFF023EA, 0x18EDE2EE, 0x1DBDA5F0, 0xAAA064F4, 0x738627F9, 0xC49BE6FD,
          0x09FDB889, 0xBEE0798D, 0x67C63A80, 0xD0DBFB84, 0xD58BBC9A, 0x62967D9E, 0xBBB03E93, 0x0CADFF97,
          0xB110B0AF, 0x060D71AB, 0xDF2B32A6, 0x6836F3A2, 0x6D66B4BC, 0xDA7B75B8, 0x035D36B5, 0xB440F7B1
    };

    /// <summary>
    /// Incremented once per PES-carrying packet; only its low 4 bits reach the wire. The header
    /// packets do not use or advance it.
    /// </summary>
    private ushort _continuity;
    /// <summary>
    /// Running PTS starting at 0. It advances by the difference between successive caller
    /// timestamps rather than taking their absolute value.
    /// </summary>
    private uint _pts;

    private uint _lastTimestamp;
    private bool _hasTimestamp;

    #endregion

    public byte[] GetHeader()
    {
        var w = new BitWriter();
        WritePat(w);
        WritePmt(w);
        return w.ToArray();
    }

    /// <summary>
    /// The first call leaves _pts at 0 and only records the timestamp. Later calls add the delta,
    /// so timestamps 1000 then 1320 yield PTS 0 then 320.
    /// </summary>
    public byte[] GetPayload(uint timestamp, ReadOnlySpan<byte> payload)
    {
        if (_hasTimestamp)
        {
            // Unsigned subtraction keeps the delta correct across a wrap of the caller's counter.
            // For example, 0xFFFFFFF0 followed by 0x10 gives a delta of 0x20.
            uint delta = timestamp - _lastTimestamp;
            _pts += delta;
        }

        _lastTimestamp = timestamp;
        _hasTimestamp = true;
        // The PES length field counts the bytes after itself: 3 flag bytes, 5 PTS bytes and the
        // payload. The 14-byte header is 6 bytes of start code, ID and length plus those 8.
        int pesLength = 8 + payload.Length;

        Span<byte> pes = new byte[14 + payload.Length];

        pes[0] = 0x00;
        pes[1] = 0x00;
        pes[2] = 0x01;
        pes[3] = StreamID;

        // Above 65535 the length bytes stay 0, because the array is zero-initialised.
        if (pesLength <= ushort.MaxValue)
        {
            pes[4] = (byte)(pesLength >> 8);
            pes[5] = (byte)pesLength;
        }

        // Marks a PES header that carries a PTS only (pes[7]). pes[8] gives the 5-byte length of
        // the optional header data that follows.
        pes[6] = 0b10000000;
        pes[7] = 0b10000000;
        pes[8] = 5;

        WriteTime(pes[9..], _pts);

        payload.CopyTo(pes[14..]);

        var writer = new BitWriter();

        ReadOnlySpan<byte> data = pes;
        bool first = true;

        // Each pass emits one 188-byte packet and returns the unwritten rest. Only the first
        // packet gets the unit-start flag.
        while (data.Length > 0)
        {
            data = WriteTsPacket(writer, data, pusi: first);
            first = false;
            _continuity++;
        }

        return writer.ToArray();
    }

    private ReadOnlySpan<byte> WriteTsPacket(BitWriter writer, ReadOnlySpan<byte> payload, bool pusi)
    {
        writer.WriteByte(SyncByte);

        byte transportPriority = 0;
        ushort pidValue = (ushort)(PesPID | (transportPriority << 13));

        if (pusi)
            pidValue |= (ushort)(1 << 14);

        writer.WriteByte((byte)(pidValue >> 8));
        writer.WriteByte((byte)pidValue);

        // The packet header holds a 4-bit continuity counter, so the value repeats every 16
        // packets.
        byte cc = (byte)((_continuity & 0x0F));

        // A short final chunk is padded with an adaptation field so the packet still totals 188
        // bytes. For a 100-byte chunk that is 4 header bytes, 1 length byte, 83 zero bytes and 100
        // payload bytes.
        if (payload.Length < 184)
        {
            writer.WriteByte((byte)(0x30 | cc));
            int stuff = 183 - payload.Length;
            writer.WriteByte((byte)stuff);

            for (int i = 0; i < stuff; i++)
                writer.WriteByte(0);

            writer.WriteBytes(payload);
            return ReadOnlySpan<byte>.Empty;
        }
        else
        {
            // A flag of 0x10 means payload only: 184 bytes follow the 4-byte header and fill the
            // packet exactly.
            writer.WriteByte((byte)(0x10 | cc));
            writer.WriteBytes(payload[..184]);
            return payload[184..];
        }
    }

    private static void WriteTime(Span<byte> b, uint t)
    {
        // Spreads t over 5 bytes and sets the lowest bit of bytes 0, 2 and 4 as marker bits.
        b[0] = (byte)(0b00100000 | (t >> 29) & 0b111 | 1);
        b[1] = (byte)(t >> 22);
        b[2] = (byte)((t >> 14) | 1);
        b[3] = (byte)(t >> 7);
        b[4] = (byte)((t << 1) | 1);
    }

    private void WritePat(BitWriter w)
    {
        WriteTsHeader(w, PatPID);

        // The +1 skips the pointer byte that WritePsiHeader writes first, so the CRC covers the
        // section from the table ID up to its end.
        int crcStart = w.Length + 1;

        WritePsiHeader(w, tableId: 0x00, sectionSizeWithoutCrc: 4);

        // A single program entry: program 1 mapped to the PMT on PmtPID.
        w.WriteUint16(1);

        w.WriteBits(0b111, 3);
        w.WriteBits(PmtPID, 13);

        WriteCrc(w, crcStart);
        WriteTail(w);
    }

    private void WritePmt(BitWriter w)
    {
        WriteTsHeader(w, PmtPID);

        int crcStart = w.Length + 1;

        // The 9 bytes are the 2-byte PCR PID, the 2-byte program info length and one 5-byte stream
        // entry.
        WritePsiHeader(w, tableId: 0x02, sectionSizeWithoutCrc: 9);

        w.WriteBits(0b111, 3);
        // 0x1FFF fills the 13-bit PCR PID field; the 10-bit program info length below is 0.
        w.WriteBits(0x1FFF, 13);

        w.WriteBits(0b1111, 4);
        w.WriteBits(0, 2);
        w.WriteBits(0, 10);

        w.WriteByte(StreamTypePCMATapo);

        w.WriteBits(0b111, 3);
        w.WriteBits(PesPID, 13);
        w.WriteBits(0b1111, 4);
        w.WriteBits(0, 2);
        w.WriteBits(0, 10);

        WriteCrc(w, crcStart);
        WriteTail(w);
    }

    private static void WriteTsHeader(BitWriter w, ushort pid)
    {
        w.WriteByte(SyncByte);
        // Sets unit start, adaptation field control 01 (payload only) and continuity counter 0 on
        // every table packet.
        w.WriteBits(0, 1);
        w.WriteBits(1, 1);
        w.WriteBits(0, 1);
        w.WriteBits(pid, 13);
        w.WriteBits(0, 2);
        w.WriteBits(0, 1);
        w.WriteBits(1, 1);
        w.WriteBits(0, 4);
    }

    private static void WritePsiHeader(BitWriter w, byte tableId, ushort sectionSizeWithoutCrc)
    {
        w.WriteByte(0);
        w.WriteByte(tableId);
        w.WriteBits(1, 1);
        w.WriteBits(0, 1);
        w.WriteBits(3, 2);
        w.WriteBits(0, 2);
        // The section length counts the 5 fixed bytes after it, the body and the 4-byte CRC. For
        // the PAT that is 5 + 4 + 4 = 13.
        w.WriteBits(5u + sectionSizeWithoutCrc + 4u, 10);
        w.WriteUint16(1);
        w.WriteBits(3, 2);
        w.WriteBits(0, 5);
        w.WriteBits(1, 1);
        w.WriteByte(0);
        w.WriteByte(0);
    }

    private static void WriteCrc(BitWriter w, int start)
    {
        // The CRC runs from start to the current end of the writer. It is stored least significant
        // byte first.
        uint crc = Checksum(w.Span(start));

        w.WriteByte((byte)crc);
        w.WriteByte((byte)(crc >> 8));
        w.WriteByte((byte)(crc >> 16));
        w.WriteByte((byte)(crc >> 24));
    }

    private static void WriteTail(BitWriter w)
    {
        // Pads with zeros up to the next multiple of 188 in the shared writer. The PAT, at 21
        // bytes, gets 167; the PMT, which ends at 214, gets 162, making the header 376 bytes.
        int pad = PacketSize - (w.Length % PacketSize);

        for (int i = 0; i < pad; i++)
            w.WriteByte(0);
    }

    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        // The loop shifts right and indexes the table by the low byte. There is no final
        // inversion.
        uint crc = 0xFFFFFFFF;

        foreach (byte @byte in data)
        {
            byte tableIndex = (byte)(@byte ^ (byte)crc);
            crc = CrcTable[tableIndex] ^ (crc >> 8);
        }

        return crc;
    }

    #region Bit Writer
    private class BitWriter
    {
        private readonly List<byte> _bytes = new List<byte>(512);
        private int _bitPos;

        public int Length => _bytes.Count;

        public void WriteByte(byte value) => WriteBits(value, 8);

        public void WriteUint16(ushort value) => WriteBits(value, 16);

        public void WriteBytes(ReadOnlySpan<byte> values)
        {
            foreach (byte value in values)
                WriteByte(value);
        }

        /// <summary>
        /// Writes the low count bits of value from high to low. A new zero byte is appended
        /// whenever the bit position is back at 0, so Length also counts a partly filled byte.
        /// </summary>
        public void WriteBits(uint value, int count)
        {
            for (int i = count - 1; i >= 0; i--)
            {
                if (_bitPos == 0)
                    _bytes.Add(0);

                if (((value >> i) & 1) != 0)
                    _bytes[^1] |= (byte)(1 << (7 - _bitPos));

                _bitPos = (_bitPos + 1) & 7;
            }
        }

        /// <summary>
        /// Copies the whole list on each call; the span is a snapshot, and later writes do not
        /// appear in it.
        /// </summary>
        public ReadOnlySpan<byte> Span(int start)
            => _bytes.ToArray().AsSpan(start);

        public byte[] ToArray()
            => _bytes.ToArray();
    }
    #endregion
}
