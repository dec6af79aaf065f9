// Stand-in for the MapWindow 6 host's geometries, feature sets and rasters: only what the
// Hydrography plug-in calls. Shapefiles are read and written by NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MapWindow.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using Envelope = NetTopologySuite.Geometries.Envelope;
using NTS = NetTopologySuite.Geometries;

namespace MapWindow.Geometries
{
    public class Coordinate
    {
        public double X, Y, Z;
        public Coordinate() { }
        public Coordinate(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
    }

    public abstract class Geometry
    {
        public abstract IList<Coordinate> Coordinates { get; }
    }

    public class Point : Geometry
    {
        public double X, Y, Z;
        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
        public override IList<Coordinate> Coordinates => new[] { new Coordinate(X, Y, Z) };
    }

    public class LineString : Geometry
    {
        private readonly Point[] points;
        public LineString(Point[] points) { this.points = points; }
        public override IList<Coordinate> Coordinates => points.SelectMany(p => p.Coordinates).ToArray();
    }
}

namespace MapWindow.Data
{
    public enum FeatureTypes { Point, Line }

    public enum FieldDataTypes { Integer, Double }

    public class Field : DataColumn
    {
        public Field(string name, FieldDataTypes type) : base(name, type == FieldDataTypes.Integer ? typeof(int) : typeof(double)) { }
    }

    public interface IFeature
    {
        IList<Coordinate> Coordinates { get; }
        DataRow DataRow { get; }
    }

    public class Feature : IFeature
    {
        public IList<Coordinate> Coordinates { get; set; }
        public DataRow DataRow { get; set; }
    }

    public class FeatureSet
    {
        public FeatureTypes FeatureType;
        public List<IFeature> Features = new List<IFeature>();
        public DataTable DataTable = new DataTable();

        public FeatureSet() { }
        public FeatureSet(FeatureTypes featureType) { FeatureType = featureType; }

        public Envelope Envelope
        {
            get
            {
                Envelope envelope = new Envelope();
                foreach (Coordinate c in Features.SelectMany(f => f.Coordinates)) envelope.ExpandToInclude(c.X, c.Y);
                return envelope;
            }
        }

        public IFeature AddFeature(Geometry geometry) { return Add(geometry.Coordinates); }

        private IFeature Add(IList<Coordinate> coordinates)
        {
            Feature feature = new Feature { Coordinates = coordinates, DataRow = DataTable.NewRow() };
            DataTable.Rows.Add(feature.DataRow);
            Features.Add(feature);
            return feature;
        }

        public void FillAttributes()
        {
            foreach (Feature feature in Features.Where(f => f.DataRow == null))
            {
                feature.DataRow = DataTable.NewRow();
                DataTable.Rows.Add(feature.DataRow);
            }
        }

        // Replaces what the set held with the shapes and attributes of a .shp and its .dbf.
        public void Open(string fileName)
        {
            Features.Clear();
            DataTable = new DataTable();
            using (var reader = Shapefile.OpenRead(fileName))
            {
                foreach (var field in reader.Fields) DataTable.Columns.Add(field.Name, typeof(object));
                while (reader.Read())
                {
                    IFeature feature = Add(reader.Geometry.Coordinates.Select(c => new Coordinate(c.X, c.Y, c.Z)).ToArray());
                    foreach (var field in reader.Fields) feature.DataRow[field.Name] = field.Value ?? DBNull.Value;
                }
            }
        }

        // Writes .shp, .shx and .dbf with Z and every column; dBASE cuts a name to 10 characters.
        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName)) throw new IOException(fileName + " exists");
            var options = new ShapefileWriterOptions(FeatureType == FeatureTypes.Line ? ShapeType.PolyLineZM : ShapeType.PointZM);
            foreach (DataColumn column in DataTable.Columns)
                options.AddField(column.ColumnName.Substring(0, Math.Min(10, column.ColumnName.Length)), column.DataType);
            using (var writer = Shapefile.OpenWrite(fileName, options))
            {
                foreach (IFeature feature in Features)
                {
                    NTS.Coordinate[] coordinates = feature.Coordinates.Select(c => new NTS.CoordinateZ(c.X, c.Y, c.Z)).ToArray();
                    writer.Geometry = coordinates.Length == 1 ? (NTS.Geometry)new NTS.Point(coordinates[0]) : new NTS.LineString(coordinates);
                    for (int i = 0; i < DataTable.Columns.Count; i++)
                        writer.Fields[i].Value = feature.DataRow[i] is DBNull ? null : feature.DataRow[i];
                    writer.Write();
                }
            }
        }
    }

    public class RasterBounds
    {
        public Envelope Envelope;
    }

    // A grid in the MapWindow binary grid layout (.bgd); Value[0, *] is the top row.
    public class Raster
    {
        public int NumRows, NumColumns;
        public double CellWidth, CellHeight, Xllcenter, Yllcenter, NoDataValue;
        public double[,] Value;

        public Raster() { }

        public Raster(int numRows, int numColumns, double cellSize, double xllcenter, double yllcenter, double noDataValue)
        {
            NumRows = numRows;
            NumColumns = numColumns;
            CellWidth = CellHeight = cellSize;
            Xllcenter = xllcenter;
            Yllcenter = yllcenter;
            NoDataValue = noDataValue;
            Value = new double[numRows, numColumns];
        }

        public RasterBounds Bounds
        {
            get
            {
                double minX = Xllcenter - CellWidth / 2, minY = Yllcenter - CellHeight / 2;
                return new RasterBounds { Envelope = new Envelope(minX, minX + NumColumns * CellWidth, minY, minY + NumRows * CellHeight) };
            }
        }

        public void Open(string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
            {
                NumColumns = reader.ReadInt32();
                NumRows = reader.ReadInt32();
                CellWidth = reader.ReadDouble();
                CellHeight = reader.ReadDouble();
                Xllcenter = reader.ReadDouble();
                Yllcenter = reader.ReadDouble();
                int dataType = reader.ReadInt32();
                NoDataValue = ReadValue(reader, dataType);
                reader.ReadBytes(510);
                Value = new double[NumRows, NumColumns];
                for (int row = 0; row < NumRows; row++)
                    for (int column = 0; column < NumColumns; column++)
                        Value[row, column] = ReadValue(reader, dataType);
            }
        }

        private static double ReadValue(BinaryReader reader, int dataType)
        {
            switch (dataType)
            {
                case 0: return reader.ReadInt16();
                case 1: return reader.ReadInt32();
                case 2: return reader.ReadSingle();
                default: return reader.ReadDouble();
            }
        }

        // Saves the grid as a .bgd of doubles.
        public void Save(string fileName)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(NumColumns);
                writer.Write(NumRows);
                writer.Write(CellWidth);
                writer.Write(CellHeight);
                writer.Write(Xllcenter);
                writer.Write(Yllcenter);
                writer.Write(3);
                writer.Write(NoDataValue);
                writer.Write(new byte[510]);
                foreach (double value in Value) writer.Write(value);
            }
        }
    }
}
