// Stand-in for the MapWindow 6 host's map, layers and colour schemes: only what the Hydrography
// plug-in calls, painted plainly.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using MapWindow.Data;
using MapWindow.Drawing;
using MapWindow.Geometries;
using Envelope = NetTopologySuite.Geometries.Envelope;

namespace MapWindow.Drawing
{
    public enum ColorSchemes { DeadSea }
}

namespace MapWindow.Map
{
    public interface IMap
    {
        MapLayerCollection Layers { get; }
        Envelope Extents { get; set; }
        System.Drawing.Point ProjToPixel(Coordinate location);
        event PaintEventHandler Paint;
    }

    public class ShadedRelief
    {
        public bool IsUsed;
        public float ElevationFactor;
    }

    public class RasterScheme
    {
        public Color Low, High;

        public void ApplyScheme(ColorSchemes scheme, Raster raster)
        {
            // Both arguments are ignored in this stub, which always sets the same two colours. In
            // MapWindow, the colours follow the chosen scheme.
            Low = Color.FromArgb(0, 64, 96);
            High = Color.FromArgb(230, 220, 170);
        }
    }

    public class RasterSymbolizer
    {
        public ShadedRelief ShadedRelief = new ShadedRelief();
        public RasterScheme Scheme = new RasterScheme();
    }

    public interface IMapRasterLayer
    {
        RasterSymbolizer Symbolizer { get; }
        void WriteBitmap();
    }

    public class MapRasterLayer : IMapRasterLayer
    {
        public Raster Raster;
        public Bitmap Bitmap;
        public RasterSymbolizer Symbolizer { get; } = new RasterSymbolizer();

        // A pixel a cell, its colour running from Low at the raster's minimum to High at its maximum.
        public void WriteBitmap()
        {
            // ShadedRelief is not read, so IsUsed and ElevationFactor change nothing in this stub.
            // MapWindow adds hillshading when IsUsed is set.
            IEnumerable<double> values = Raster.Value.Cast<double>().Where(v => v != Raster.NoDataValue);
            double min = values.Min(), max = values.Max();
            Color low = Symbolizer.Scheme.Low, high = Symbolizer.Scheme.High;
            Bitmap = new Bitmap(Raster.NumColumns, Raster.NumRows);
            for (int row = 0; row < Raster.NumRows; row++)
                for (int column = 0; column < Raster.NumColumns; column++)
                {
                    double v = Raster.Value[row, column];
                    if (v == Raster.NoDataValue) continue;
                    double t = max > min ? (v - min) / (max - min) : 0;
                    Bitmap.SetPixel(column, row, Color.FromArgb((int)(low.R + t * (high.R - low.R)),
                        (int)(low.G + t * (high.G - low.G)), (int)(low.B + t * (high.B - low.B))));
                }
        }
    }

    public class MapLayerCollection : List<object>
    {
        private readonly Control map;
        public MapLayerCollection(Control map) { this.map = map; }

        public IMapRasterLayer Add(Raster raster)
        {
            MapRasterLayer layer = new MapRasterLayer { Raster = raster };
            base.Add(layer);
            map.Invalidate();
            return layer;
        }

        public void Add(FeatureSet featureSet)
        {
            base.Add(featureSet);
            map.Invalidate();
        }
    }

    public class Map : UserControl, IMap
    {
        private Envelope extents;

        public Map()
        {
            Layers = new MapLayerCollection(this);
            BackColor = Color.White;
        }

        public MapLayerCollection Layers { get; }

        // The first layer's extent when none is set, taken once rather than at every ProjToPixel.
        public Envelope Extents
        {
            get
            {
                if (extents != null || Layers.Count == 0) return extents;
                return extents = Layers[0] is FeatureSet fs ? fs.Envelope : ((MapRasterLayer)Layers[0]).Raster.Bounds.Envelope;
            }
            set { extents = value; Invalidate(); }
        }

        public System.Drawing.Point ProjToPixel(Coordinate location)
        {
            Envelope e = Extents;
            double scale = Math.Min(ClientSize.Width / e.Width, ClientSize.Height / e.Height);
            if (double.IsInfinity(scale)) scale = 1; // a lone point is shown at the centre
            return new System.Drawing.Point((int)(ClientSize.Width / 2 + (location.X - e.Centre.X) * scale),
                (int)(ClientSize.Height / 2 - (location.Y - e.Centre.Y) * scale));
        }

        // Paints the layers, then raises Paint for the plug-in to draw over them.
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            foreach (object layer in Layers)
            {
                if (layer is MapRasterLayer raster)
                {
                    if (raster.Bitmap == null) continue;
                    Envelope b = raster.Raster.Bounds.Envelope;
                    System.Drawing.Point topLeft = ProjToPixel(new Coordinate(b.MinX, b.MaxY)), bottomRight = ProjToPixel(new Coordinate(b.MaxX, b.MinY));
                    e.Graphics.DrawImage(raster.Bitmap, Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y));
                }
                else
                    foreach (IFeature feature in ((FeatureSet)layer).Features)
                    {
                        System.Drawing.Point[] pixels = feature.Coordinates.Select(ProjToPixel).ToArray();
                        if (pixels.Length == 1) e.Graphics.FillRectangle(Brushes.Black, pixels[0].X - 1, pixels[0].Y - 1, 3, 3);
                        else e.Graphics.DrawLines(Pens.Gray, pixels);
                    }
            }
            base.OnPaint(e);
        }
    }
}
