/*
 * Adds two menus to the map window. The first converts LAS point clouds into point layers,
 * shapefiles or a mean-elevation grid. The second loads a grid, an outlet layer and a point layer,
 * then links the points into flow lines. Points become Node objects, held both in the Nodes array
 * and in a two-dimensional KD tree keyed on X and Y, and ProcessNode climbs through that tree
 * giving higher neighbors a DownNode. The links are saved as line and point features, and they are
 * also drawn on every map repaint once DrawPattern is 2. Nodes, _tree and the feature sets are
 * fields shared by all handlers, so results depend on which items were clicked and in what order.
 */
using MapWindow;
using MapWindow.Analysis.Topology.KDTree;
using MapWindow.Components;
using MapWindow.Data;
using MapWindow.Drawing;
using MapWindow.Geometries;
using MapWindow.Map;
using MapWindow.Plugins;
using LidarReader;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using Point = MapWindow.Geometries.Point;

namespace HydrographicFeaturesExtract
{
    /// <summary>
    /// Hydrography Inherits from the Extension class so that we don't have to implement IExtension directly.
    /// The MapWindowPlugin attribute gives basic plugin information:
    /// UniqueName specifies how MapWindow distinguishes plugins and cannot be changed.
    /// The Author and Version properties can all be changed to whatever you like.
    /// </summary>
    [MapWindowPlugin("HydroFeatureExtract", Author = "Example Author", UniqueName = "HydroFeatureExtract", Version = "1.0")]
    public class Hydrography : MapWindow.Plugins.Extension, IMapPlugin
    {
        public Raster GridFile = new Raster();
        public FeatureSet LidarFeatureSet = new FeatureSet();
        public FeatureSet CompressedLidarPoint = new FeatureSet();
        public Raster DemRaster = new Raster();
        public FeatureSet Outlet = new FeatureSet();
        /// <summary>
        /// Filled by ReadLasFile or BuildKDTree, each of which replaces the array. ToDrawGraph
        /// reads it on every repaint and returns early while it is null or empty.
        /// </summary>
        public Node[] Nodes;
        public int nNodes = 8000;
        /// <summary>
        /// Selects what ToDrawGraph draws: 2 draws the node links, while 0, 1 and any other value
        /// draw nothing. menuItem9_Click sets it to 2.
        /// </summary>
        public int DrawPattern = 0; 
        /// <summary>
        /// HigherNode and LineNode only ever have features added, so repeated clicks of Get Higher
        /// Points keep appending to what earlier clicks produced.
        /// </summary>
        public FeatureSet HigherNode = new FeatureSet(FeatureTypes.Point);
        public FeatureSet LineNode = new FeatureSet(FeatureTypes.Line);
        public Coordinate CurrentNode = new Coordinate();
        /// <summary>
        /// Keys are {X, Y} arrays and the values are Node objects. ReadLasFile inserts into
        /// whatever tree is already here, while BuildKDTree first replaces it with an empty one.
        /// </summary>
        public KDTree _tree = new KDTree(2);
        // Menuitem.
        private ToolStripMenuItem menuItem1;
        private ToolStripMenuItem menuItem2;
        // The map window that gets passed to us in the Initialize.
        private IMapPluginArgs _mapWin;

        #region IMapPlugin Members
       
