using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using HydrographicFeaturesExtract;
using LidarReader;
using MapWindow.Components;
using MapWindow.Data;
using MapWindow.Map;
using MapWindow.Plugins;
using NetTopologySuite.IO.Esri;
using Xunit;
using Point = MapWindow.Geometries.Point;

public class HydrographyTests
{
    // The stand-in host's menu and map, with the plug-in initialised on them.
    private readonly MenuStrip menu = new MenuStrip();
    /// <summary>
    /// A fixed client size keeps ProjToPixel's scale finite and lets the graph test draw the whole
    /// control into a 400 by 400 bitmap.
    /// </summary>
    private readonly Map map = new Map { Size = new Size(400, 400) };
    private readonly Hydrography plugin = new Hydrography();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty menu and map.
    /// Only Initialize is called, and it alone must add the two menus that
    /// DeactivateRemovesBothMenus counts.
    /// </summary>
    public HydrographyTests() { ((IMapPlugin)plugin).Initialize(new MapPluginArgs(menu, map)); }

    // Clicks a menu item and answers its dialogs in turn: a path is typed into a file dialog and
    // opened or saved; "OK" or "Cancel" is clicked. A dialog with no answer left is closed.
    private void Click(string item, params string[] answers)
    {
        Queue<string> queue = new Queue<string>(answers);
        // Set when a dialog opens after every answer has been used; checked after the click
        // returns.
        bool unasked = false;
        // A WinForms timer ticks on the UI thread. The modal loop of a dialog opened by the menu
        // click keeps that thread pumping, so the tick handler runs while the dialog waits.
        using (Timer timer = new Timer { Interval = 200 })
        {
            timer.Tick += (sender, e) =>
            {
                if (Application.OpenForms.Count == 0) return;
                // The newest entry in OpenForms is taken as the dialog to answer.
                Form form = Application.OpenForms[Application.OpenForms.Count - 1];
                // Closing an unexpected dialog ends its modal loop, so the click can return and
                // the test can fail on unasked rather than hang.
                if (unasked = queue.Count == 0) { form.Close(); return; }
                string answer = queue.Dequeue();
                Control[] controls = All(form).ToArray();
                // Any answer other than OK or Cancel is treated as a file path.
                bool file = answer != "OK" && answer != "Cancel";
                // The exact type check skips ComboBox subclasses, so the path goes into a plain
                // editable drop-down box.
                if (file) controls.OfType<ComboBox>().First(b => b.GetType() == typeof(ComboBox) && b.DropDownStyle == ComboBoxStyle.DropDown).Text = answer;
                controls.OfType<Button>().First(b => file ? b.Text == "Open" || b.Text == "Save" : b.Text == answer).PerformClick();
            };
            timer.Start();
            // PerformClick returns only after the item's handler, including any modal dialogs it
            // opens, has finished.
            menu.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).First(i => i.Text == item).PerformClick();
        }
        // Every answer must be used, and no dialog may have been left without one.
        Assert.Empty(queue);
        Assert.False(unasked);
    }

    private static IEnumerable<Control> All(Control control)
    {
        // Depth first, with each control listed before its children.
        return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    // A LAS 1.2 file: scale 0.01, offsets 1000, 2000, 50; point i has intensity 100 + i, return
    // 5 of 2, scan direction flag set, edge flag clear, class 2, scan angle -12, user data 7,
    // source 300 + i, GPS time 1000.5 + i and colour 10 + i, 20 + i, 30 + i where its format has them.
    private static string WriteLas(string name, byte format, int recordLength, params double[][] points)
    {
        string path = Path.GetFullPath(name);
        using (BinaryWriter w = new BinaryWriter(File.Create(path)))
        {
            w.Write(Encoding.ASCII.GetBytes("LASF"));
            w.Write(new byte[20]);
            // Version 1.2 sits at byte 24. The 68 zero bytes bring the writer to byte 94 for the
            // header size, so the point-data offset lands at byte 96, where LasHeader.Read seeks.
            w.Write(new byte[] { 1, 2 });
            w.Write(new byte[68]);
            w.Write((ushort)227);
            w.Write(227u);
            w.Write(0u);
            w.Write(format);
            w.Write((ushort)recordLength);
            w.Write((uint)points.Length);
            // Zero per-return counts fill bytes 111 to 131, where the scale factors begin.
            w.Write(new byte[20]);
            foreach (double d in new[] { 0.01, 0.01, 0.01, 1000, 2000, 50 }) w.Write(d);
            // Maximum before minimum for each axis, as LasHeader.Read expects. With Z, they end at
            // byte 227, the point-data offset.
            for (int axis = 0; axis < 3; axis++)
            {
                w.Write(points.Max(p => p[axis]));
                w.Write(points.Min(p => p[axis]));
            }
            for (int i = 0; i < points.Length; i++)
            {
                long start = w.BaseStream.Position;
                // This inverts ReadPoint: 1000.5 becomes 0.5 / 0.01 = 50. Rounding keeps a
                // quotient such as 49.9999 from truncating to 49.
                w.Write((int)Math.Round((points[i][0] - 1000) / 0.01));
                w.Write((int)Math.Round((points[i][1] - 2000) / 0.01));
                w.Write((int)Math.Round((points[i][2] - 50) / 0.01));
                w.Write((ushort)(100 + i));
                w.Write((byte)(5 | 2 << 3 | 1 << 6));
                w.Write((byte)2);
                w.Write((sbyte)-12);
                w.Write((byte)7);
                w.Write((ushort)(300 + i));
                if (format == 1 || format >= 3) w.Write(1000.5 + i);
                if (format == 2 || format == 3 || format == 5) foreach (int c in new[] { 10, 20, 30 }) w.Write((ushort)(c + i));
                // Pads each record to recordLength; a negative count throws if the record length
                // is too short for the format's fields.
                w.Write(new byte[start + recordLength - w.BaseStream.Position]);
            }
        }
        return path;
    }

    private static readonly double[][] ThreePoints = { new[] { 1000.5, 2000.25, 51.0 }, new[] { 1003.0, 2001.0, 49.5 }, new[] { 1001.75, 2004.0, 60.0 } };

    // 30 points on a 6 by 5 grid rising with X and Y, saved under Load LiDAR Points' fixed path.
    private void LoadLidarPoints()
    {
        FeatureSet points = new FeatureSet();
        // The column i % 6 gives X from 100 to 150, the row i / 6 gives Y from 0 to 40, and Z is
        // column + 2 * row. Point 29 sits at column 5, row 4, so Z is 13.
        for (int i = 0; i < 30; i++) points.AddFeature(new Point(100 + i % 6 * 10, i / 6 * 10, i % 6 + 2 * (i / 6)));
        File.Delete("E:\\WaterShedModel\\HydroLiDAR\\Data\\Lidar.shp");
        points.SaveAs("E:\\WaterShedModel\\HydroLiDAR\\Data\\Lidar.shp", false);
        Click("Load LiDAR Points");
    }

    [Theory]
    [InlineData(0, 20)]
    [InlineData(1, 28)]
    [InlineData(2, 26)]
    [InlineData(3, 34)]
    [InlineData(4, 57)]
    [InlineData(5, 63)]
    public void LidarPointReadsEachFormatAndStepsByTheRecordLength(byte format, int length)
    {
        // Each length is the size of that format's fields: 20 bytes, plus 8 for GPS time, plus 6
        // for colour, plus 29 in formats 4 and 5 that ReadPoint never reads. The 3 extra bytes
        // make ReadPoint seek past padding.
        string path = WriteLas("format" + format + ".las", format, length + 3, ThreePoints);
        using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
        {
            LasHeader header = new LasHeader();
            header.Read(reader);
            Assert.Equal(227u, header.PointDataOffset);
            Assert.Equal(3u, header.Count);
            reader.BaseStream.Seek(header.PointDataOffset, SeekOrigin.Begin);
            LidarPoint point = new LidarPoint();
            point.ReadPoint(reader, header);
            // The second record is checked so that the first call's seek is proven to land on a
            // record start.
            point.ReadPoint(reader, header);
            Assert.Equal(new[] { 1003.0, 2001.0, 49.5 }, new[] { point.X, point.Y, point.Z });
            Assert.Equal(new[] { 101, 5, 2, 1, 0, 2, -12, 7, 301 }, new[] { point.Intensity, point.ReturnNum, point.TotalReturns, point.ScanDir,
                point.EdgeFlight, point.PtClass, point.ScanAngle, point.UserData, point.SourceID });
            bool gps = format == 1 || format >= 3, colour = format == 2 || format == 3 || format == 5;
            Assert.Equal(gps ? 1001.5 : 0, point.GPSTime);
            Assert.Equal(colour ? new[] { 11, 21, 31 } : new[] { 0, 0, 0 }, new int[] { point.Red, point.Green, point.Blue });
            // Two records of length + 3 bytes each after the 227-byte header.
            Assert.Equal(227 + 2 * (length + 3), reader.BaseStream.Position);
        }
    }

    [Fact]
    public void LoadLasDataShowsThePointsAndACancelAddsNoLayer()
    {
        string path = WriteLas("load.las", 1, 28, ThreePoints);
        // Cancelling the file dialog must leave the map without a layer.
        Click("Load LAS Data", "Cancel");
        Assert.Empty(map.Layers);
        Click("Load LAS Data", path);
        Assert.Equal(ThreePoints, plugin.LidarFeatureSet.Features.Select(f => new[] { f.Coordinates[0].X, f.Coordinates[0].Y, f.Coordinates[0].Z }));
        Assert.Same(plugin.LidarFeatureSet, Assert.Single(map.Layers));
    }

    [Fact]
    public void LasToShpSavesEveryPointWithItsAttributesAtEachConversion()
    {
        string las = WriteLas("shp.las", 3, 34, ThreePoints), first = Path.GetFullPath("first.shp"), shp = Path.GetFullPath("las2shp.shp");
        File.Delete(first);
        File.Delete(shp);
        Click("LAS2SHP", las, first);
        // Two conversions into different files, of which only the second is checked, so a repeated
        // conversion must still write all three points.
        Click("LAS2SHP", las, shp);
        var features = Shapefile.ReadAllFeatures(shp);
        Assert.Equal(ThreePoints, features.Select(f => new[] { f.Geometry.Coordinate.X, f.Geometry.Coordinate.Y, f.Geometry.Coordinate.Z }));
        // Point index 2 has intensity 102, GPS time 1002.5 and colour 12, 22, 32. "TotalRetur" is
        // TotalReturns cut to 10 characters by SaveAs. ChangeType compares the values whatever
        // numeric type the .dbf gives back.
        Assert.Equal(new object[] { 2, 102, 2, -12, 1002.5, 12, 32 }, new[] { "Id", "Intensity", "TotalRetur", "ScanAngle", "GPSTime", "Red", "Blue" }
            .Select(n => Convert.ChangeType(features[2].Attributes[n], n == "GPSTime" ? typeof(double) : typeof(int))));
    }

    [Fact]
    public void LasToDemGridsTheMeanHeightOfEachCell()
    {
        // Extent 0..4 by 0..4 with four points: cells of 2, three rows and three columns.
        string las = WriteLas("dem.las", 0, 20, new[] { 1000, 2004, 60.0 }, new[] { 1001.5, 2003, 70.0 }, new[] { 1004, 2000, 80.0 }, new[] { 1002.5, 2001, 90.0 });
        string bgd = Path.GetFullPath("dem.bgd");
        File.Delete(bgd);
        Click("LAS2DEM", las, bgd);
        Raster grid = new Raster();
        grid.Open(bgd);
        // Counting 2-wide cells from the left and from the top: (0, 4) and (1.5, 3) share the
        // top-left cell, mean (60 + 70) / 2 = 65. (2.5, 1) falls in the middle cell with 90, and
        // (4, 0) in the bottom-right cell with 80. Empty cells hold -9999.
        Assert.Equal(new double[,] { { 65, -9999, -9999 }, { -9999, 90, -9999 }, { -9999, -9999, 80 } }, grid.Value);
        // Three cells of 2 run right from the lowest X and down from the highest Y.
        Assert.Equal(new[] { 1000.0, 1006, 1998, 2004 }, new[] { grid.Bounds.Envelope.MinX, grid.Bounds.Envelope.MaxX, grid.Bounds.Envelope.MinY, grid.Bounds.Envelope.MaxY });
    }

    [Fact]
    public void LasThinningAveragesEveryHundredPoints()
    {
        // Lines hold "i 2i i%2" for i from 0 to 249. The first 100 average to 49.5, 99, 0.5 and
        // the next 100 to 149.5, 299, 0.5. The last 50 yield no point.
        File.WriteAllLines("E:\\North_Slope_AK\\Lidar_ground_AK_State_Plane_Zone4_NAD_83\\5s-7e-26_grd.xyz",
            Enumerable.Range(0, 250).Select(i => i + " " + 2 * i + " " + (i % 2)));
        Click("LAS Thinning", "OK");
        Assert.Equal(new[] { new[] { 49.5, 99, 0.5 }, new[] { 149.5, 299, 0.5 } },
            plugin.CompressedLidarPoint.Features.Select(f => new[] { f.Coordinates[0].X, f.Coordinates[0].Y, f.Coordinates[0].Z }));
        Assert.Contains(plugin.CompressedLidarPoint, map.Layers);
    }

    [Fact]
    public void LoadDemShowsTheGridAndZoomsToIt()
    {
        using (BinaryWriter w = new BinaryWriter(File.Create("E:\\WaterShedModel\\HydroLiDAR\\Data\\iron.bgd")))
        {
            // 3 columns and 2 rows, cells of 10, lower-left cell centre (105, 205), data type 2
            // (floats) and no-data -1. Values follow row by row from the top: 1, 2, -1, then 3, 4,
            // 5.
            w.Write(3);
            w.Write(2);
            foreach (double d in new[] { 10.0, 10, 105, 205 }) w.Write(d);
            w.Write(2);
            w.Write(-1f);
            w.Write(new byte[510]);
            foreach (float v in new[] { 1f, 2, -1, 3, 4, 5 }) w.Write(v);
        }
        Click("Load DEM");
        // The lower-left centre minus half a cell gives 100 and 200. Adding 3 and 2 cells of 10
        // gives 130 and 220.
        Assert.Equal(new[] { 100.0, 130, 200, 220 }, new[] { map.Extents.MinX, map.Extents.MaxX, map.Extents.MinY, map.Extents.MaxY });
        Bitmap bitmap = Assert.IsType<MapRasterLayer>(Assert.Single(map.Layers)).Bitmap;
        // The no-data cell at column 2 of the top row is never painted, so its pixel stays
        // transparent.
        Assert.Equal(0, bitmap.GetPixel(2, 0).A);
        // The lowest and highest cells must get different colours.
        Assert.NotEqual(bitmap.GetPixel(0, 0), bitmap.GetPixel(2, 1));
    }

    [Fact]
    public void LoadOutletShowsTheOutlet()
    {
        FeatureSet outlet = new FeatureSet();
        outlet.AddFeature(new Point(5, 6, 7));
        // Deleted first because SaveAs with overwrite false throws when the file exists.
        File.Delete("E:\\WaterShedModel\\HydroLiDAR\\Data\\ironw.shp");
        outlet.SaveAs("E:\\WaterShedModel\\HydroLiDAR\\Data\\ironw.shp", false);
        Click("Load Outlet");
        Assert.Equal(new[] { 5.0, 6, 7 }, plugin.Outlet.Features.Select(f => f.Coordinates[0]).Select(c => new[] { c.X, c.Y, c.Z }).Single());
        Assert.Same(plugin.Outlet, Assert.Single(map.Layers));
    }

    [Fact]
    public void LoadLidarPointsShowsThePointsAndZoomsToThem()
    {
        LoadLidarPoints();
        Assert.Equal(30, plugin.LidarFeatureSet.Features.Count);
        Assert.Equal(13, plugin.LidarFeatureSet.Features[29].Coordinates[0].Z);
        Assert.Same(plugin.LidarFeatureSet, Assert.Single(map.Layers));
        // The grid's corners: X from 100 to 150, Y from 0 to 40.
        Assert.Equal(new[] { 100.0, 150, 0, 40 }, new[] { map.Extents.MinX, map.Extents.MaxX, map.Extents.MinY, map.Extents.MaxY });
    }

    [Fact]
    public void GetHigherPointsLinksEachNodeDownhillTheSameWayTwiceAndDrawsTheGraph()
    {
        LoadLidarPoints();
        Click("Get Higher Points");
        Node[] linked = plugin.Nodes.Where(n => n.DownNode != null).ToArray();
        Assert.NotEmpty(linked);
        Assert.All(linked, n => Assert.True(n.DownNode.Z < n.Z));
        Assert.All(plugin.HigherNode.Features, f => Assert.Contains(plugin.Nodes, n => n.X == f.Coordinates[0].X && n.Y == f.Coordinates[0].Y && n.Z == f.Coordinates[0].Z));
        Assert.Contains(plugin.HigherNode, map.Layers);
        // Records each node's downhill neighbour as X and Y, so a second run can be compared link
        // by link.
        Func<double[][]> links = () => plugin.Nodes.Select(n => n.DownNode == null ? null : new[] { n.DownNode.X, n.DownNode.Y }).ToArray();
        double[][] first = links();
        Click("Get Higher Points");
        Assert.Equal(first, links());

        Bitmap bitmap = new Bitmap(400, 400);
        map.DrawToBitmap(bitmap, new Rectangle(0, 0, 400, 400));
        System.Drawing.Point pixel = map.ProjToPixel(new MapWindow.Geometries.Coordinate(linked[0].X, linked[0].Y));
        // Some green pixel must lie within 4 pixels of the first linked node's projected position.
        Assert.Contains(Enumerable.Range(-4, 9).SelectMany(dx => Enumerable.Range(-4, 9).Select(dy => bitmap.GetPixel(pixel.X + dx, pixel.Y + dy))),
            c => c.ToArgb() == Color.Green.ToArgb());
    }

    [Fact]
    public void GetStreamFlowShowsTheLinksAndZoomsToTheLinkedPoints()
    {
        LoadLidarPoints();
        Click("Get Higher Points");
        Click("Get Stream Flow");
        Assert.Equal(plugin.Nodes.Count(n => n.DownNode != null), plugin.LineNode.Features.Count);
        Assert.Contains(plugin.LineNode, map.Layers);
        // After the links are drawn, the view zooms to the envelope of the higher-point set.
        Assert.Equal(plugin.HigherNode.Envelope, map.Extents);
    }

    [Fact]
    public void DeactivateRemovesBothMenus()
    {
        // Two menus after Initialize alone.
        Assert.Equal(2, menu.Items.Count);
        ((IExtension)plugin).Deactivate();
        Assert.Empty(menu.Items);
    }
}
