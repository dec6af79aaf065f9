/*
 * Reads LAS point data: LasHeader.Read takes the offsets, point format, record length, count,
 * scale factors and X/Y bounds from fixed header positions, and LidarPoint.ReadPoint decodes one
 * record using them. Read the header first, seek the stream to PointDataOffset, then call
 * ReadPoint once per record; each call ends at the start of the next record.
 */
using System.IO;

namespace LidarReader
{
    /// <summary>
    /// The public header block of a LAS 1.0 to 1.3 file.
    /// </summary>
    public class LasHeader
    {
        public uint PointDataOffset;
        public byte PointFormat;
        public ushort RecordLength;
        public uint Count;
        public double ScaleX, ScaleY, ScaleZ, OffsetX, OffsetY, OffsetZ;
        public double MaxX, MinX, MaxY, MinY;

        public void Read(BinaryReader reader)
        {
            // From byte 96 the fields below run back to back: 4 + 4 + 1 + 2 + 4 bytes, ending at
            // byte 111.
            reader.BaseStream.Seek(96, SeekOrigin.Begin);
            PointDataOffset = reader.ReadUInt32();
            reader.ReadUInt32(); // number of variable length records
            PointFormat = reader.ReadByte();
            RecordLength = reader.ReadUInt16();
            Count = reader.ReadUInt32();
            // Skips the 20 bytes of per-return point counts that come before the scale factors.
            reader.BaseStream.Seek(131, SeekOrigin.Begin);
            ScaleX = reader.ReadDouble();
            ScaleY = reader.ReadDouble();
            ScaleZ = reader.ReadDouble();
            OffsetX = reader.ReadDouble();
            OffsetY = reader.ReadDouble();
            OffsetZ = reader.ReadDouble();
            MaxX = reader.ReadDouble();
            MinX = reader.ReadDouble();
            MaxY = reader.ReadDouble();
            MinY = reader.ReadDouble();
        }
    }

    /// <summary>
    /// One point record of LAS point data formats 0 to 5.
    /// </summary>
    public class LidarPoint
    {
        public double X, Y, Z, GPSTime;
        public ushort Intensity, SourceID, Red, Green, Blue;
        public int ReturnNum, TotalReturns, ScanDir, EdgeFlight;
        public byte PtClass, UserData;
        public sbyte ScanAngle;

        // Reads the record at the reader's place and leaves the reader at the next record.
        public void ReadPoint(BinaryReader reader, LasHeader header)
        {
            long start = reader.BaseStream.Position;
            // A stored integer is scaled, then offset. With scale 0.01 and offset 1000, a stored
            // 50 gives 1000.5.
            X = reader.ReadInt32() * header.ScaleX + header.OffsetX;
            Y = reader.ReadInt32() * header.ScaleY + header.OffsetY;
            Z = reader.ReadInt32() * header.ScaleZ + header.OffsetZ;
            Intensity = reader.ReadUInt16();
            byte bits = reader.ReadByte();
            // Bits 0 to 2 hold the return number, bits 3 to 5 the total returns, bit 6 the scan
            // direction and bit 7 the edge flag. A byte of 85 gives return 5 of 2, direction 1 and
            // edge 0.
            ReturnNum = bits & 7;
            TotalReturns = (bits >> 3) & 7;
            ScanDir = (bits >> 6) & 1;
            EdgeFlight = bits >> 7;
            PtClass = reader.ReadByte();
            ScanAngle = reader.ReadSByte();
            UserData = reader.ReadByte();
            SourceID = reader.ReadUInt16();
            int format = header.PointFormat;
            // Fields that a format lacks are not reset, so they keep any value from an earlier
            // call on the same object.
            if (format == 1 || format >= 3) GPSTime = reader.ReadDouble();
            if (format == 2 || format == 3 || format == 5)
            {
                Red = reader.ReadUInt16();
                Green = reader.ReadUInt16();
                Blue = reader.ReadUInt16();
            }
            // Seeking by RecordLength skips any bytes beyond these fields, so the next call starts
            // on the next record.
            reader.BaseStream.Seek(start + header.RecordLength, SeekOrigin.Begin);
        }
    }
}