        /// <summary>
        /// Builds both menus and ties each item to a handler. The Paint subscription is what lets
        /// ToDrawGraph redraw the flow links each time the map repaints.
        /// </summary>
        void IMapPlugin.Initialize(IMapPluginArgs args) // create LiDAR Data Provider Lists
        {
            _mapWin = args;
            menuItem1 = new ToolStripMenuItem("LiDAR Data Provider");
            ToolStripMenuItem LidarReader = new ToolStripMenuItem("Load LAS Data");
            ToolStripMenuItem LasThining = new ToolStripMenuItem("LAS Thinning");
            ToolStripMenuItem LAS2DEM = new ToolStripMenuItem("LAS2DEM");
            ToolStripMenuItem LAS2SHP = new ToolStripMenuItem("LAS2SHP");
            menuItem1.DropDownItems.Add(LidarReader);
            menuItem1.DropDownItems.Add(LasThining);
            menuItem1.DropDownItems.Add(LAS2DEM);
            menuItem1.DropDownItems.Add(LAS2SHP);
            _mapWin.MainMenu.Items.Add(menuItem1);
            LidarReader.Click += new EventHandler(this.menuItem2_Click);
            LasThining.Click += new EventHandler(this.menuItem3_Click);
            LAS2DEM.Click += new EventHandler(this.menuItem4_Click);
            LAS2SHP.Click += new EventHandler(this.menuItem5_Click);

         // Build Watershed Hydrography Lists
            ToolStripMenuItem WatershedHydrography = menuItem2 = new ToolStripMenuItem("WaterShedHydrography");
            ToolStripMenuItem LoadDEM = new ToolStripMenuItem("Load DEM");
            ToolStripMenuItem LoadOutlet = new ToolStripMenuItem("Load Outlet");
            ToolStripMenuItem LoadLiDAR = new ToolStripMenuItem("Load LiDAR Points");
            ToolStripMenuItem GetHigherPoints = new ToolStripMenuItem("Get Higher Points");
            ToolStripMenuItem GetstreamFlow = new ToolStripMenuItem("Get Stream Flow");
            WatershedHydrography.DropDownItems.Add(LoadDEM);
            WatershedHydrography.DropDownItems.Add(LoadOutlet);
            WatershedHydrography.DropDownItems.Add(LoadLiDAR);
            WatershedHydrography.DropDownItems.Add(GetHigherPoints);
            WatershedHydrography.DropDownItems.Add(GetstreamFlow);
           _mapWin.MainMenu.Items.Add(WatershedHydrography);
            LoadDEM.Click += new EventHandler(this.menuItem6_Click);
            LoadOutlet.Click += new EventHandler(this.menuItem7_Click);
            LoadLiDAR.Click += new EventHandler(this.menuItem8_Click);
            GetHigherPoints.Click += new EventHandler(this.menuItem9_Click);
            GetstreamFlow.Click += new EventHandler(this.menuItem10_Click);
            _mapWin.Map.Paint += new PaintEventHandler(this.ToDrawGraph);
        }
       
        // drop down lists for different functions
        private void menuItem2_Click(object sender, EventArgs e)
        {
              // ReadLasFile returns false when the dialog is cancelled, and then no layer is added.
              if (ReadLasFile())
                  _mapWin.Map.Layers.Add(LidarFeatureSet);         
        }

        /// <summary>
        /// Reads the fixed text point file and adds only the averaged points as a layer. The
        /// full-resolution points also go into LidarFeatureSet, but they are not added to the map
        /// here.
        /// </summary>
        private void menuItem3_Click(object sender, EventArgs e)
        {
            ReadXYZFile();
            _mapWin.Map.Layers.Add(CompressedLidarPoint);
        }

        /// <summary>
        /// Asks for a LAS file and turns it into a grid; nothing happens when the dialog is
        /// cancelled.
        /// </summary>
        private void menuItem4_Click(object sender, EventArgs e)
        {
            OpenFileDialog Open = new OpenFileDialog();
            Open.Filter = "LAS|*.las";
            if (Open.ShowDialog() != DialogResult.OK) return;
            LAS2DEM(Open.FileName);
        }
        /// <summary>
        /// Asks for a LAS file and converts it to a shapefile; nothing happens when the dialog is
        /// cancelled.
        /// </summary>
        private void menuItem5_Click(object sender, EventArgs e)
        {
            OpenFileDialog Open = new OpenFileDialog();
            Open.Filter = "LAS|*.las";
            if (Open.ShowDialog() != DialogResult.OK) return;
            LAS2SHP(Open.FileName);
        }
        /// <summary>
        /// Opens a fixed grid, shows it with shaded relief and a color scheme, and zooms the map to
        /// the grid's bounds.
        /// </summary>
        private void menuItem6_Click(object sender,EventArgs e)
        {   
           DemRaster.Open("E:\\WaterShedModel\\HydroLiDAR\\Data\\iron.bgd");
           IMapRasterLayer rLayer = _mapWin.Map.Layers.Add(DemRaster);
           rLayer.Symbolizer.ShadedRelief.IsUsed = true;
           rLayer.Symbolizer.ShadedRelief.ElevationFactor = 1F;
           rLayer.Symbolizer.Scheme.ApplyScheme(ColorSchemes.DeadSea, DemRaster);
           rLayer.WriteBitmap();
           _mapWin.Map.Extents = DemRaster.Bounds.Envelope;
        }

        private void menuItem7_Click(object sender, EventArgs e)
        {
            Outlet.Open("E:\\WaterShedModel\\HydroLiDAR\\Data\\ironw.shp");
            _mapWin.Map.Layers.Add(Outlet);
        }

        /// <summary>
        /// Opens a fixed point shapefile into LidarFeatureSet. Get Higher Points reads that set, so
        /// this item or Load LAS Data has to run first.
        /// </summary>
        private void menuItem8_Click(object sender, EventArgs e)
        {
            LidarFeatureSet.Open("E:\\WaterShedModel\\HydroLiDAR\\Data\\Lidar.shp");
            _mapWin.Map.Layers.Add(LidarFeatureSet);
            _mapWin.Map.Extents = LidarFeatureSet.Envelope;
        }
        private void menuItem9_Click(object sender, EventArgs e)
        {
            // Nodes and a new KD tree are filled from the loaded point layer.
            BuildKDTree(LidarFeatureSet);
            // ProcessNode starts from the second node, so at least two points must be loaded, or
            // indexing Nodes[1] throws an IndexOutOfRangeException.
            ProcessNode(Nodes[1]);
            DrawPattern = 2;
            Point CurrentPoint = new Point();
            // Each node that has a DownNode yields one two-point line, from the node to its
            // DownNode, written into LineNode. That layer is shown later by Get Stream Flow.
            for (int i = 0; i < Nodes.Length; i++)
            {
                if (Nodes[i].DownNode != null)
                {
                    Point[] points = new Point[2];
                    CurrentPoint.X = Nodes[i].X;
                    CurrentPoint.Y = Nodes[i].Y;
                    CurrentPoint.Z = Nodes[i].Z;
                    points[0] = new Point(Nodes[i].X, Nodes[i].Y, Nodes[i].Z);
                    points[1] = new Point(Nodes[i].DownNode.X, Nodes[i].DownNode.Y, Nodes[i].DownNode.Z);

                    LineString ls = new LineString(points);
                    LineNode.AddFeature(ls);
                    // A point is added for every node that has a DownNode.
                    HigherNode.AddFeature(CurrentPoint);
                }
            }
            _mapWin.Map.Layers.Add(HigherNode);
        }

        /// <summary>
        /// Shows the lines built by Get Higher Points and zooms to the point layer. Before that
        /// item is clicked, both sets are still empty.
        /// </summary>
        private void menuItem10_Click(object sender, EventArgs e)
        {
            _mapWin.Map.Layers.Add(LineNode);
            _mapWin.Map.Extents = HigherNode.Envelope;
        }

        /// <summary>
        /// Runs on every map paint, so the links follow pans and zooms without being rebuilt.
        /// </summary>
        private void ToDrawGraph(object sender, PaintEventArgs e)
        {
            
            if (Nodes == null || Nodes.Length == 0) return;
            switch (DrawPattern)
            {
                case 1:
                    break;
                case 2:
                    for (int i = 0; i < Nodes.Length; i++)
                    {
                        if (Nodes[i].DownNode != null)
                            DrawDelination(Nodes[i], Nodes[i].DownNode, e.Graphics);
                    }
                    break;
            }
        }
        /// <summary>
        /// Converts both nodes from map coordinates to pixels. It marks the upper node with a
        /// 10-pixel green square centered on it and draws a blue line to its DownNode.
        /// </summary>
        private void DrawDelination(Node CurrentNode, Node DownNode, Graphics g)
        {
            System.Drawing.Point CurPoint, DownPoint;
            CurPoint = _mapWin.Map.ProjToPixel(new Coordinate(CurrentNode.X, CurrentNode.Y));
            DownPoint = _mapWin.Map.ProjToPixel(new Coordinate(DownNode.X, DownNode.Y));
            g.FillRectangle(Brushes.Green, new Rectangle(CurPoint.X - 5, CurPoint.Y - 5, 10, 10));
            g.DrawLine(Pens.Blue, CurPoint, DownPoint);
        }


        /// <summary>
        /// An example of how to use D8 Computation
        /// </summary>
        private void D8Computaion(Raster GridFile)
        {
            // Shows a message box and returns.
            MessageBox.Show("This is the D8 Direction Algorithm");
        }
        # endregion
        #region IExtension Members
        void IExtension.Activate()
        {

        }
        /// <summary>
        /// Removes both top-level menus added in Initialize. Because of the Contains checks, a
        /// second call finds nothing and does nothing.
        /// </summary>
        void IExtension.Deactivate()
        {
            if (_mapWin.MainMenu.Items.Contains(menuItem1))
                _mapWin.MainMenu.Items.Remove(menuItem1);
            if (_mapWin.MainMenu.Items.Contains(menuItem2))
                _mapWin.MainMenu.Items.Remove(menuItem2);
        }
        #endregion

        /// <summary>
        /// Streams a text file of X Y Z lines. Every point goes into LidarFeatureSet, and each run
        /// of 100 consecutive points is reduced to one point at their mean position in
        /// CompressedLidarPoint.
        /// </summary>
        public void ReadXYZFile()
        {
            using StreamReader sr = new StreamReader("E:\\North_Slope_AK\\Lidar_ground_AK_State_Plane_Zone4_NAD_83\\5s-7e-26_grd.xyz");
            string sInput;
            double X, Y, Z;
            int CompressRate = 100;
            List<Point> CompressedPoint = new List<Point>();
            while ((sInput = sr.ReadLine()) != null)
            {
                string[] PointCoords = sInput.Split(' ');
                X = Convert.ToDouble(PointCoords[0]);
                Y = Convert.ToDouble(PointCoords[1]);
                Z = Convert.ToDouble(PointCoords[2]);
                Point CurrentPoint = new Point();
                CurrentPoint.X = X;
                CurrentPoint.Y = Y;
                CurrentPoint.Z = Z;
                CompressedPoint.Add(CurrentPoint);
         
               LidarFeatureSet.AddFeature(CurrentPoint);

                //ConpressPoint
                if (CompressedPoint.Count % CompressRate == 0 && CompressedPoint.Count != 0)
                {
                    Point SumPoint = new Point();
                    double SumX=0, SumY=0, SumZ=0;
                    for (int i = 0; i < CompressedPoint.Count; i++)
                    {
                        SumX += CompressedPoint[i].X;
                        SumY += CompressedPoint[i].Y;
                        SumZ += CompressedPoint[i].Z;
                    }
                    SumPoint.X = SumX / CompressedPoint.Count;
                    SumPoint.Y = SumY / CompressedPoint.Count;
                    SumPoint.Z = SumZ / CompressedPoint.Count;
                    
                    CompressedLidarPoint.AddFeature(SumPoint);
                    CompressedPoint.Clear();
                }           
            }
            MessageBox.Show("ok ");
        }
        /// <summary>
        /// Reads every point record of a LAS file into a new point set with fourteen attribute
        /// columns, then saves it as a shapefile chosen by the user.
        /// </summary>
        public void LAS2SHP(string FileName)
        {
           using Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
           BinaryReader reader = new BinaryReader(stream);
            LasHeader _lasHeader = new LasHeader();
            _lasHeader.Read(reader);
            // Each conversion fills a set of its own, so no earlier points or columns are written with it.
            FeatureSet LidarFeatureSet = new FeatureSet();
            // Records are read starting at PointDataOffset, so this seek has to come before the
            // first ReadPoint, however many bytes the header reader consumed.
            reader.BaseStream.Seek(_lasHeader.PointDataOffset, SeekOrigin.Begin);
            LidarFeatureSet.DataTable.Columns.Add(new Field("Id", FieldDataTypes.Integer)); 
            LidarFeatureSet.DataTable.Columns.Add(new Field("Blue", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("EdgeFlight", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("GPSTime", FieldDataTypes.Double));
            LidarFeatureSet.DataTable.Columns.Add(new Field("Green", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("Intensity", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("PtClass", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("Red", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("ReturnNum", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("ScanAngle", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("ScanDir", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("SourceID", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("TotalReturns", FieldDataTypes.Integer));
            LidarFeatureSet.DataTable.Columns.Add(new Field("UserData", FieldDataTypes.Integer));
            LidarFeatureSet.FillAttributes();

            for (int i = 0; i < _lasHeader.Count; i++)
            {
                LidarPoint _lasPoint = new LidarPoint();
                _lasPoint.ReadPoint(reader, _lasHeader);
                Point _point = new Point();
                _point.X = _lasPoint.X;
                _point.Y = _lasPoint.Y;
                _point.Z = _lasPoint.Z;
                IFeature feature = LidarFeatureSet.AddFeature(_point);
                // Id is the record's zero-based position in the file. All attributes are assigned
                // as strings except GPSTime, which is assigned as its double.
                feature.DataRow["Id"] = i.ToString();
                feature.DataRow["Blue"] = _lasPoint.Blue.ToString();
                feature.DataRow["EdgeFlight"] = _lasPoint.EdgeFlight.ToString();
                feature.DataRow["GPSTime"] = _lasPoint.GPSTime;
                feature.DataRow["Green"] = _lasPoint.Green.ToString();
                feature.DataRow["Intensity"] = _lasPoint.Intensity.ToString();
                feature.DataRow["PtClass"] = _lasPoint.PtClass.ToString();
                feature.DataRow["Red"] = _lasPoint.Red.ToString();
                feature.DataRow["ReturnNum"] = _lasPoint.ReturnNum.ToString();
                feature.DataRow["ScanAngle"] = _lasPoint.ScanAngle.ToString();
                feature.DataRow["ScanDir"] = _lasPoint.ScanDir.ToString();
                feature.DataRow["SourceID"] = _lasPoint.SourceID.ToString();
                feature.DataRow["TotalReturns"] = _lasPoint.TotalReturns.ToString();
                feature.DataRow["UserData"] = _lasPoint.UserData.ToString();
            }
           SaveFileDialog Save = new SaveFileDialog();
            Save.Filter = "SHP|*.shp";
            Save.Title = " Save to a shapefile";
            // When the save dialog is cancelled, the points are not written to disk.
            if (Save.ShowDialog() != DialogResult.OK) return;
           LidarFeatureSet.SaveAs(Save.FileName, false);
        }
        
        public void LAS2DEM(string FileName)
        {
            using Stream stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            BinaryReader reader = new BinaryReader(stream);
            LasHeader _lasHeader = new LasHeader();
            _lasHeader.Read(reader);
            reader.BaseStream.Seek(_lasHeader.PointDataOffset, SeekOrigin.Begin);
            // The cell size is the mean point spacing over the header's extent. Rows run down from
            // MaxY and columns right from MinX, so the grid covers the whole extent.
            double CellSize = Math.Sqrt((_lasHeader.MaxX - _lasHeader.MinX) * (_lasHeader.MaxY - _lasHeader.MinY) / _lasHeader.Count);
            // Example: for an extent of 100 by 50 with 5000 points, CellSize is sqrt(5000/5000) =
            // 1, giving 51 rows and 101 columns. The extra row and column hold points lying
            // exactly on MinY or MaxX, which compute to row 50 or column 100.
            int NumRows = (int)((_lasHeader.MaxY - _lasHeader.MinY) / CellSize) + 1;
            int NumColumns = (int)((_lasHeader.MaxX - _lasHeader.MinX) / CellSize) + 1;
            // The x passed is half a cell right of MinX. The y is half a cell above the bottom
            // edge of the lowest row, measured down from MaxY by NumRows cells.
            GridFile = new Raster(NumRows, NumColumns, CellSize, _lasHeader.MinX + CellSize / 2, _lasHeader.MaxY - (NumRows - 0.5) * CellSize, -9999);
            int[,] PointCount = new int[NumRows, NumColumns];
            for (int i = 0; i < _lasHeader.Count; i++)
            {
                LidarPoint _lasPoint = new LidarPoint();
                _lasPoint.ReadPoint(reader, _lasHeader);
                // Row grows as Y falls below MaxY, and Column grows as X rises above MinX. A point
                // outside the header's extent would give an index outside the arrays.
                int Row = (int)((_lasHeader.MaxY - _lasPoint.Y) / CellSize);
                int Column = (int)((_lasPoint.X - _lasHeader.MinX) / CellSize);
                GridFile.Value[Row, Column] += _lasPoint.Z;
                // PointCount records how many Z values were summed into each cell, so that the
                // second pass can divide the sums into means.
                PointCount[Row, Column]++;
            }
            // Each cell holds the mean Z of its points, and NoData where none falls.
            for (int Row = 0; Row < NumRows; Row++)
                for (int Column = 0; Column < NumColumns; Column++)
                    GridFile.Value[Row, Column] = PointCount[Row, Column] == 0 ? GridFile.NoDataValue : GridFile.Value[Row, Column] / PointCount[Row, Column];
            SaveFileDialog Save = new SaveFileDialog();
            Save.Filter = "BGD|*.bgd";
            Save.Title = " Save to a grid";
            if (Save.ShowDialog() != DialogResult.OK) return;
            GridFile.Save(Save.FileName);
        }
        /// <summary>
        /// Returns false only when the file dialog is cancelled. Otherwise every record becomes a
        /// point in LidarFeatureSet and a Node stored in both Nodes and _tree, with Nodes replaced
        /// but the tree and feature set appended to.
        /// </summary>
        public bool ReadLasFile()
        {
       
           OpenFileDialog openFile = new OpenFileDialog();
           if (openFile.ShowDialog() != DialogResult.OK) return false;
           using Stream stream = new FileStream(openFile.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
           BinaryReader reader = new BinaryReader(stream);
           LasHeader _lasHeader = new LasHeader();
           _lasHeader.Read(reader);  
            reader.BaseStream.Seek(_lasHeader.PointDataOffset, SeekOrigin.Begin);
            // The header's point count is cast to int to size the Nodes array.
            int NumPoints = (int)_lasHeader.Count;
            Nodes = new Node[NumPoints];   
            //   get  points
            for (int i = 0; i < _lasHeader.Count; i++)
            {
                LidarPoint _lasPoint = new LidarPoint();
                _lasPoint.ReadPoint(reader, _lasHeader);
                Point _point = new Point();
                _point.X = _lasPoint.X;
                _point.Y = _lasPoint.Y;
                _point.Z = _lasPoint.Z;
                LidarFeatureSet.AddFeature(_point);

                Nodes[i] = new Node();
                Nodes[i].X = _point.X;
                Nodes[i].Y = _point.Y;
                Nodes[i].Z = _point.Z;
                double[] NodePosition = new double[] { Nodes[i].X, Nodes[i].Y };
                // The key uses only X and Y; Z stays on the Node, where ProcessNode uses it for
                // the slope tests.
                _tree.Insert(NodePosition, Nodes[i]);
            }
            return true;
        }
        /// <summary>
        /// Replaces Nodes and _tree with one Node per feature. Each Node takes its X, Y and Z from
        /// the feature's first coordinate.
        /// </summary>
        private void BuildKDTree(FeatureSet fs)
        {
            int NumPoints = fs.Features.Count();
            Nodes = new Node[NumPoints];
            _tree = new KDTree(2);
            for (int i = 0; i < NumPoints; i++)
            {
                Nodes[i] = new Node();
                Nodes[i].X = fs.Features.ElementAt(i).Coordinates[0].X;
                Nodes[i].Y = fs.Features.ElementAt(i).Coordinates[0].Y;
                Nodes[i].Z = fs.Features.ElementAt(i).Coordinates[0].Z;
                double[] NodePosition = new double[] { Nodes[i].X, Nodes[i].Y };
                _tree.Insert(NodePosition, Nodes[i]);
            }
        }
        
        /// <summary>
        /// Links higher neighbors to the given node and climbs upward from it. The search uses the
        /// KD tree filled by BuildKDTree or ReadLasFile, and it changes the DownNode and Visited
        /// fields of the shared Node objects.
        /// </summary>
        private void ProcessNode(Node CurrentNode)
        {
            double SlopCur;
            double[] points = new double[2] { CurrentNode.X, CurrentNode.Y };
            int n = 20;
            // If the query returns the current node itself, its Z is not above its own, so only
            // strictly higher neighbors are handled.
            object[] result = _tree.Nearest(points, n);
            for (int i = 0; i < n; i++)
            {
                Node DownNode = (Node)result[i];
                if (DownNode.Z > CurrentNode.Z)
                {
                    double SlopDown = DownNode.Slope();
                    SlopCur = DownNode.GetSlope(CurrentNode);
                    // Example: a neighbor 5 units away and 10 higher gives a SlopCur of 2. If its
                    // existing DownNode yields 1.5, or it has none and Slope returns 0, the
                    // current node becomes its DownNode, so each node keeps the steepest downward
                    // link found so far.
                    if (SlopCur > SlopDown)
                    {
                        DownNode.DownNode = CurrentNode;
                    }
                    // The recursion moves only to strictly higher neighbors, so it always ends.
                    // Visited is set only after a node's loop finishes, so a node still in
                    // progress can be entered again from a higher one.
                    if (!DownNode.Visited)
                        ProcessNode(DownNode);
                }
            }
            CurrentNode.Visited = true;
        }
    }

    /// <summary>
    /// A point with an elevation and an optional link to the node it drains to. Slope gives the
    /// gradient of the existing link, or 0 when there is none.
    /// </summary>
    public class Node
    {
        public double X;
        public double Y;
        public double Z;
        public Node DownNode;
        public bool Visited;
        public double Slope()
        {
            if (DownNode == null) return 0;
            return GetSlope(DownNode);
        }
        /// <summary>
        /// Returns the drop from this node to the given one divided by their horizontal distance,
        /// positive when this node is higher. For example, going from Z 12 to Z 2 over a 3-4 offset
        /// gives 10/5 = 2. Nodes with equal X and Y have a zero distance, which gives an infinite
        /// or NaN double.
        /// </summary>
        public double GetSlope(Node DownNode)
        {
           
            double x = X - DownNode.X;
            double y = Y - DownNode.Y;
            double Dist = Math.Sqrt(x * x + y * y);
            return (Z - DownNode.Z) / Dist;

        }
        
    }
    /// <summary>
    /// Holds a cell ID and a row and column position. ContaintedNodes returns 0 whatever these
    /// fields hold.
    /// </summary>
    public class Zone
    {
        public int ID;
        public int Column;
        public int Row;
        public int ContaintedNodes()
        {
            return 0;
        }

    }
}
