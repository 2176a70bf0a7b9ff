using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents.Script.Commands
{
    /// <summary>
    /// Default GD&amp;T generator
    /// </summary>
    public class GdtImageGeneratorDefault
    {
        /// <summary>
        /// This is the padding added around the GD&amp;T bounding rectangles
        /// </summary>
        private const float Margin = 0.001f;

        private readonly IList<Primitives.Primitives> primitivesList = new List<Primitives.Primitives>();
        private readonly float[] mat = new float[16];

        /// <summary>
        /// This is the world space position of the 2D GD&amp;T image
        /// </summary>
        private Vector3d position = new Vector3d();

        /// <summary>
        /// This is the GD&amp;T plane normal and should be perpendicular to the bitmap
        /// </summary>
        private readonly Vector3d planeNormal = new Vector3d();

        /// <summary>
        /// This is the vector that points "up" in the GD&amp;T image
        /// </summary>
        private Vector3d upVector = new Vector3d();

        private readonly IList<Coords3f> gdtVertices = new List<Coords3f>();
        private readonly IList<GdtLine> gdtLines = new List<GdtLine>();
        private readonly IList<GdtGroup> gdtGroups = new List<GdtGroup>();
        private readonly IList<GdtIndex> gdtIndexList = new List<GdtIndex>();

        /// <summary>
        /// This is the histogram used to find the clusters of GD&amp;T symbols
        /// </summary>
        private GdtHistogram hist;

        //
        // this is the part of the class where we do a bunch of work to find the area the GD&T occupies on the model
        // we want to trim dead space wherever possible
        //
        // the first thing we do is group lines that are connected to one another.  each group represents 1 or more GD&T symbols
        // each group is assigned a color and is colored into the bitmap when it's created
        //
        // once we have groups, we look for a large concentration of group collections which we assume is the main area that the
        // GD&T symbols occupy.  we remove GD&T symbol group collections that are determined to be too far away
        //
        // note that we are dropping 1 dimension of data from the model in order to sort our collections out because we know that the
        // code will be running against flat planes.  we could attempt to do this while honoring the third dimension's data, but it's
        // not clear if such a task would be worthwhile.  for instance, we wouldn't be able to determine the closest cluster if we 
        // maintained 3D data.  is that really the definition of closest then?  because you could have a cluster move closer to the viewplane by simply rotating
        // the model of the same distance.  we want a usable definition of closeness.  
        //
        // next we turn to the histogram class and gather up all of the GD&T symbol groups we kept throughout the code.  then we add them to
        // our histogram and bin them in evenly sized bins designed to make fine grain determination of cluster location and area performed
        // efficiently
        // 
        // once all the data is gathered in the histogram class, we sort out clusters that are too small or too far away.  this process uses 
        // multiple methods to accomplish the goal of choosing the best, most relevant cluster
        //

        /// <summary>
        /// This is the bottom left of the chosen GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f bottom0;

        /// <summary>
        /// This is the bottom right of the chosen GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f right0;

        /// <summary>
        /// This is the top right of the chosen GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f top0;

        /// <summary>
        /// This is the top left of the chosen GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f left0;

        /// <summary>
        /// This is the bottom left of the entire GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f leftFull;

        /// <summary>
        /// This is the bottom right of the entire GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f rightFull;

        /// <summary>
        /// This is the top right of the entire GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f topFull;

        /// <summary>
        /// This is the top left of the entire GD&amp;T clusters bounding rectangle
        /// </summary>
        private Coords3f bottomFull;

        /// <summary>
        /// This is the camera position data
        /// </summary>
        private ICameraSettings theCameraSettings;

        /// <summary>
        /// This is the viewing direction vecotr
        /// </summary>
        private Vector3d dir;

        /// <summary>
        /// This is the up vector
        /// </summary>
        private Vector3d up;

        /// <summary>
        /// This is the x axis vector
        /// </summary>
        private Vector3d xAxis;

        /// <summary>
        /// This is the height in world units of the GD&amp;T picture we are generating
        /// </summary>
        private float textHeightInMeters;


        /// <summary>
        /// This is the part of the class which does a bunch of work with the histogram class in
        /// order to decide what clusters of GD&amp;T symbols are valid.  This was done because bounding boxes
        /// of part models could, and most times did, contain extra padded space that was not in the model, 
        /// and in fact would be entirely empty space.  To resolve this issue we artifically trim the model using
        /// our own heuristics in order to arrive at a GD&amp;T image that makes more relevant sense, and contains
        /// less dead, or empty space.  This means our GD&amp;T image will tend to center itself around the model
        /// much better
        /// </summary>
        private class GdtHistogramCluster
        {
            /// <summary>
            /// How large, in square pixels, is this cluster?
            /// </summary>
            public float Area;

            /// <summary>
            /// How large, in pixels, is the diagnol of this cluster
            /// </summary>
            public float Diagnol;

            /// <summary>
            /// How large, in square pixels, is this cluster?
            /// </summary>
            public float AreaReal;

            /// <summary>
            /// How large, in pixels, is the diagnol of this cluster
            /// </summary>
            public float DiagnolReal;

            /// <summary>
            /// How many values does this cluster contain?
            /// </summary>
            public uint Hits;

            /// <summary>
            /// This is the bin number of the cluster as integer, scaled by the histogram bins
            /// </summary>
            public int MinX = int.MaxValue;

            /// <summary>
            /// This is the bin number of the cluster as integer, scaled by the histogram bins
            /// </summary>
            public int MaxX = -int.MaxValue;

            /// <summary>
            /// This is the bin number of the cluster as integer, scaled by the histogram bins
            /// </summary>
            public int MinY = int.MaxValue;

            /// <summary>
            /// This is the bin number of the cluster as integer, scaled by the histogram bins
            /// </summary>
            public int MaxY = -int.MaxValue;

            /// <summary>
            /// This is the min x value of the cluster as a float
            /// </summary>
            public float MinXf = float.MaxValue;

            /// <summary>
            /// This is the max x value of the cluster as a float
            /// </summary>
            public float MaxXf = float.MinValue;

            /// <summary>
            /// This is the min y value of the cluster as a float
            /// </summary>
            public float MinYf = float.MaxValue;

            /// <summary>
            /// This is the max y value of the cluster as a float
            /// </summary>
            public float MaxYf = float.MinValue;

            /// <summary>
            /// This is the min x value of the cluster as a float
            /// </summary>
            public float MinXReal = float.MaxValue;

            /// <summary>
            /// This is the max x value of the cluster as a float
            /// </summary>
            public float MaxXReal = float.MinValue;

            /// <summary>
            /// This is the min y value of the cluster as a float
            /// </summary>
            public float MinYReal = float.MaxValue;

            /// <summary>
            /// This is the max y value of the cluster as a float
            /// </summary>
            public float MaxYReal = float.MinValue;
        }

        /// <summary>
        /// A 2D histogram with configurable buckets which evenly space the pixels from min x to max x
        /// and min y to max y vertically and horizontally by the same amounts.  Data is added to the
        /// histogram by calling the AddData() method which will add a hit count to the appropriate
        /// bin of the histogram
        /// </summary>
        private class GdtHistogram
        {
            /// <summary>
            /// This value is how much we multiply the input samples by so we will have enough bins so all values will fall
            /// in the histogram data.  Higher numbers incurr a performance penalty but higher resolution in min and max cumulative
            /// x and y values
            /// </summary>
            private const float BinScale = 1.0f;

            /// <summary>
            /// This is the length of one bin.  Larger bins mean faster but slightly fuzzier results
            /// </summary>
            private const float BinLength = 0.001f;

            /// <summary>
            /// minimum x value from param min
            /// </summary>
            private readonly float startX;

            /// <summary>
            /// minimum y value from param min
            /// </summary>
            private readonly float startY;

            /// <summary>
            /// max x value from param max
            /// </summary>
            private readonly float endX;

            /// <summary>
            /// max y value from param max
            /// </summary>
            private readonly float endY;

            /// <summary>
            /// max x - min x
            /// </summary>
            private readonly float deltaX;

            /// <summary>
            /// max y - min y
            /// </summary>
            private readonly float deltaY;

            /// <summary>
            /// number of x bins in histogram as opposed to y bins
            /// </summary>
            private readonly int xBinNum;

            /// <summary>
            /// number of y bins in histogram as opposed to x bins
            /// </summary>
            private readonly int yBinNum;

            /// <summary>
            /// histogram data
            /// </summary>
            private readonly uint[] data;

            /// <summary>
            /// This is the per bin minimum values
            /// </summary>
            private readonly Coords3f[] dataMin;

            /// <summary>
            /// This is the per bin maximum values
            /// </summary>
            private readonly Coords3f[] dataMax;

            /// <summary>
            /// This is the list of clusters that we find.  Note that we cannot store indicies because this list has variable length
            /// so we store the cluster objects
            /// </summary>
            public readonly IList<GdtHistogramCluster> ClusterList = new List<GdtHistogramCluster>();

            /// <summary>
            /// This structure creates evenly sized bins covering the range from min to max
            /// </summary>
            /// <param name="min"></param>
            /// <param name="max"></param>
            public GdtHistogram(Vector3d min, Vector3d max)
            {
                startX = (float) min.X;
                startY = (float) min.Y;
                endX = (float) max.X;
                endY = (float) max.Y;

                deltaX = endX - startX;
                deltaY = endY - startY;

                // One extra bin per axis so a point lying exactly on max still has a bin. For
                // example, deltaX 0.0105 with BinLength 0.001 gives ceil(10.5)+1 = 12 bins, and x
                // = max falls in bin 10. A zero-width range still gets one bin.
                xBinNum = (int) (Math.Ceiling(deltaX/BinLength)) + 1;
                yBinNum = (int) (Math.Ceiling(deltaY/BinLength)) + 1;
                data = new uint[xBinNum*yBinNum];
                dataMin = new Coords3f[xBinNum*yBinNum];
                dataMax = new Coords3f[xBinNum*yBinNum];
                binVisited = new bool[xBinNum*yBinNum];

                for (var i = 0; i < xBinNum*yBinNum; i++)
                {
                    data[i] = 0;
                    dataMin[i].x = float.MaxValue;
                    dataMin[i].y = float.MaxValue;
                    dataMin[i].z = float.MaxValue;
                    dataMax[i].x = float.MinValue;
                    dataMax[i].y = float.MinValue;
                    dataMax[i].z = float.MinValue;
                    binVisited[i] = false;
                }
            }

            public void AddData(double x, double y)
            {
                var xDelta = x - startX;
                var yDelta = y - startY;
                // BinScale is 1, so a bin is exactly BinLength wide. ClusterInfo and this method
                // must keep using the same BinLength*BinScale product or bin indices and float
                // bounds will disagree.
                var xIndex = (int) (Math.Floor(xDelta/(BinLength * BinScale)));
                // Flat bin index is row*xBinNum+column. A point below startX or startY would give
                // a negative index, so callers must pass points inside the min/max used to build
                // the histogram; CreateHistogramData does this by building the range from the same
                // vertices it adds.
                var yIndex = (int) (Math.Floor(yDelta/(BinLength * BinScale)))*xBinNum + xIndex;
                data[yIndex]++;

                if ((float) x < dataMin[yIndex].x)
                    dataMin[yIndex].x = (float) x;
                if ((float) x > dataMax[yIndex].x)
                    dataMax[yIndex].x = (float) x;
                if ((float) y < dataMin[yIndex].y)
                    dataMin[yIndex].y = (float) y;
                if ((float) y > dataMax[yIndex].y)
                    dataMax[yIndex].y = (float) y;
            }

            private void MergeClusters(GdtHistogramCluster cluster0, GdtHistogramCluster cluster1)
            {
                var newCluster = new GdtHistogramCluster
                {
                    MinX = cluster0.MinX,
                    MaxX = cluster0.MaxX,
                    MinY = cluster0.MinY,
                    MaxY = cluster0.MaxY,
                };

                if (cluster1.MinX < newCluster.MinX)
                    newCluster.MinX = cluster1.MinX;
                if (cluster1.MaxX > newCluster.MaxX)
                    newCluster.MaxX = cluster1.MaxX;
                if (cluster1.MinY < newCluster.MinY)
                    newCluster.MinY = cluster1.MinY;
                if (cluster1.MaxY > newCluster.MaxY)
                    newCluster.MaxY = cluster1.MaxY;
                ClusterInfo(newCluster);

                // The merged cluster is appended and both inputs removed, so list indices shift.
                // Callers must stop iterating after one merge, which is why the merge loops return
                // true straight away and are driven by a while loop.
                ClusterList.Add(newCluster);
                ClusterList.Remove(cluster0);
                ClusterList.Remove(cluster1);
            }

            /// <summary>
            /// This function defines the notion of two clusters being mergeable with another.  A cluster
            /// that reaches out beyond another cluster's bounding box will be considered to be able to
            /// be merged with that cluster.
            /// </summary>
            /// <param name="cluster0"></param>
            /// <param name="cluster1"></param>
            /// <returns></returns>
            private bool clustersIntersect(GdtHistogramCluster cluster0, GdtHistogramCluster cluster1)
            {
                // Bin rectangles that overlap or touch on their bounds both count as intersecting,
                // because the comparisons are inclusive.
                if (cluster1.MinX <= cluster0.MaxX && cluster1.MaxX >= cluster0.MinX && cluster1.MinY <= cluster0.MaxY &&
                    cluster1.MaxY >= cluster0.MinY)
                {
                    return true;
                }
                return false;
            }


            /// <summary>
            /// This function call so one cluster from the set of clusters we have defined as being able
            /// to merge together with another cluster.  What we're trying to do in this function is
            /// work on clusters that have a very close relationship with one another in order to 
            /// mesh clusters that are related together
            /// </summary>
            /// <returns></returns>
            public bool MergeIntersectingClusters()
            {
                // Each call merges at most one pair and returns true. CreateHistogramData repeats
                // it until no pair intersects. With n clusters this is at most n-1 merges, each
                // costing an O(n²) scan.
                for (var j = 0; j < ClusterList.Count; j++)
                {
                    var cluster0 = ClusterList[j];
                    for (var i = 0; i < ClusterList.Count; i++)
                    {
                        if (i != j)
                        {
                            var cluster1 = ClusterList[i];
                            if (clustersIntersect(cluster0, cluster1))
                            {
                                MergeClusters(cluster0, cluster1);
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Length of the vector v with x,y,z properties
            /// </summary>
            /// <param name="v0"></param>
            /// <param name="v1"></param>
            /// <returns></returns>
            private float length(Coords3f v0, Coords3f v1)
            {
                var xDelta = v1.x - v0.x;
                var yDelta = v1.y - v0.y;
                var zDelta = v1.z - v0.z;
                var length = (float) Math.Sqrt(xDelta*xDelta + yDelta*yDelta + zDelta*zDelta);
                return length;
            }

            /// <summary>
            /// This function calculates the distance between 2 clusters based on the internal
            /// floating point values of the clusters closest to one another
            /// if the clusters intersect, it returns -1
            /// </summary>
            /// <param name="cluster0"></param>
            /// <param name="cluster1"></param>
            /// <returns>the distance relationship between the 2 clusters</returns>
            private float ClusterDistance(GdtHistogramCluster cluster0, GdtHistogramCluster cluster1)
            {
                var v0 = new Coords3f(0, 0, 0);
                var v1 = new Coords3f(0, 0, 0);

                // Cases 0 to 3 are the diagonal quadrants, measured corner to corner. Cases 4 to 7
                // cover clusters that are separated on one axis only, and measure the gap along
                // that axis with the other coordinate left at zero. For example, cluster1 to the
                // left with MaxXf 0.01 and cluster0 with MinXf 0.015 gives 0.005.
                if (cluster1.MaxX < cluster0.MinX && cluster1.MinY > cluster0.MaxY)
                {
                    // case 0
                    v1.x = cluster1.MaxXf;
                    v1.y = cluster1.MinYf;
                    v0.x = cluster0.MinXf;
                    v0.y = cluster0.MaxYf;
                    return length(v0, v1);
                }
                if (cluster1.MinX > cluster0.MaxX && cluster1.MinY > cluster0.MaxY)
                {
                    // case 1
                    v1.x = cluster1.MinXf;
                    v1.y = cluster1.MinYf;
                    v0.x = cluster0.MaxXf;
                    v0.y = cluster0.MaxYf;
                    return length(v0, v1);
                }
                if (cluster1.MaxX < cluster0.MinX && cluster1.MaxY < cluster0.MinY)
                {
                    // case 2
                    v1.x = cluster1.MaxXf;
                    v1.y = cluster1.MaxYf;
                    v0.x = cluster0.MinXf;
                    v0.y = cluster0.MinYf;
                    return length(v0, v1);
                }
                if (cluster1.MinX > cluster0.MaxX && cluster1.MaxY < cluster0.MinY)
                {
                    // case 3
                    v1.x = cluster1.MinXf;
                    v1.y = cluster1.MaxYf;
                    v0.x = cluster0.MaxXf;
                    v0.y = cluster0.MinYf;
                    return length(v0, v1);
                }
                if (cluster1.MaxX < cluster0.MinX)
                {
                    // case 4
                    v1.x = cluster1.MaxXf;
                    v0.x = cluster0.MinXf;
                    return length(v0, v1);
                }
                if (cluster1.MinX > cluster0.MaxX)
                {
                    // case 5
                    v1.x = cluster1.MinXf;
                    v0.x = cluster0.MaxXf;
                    return length(v0, v1);
                }
                if (cluster1.MinY > cluster0.MaxY)
                {
                    // case 6
                    v1.y = cluster1.MinYf;
                    v0.y = cluster0.MaxYf;
                    return length(v0, v1);
                }
                if (cluster1.MaxY < cluster0.MinY)
                {
                    // case 7
                    v1.y = cluster1.MaxYf;
                    v0.y = cluster0.MinYf;
                    return length(v0, v1);
                }

                // Overlapping bin ranges on both axes return -1, so callers test dist > -1 and
                // dist > 0 to skip overlapping pairs.
                return -1.0f;
            }

            /// <summary>
            /// This function assumes all other clustering methods are finished, and just barrels ahead merging
            /// whatever clusters remain.  It is used as a final fail-safe in case other methods fail
            /// </summary>
            public void MergeRemainingClusters()
            {
                // This always leaves at most one cluster, which DefineClipRectangle relies on to
                // get a single crop rectangle. An empty list stays empty.
                while (ClusterList.Count > 1)
                    MergeClusters(ClusterList[0], ClusterList[1]);
            }

            /// <summary>
            /// This function takes the largest cluster and basically checks the distance of all smaller clusters
            /// to that largest cluster to throw out any clusters that are either a couple diagnol lengths of the
            /// large cluster away
            /// </summary>
            public void RemoveDistantSmallAreaClusters()
            {
                // find the cluster with largest diagnol
                var maxSize = float.MinValue;
                // maxCluster stays null when the list is empty. The loop below then never runs, so
                // the null is never passed on.
                GdtHistogramCluster maxCluster = null;
                for (var i=0; i<ClusterList.Count;i++)
                {
                    var cluster = ClusterList[i];
                    if (cluster.DiagnolReal > maxSize)
                    {
                        maxSize = cluster.DiagnolReal;
                        maxCluster = cluster;
                    }
                }

                // distance all clusters from max cluster, and throw out clusters too far away
                for (var i = 0; i < ClusterList.Count; i++)
                {
                    var cluster = ClusterList[i];
                    if (cluster == maxCluster)
                        continue;

                    var dist = ClusterDistance(cluster, maxCluster);
                    var relativeDist = dist/maxSize;
                    // A cluster is dropped when its gap is more than twice the largest diagonal.
                    // For example, with a diagonal of 0.01, a cluster 0.025 away is removed and
                    // one 0.015 away is kept. Overlapping clusters return -1 and are always kept.
                    if (relativeDist > 2.0f && dist > 0)
                    {
                        // The index steps back after a removal so the element that moves into slot
                        // i is still checked. This pass runs only once, after the merge loops.
                        ClusterList.Remove(cluster);
                        i--;
                    }
                }
            }

            /// <summary>
            /// This function identifies any clusters that have a very low hit count.  It attempts to find a suitable
            /// range that makes sense for finding clusters to compare which are similar.
            /// Then it attempts to throw out any low population clusters that are not very close to high
            /// population clusters.
            /// The reasoning there is that we want to assume only the data near the main bulk of GD&amp;T symbols is the real
            /// group of GD&amp;T symbols, but occasionally, a few GD&amp;T symbols are so far away, they don't belong to
            /// the main GD&amp;T symbol cluster, and we are simply filtering them out so they don't become part of
            /// the GD&amp;T image.
            /// This should really just never happen, but it has been observed on extreme outlier sample cases
            /// </summary>
            public bool EliminateLowHitCountClusters()
            {
                IList<GdtHistogramCluster> remainingClusters = new List<GdtHistogramCluster>();
                IList<GdtHistogramCluster> removedClusters = new List<GdtHistogramCluster>();

                // first, find the set of histogram clusters
                var minCount = uint.MaxValue;
                var maxCount = (uint) 0;
                for (var k = 0; k < ClusterList.Count; k++)
                {
                    var cluster = ClusterList[k];
                    if (cluster.Hits < minCount)
                        minCount = cluster.Hits;
                    if (cluster.Hits > maxCount)
                        maxCount = cluster.Hits;
                }

                // if the max count is small we won't do extra work to qualify this set of clusters
                // remeber that the operation we are about to perform will remove some clusters we found in the color coded clustering
                if (maxCount > 10)
                {
                    for (var k = 0; k < ClusterList.Count; k++)
                    {
                        var cluster = ClusterList[k];
                        // Hits is uint, so Hits - minCount cannot go negative and Abs has no
                        // effect. A cluster is placed in the removed set when it has more than 10
                        // hits above the minimum, which makes that set the high-population
                        // clusters.
                        if (Math.Abs(cluster.Hits - minCount) > 10)
                            removedClusters.Add(cluster);
                        else
                            remainingClusters.Add(cluster);
                    }

                    if (remainingClusters.Any() && removedClusters.Any())
                    {
                        for (var i = 0; i < remainingClusters.Count; i++)
                        {
                            var remainingCluster = remainingClusters[i];
                            var removeCluster = false;
                            for (var j = 0; j < removedClusters.Count; j++)
                            {
                                var removedCluster = removedClusters[j];
                                var dist = ClusterDistance(remainingCluster, removedCluster);
                                // A low-hit cluster is kept only if it lies within 0.006 of some
                                // high-hit cluster. Clusters that overlap it return -1 and do not
                                // count as near.
                                if (dist > -1.0f && dist < 0.006f)
                                {
                                    removeCluster = true;
                                    break;
                                }
                            }
                            if (!removeCluster)
                                ClusterList.Remove(remainingCluster);
                        }
                    }
                }

                // This always returns false, so the while loop in CreateHistogramData runs it
                // exactly once.
                return false;
            }

            /// <summary>
            /// This function calls other closeness methods and does the work elsewhere
            /// </summary>
            /// <returns></returns>
            public bool MergeCloseClusters()
            {
                for (var j = 0; j < ClusterList.Count; j++)
                {
                    var cluster0 = ClusterList[j];
                    for (var i = 0; i < ClusterList.Count; i++)
                    {
                        if (i != j)
                        {
                            var cluster1 = ClusterList[i];
                            var dist = ClusterDistance(cluster0, cluster1);
                            // 0.006 is in vertex units after scaling and moving to the origin. At
                            // BitmapConstantScale 5525 that is about 33 output pixels.
                            if (dist > -1.0f && dist < 0.006f)
                            {
                                MergeClusters(cluster0, cluster1);
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// This function takes a struct that tells it the bounds of the cluster, and from that
            /// definition, calculates important details including starting index values, area, diagnol
            /// length, hit counts, and more
            /// </summary>
            /// <param name="cluster"></param>
            private void ClusterInfo(GdtHistogramCluster cluster)
            {
                var minX = cluster.MinX;
                var maxX = cluster.MaxX;
                var minY = cluster.MinY;
                var maxY = cluster.MaxY;
                var deltaX = maxX - minX + 1;
                var deltaY = maxY - minY + 1;

                var width = BinLength*BinScale*deltaX;
                var height = BinLength*BinScale*deltaY;
                // These float bounds are bin index times bin width with no startX offset added, so
                // they are only in the same frame as the vertices when startX and startY are zero.
                // ClusterDistance reads these values, not the Real ones.
                cluster.MinXf = minX*BinLength;
                cluster.MaxXf = cluster.MinXf + width;
                cluster.MinYf = minY*BinLength;
                cluster.MaxYf = cluster.MinYf + height;
                cluster.Area = width*height;
                cluster.Diagnol = (float) Math.Sqrt(width*width + height*height);
                // Hits is reset here because MergeClusters reuses this method on a freshly built
                // cluster, and hits are recounted from the bins inside the merged bounds.
                cluster.Hits = 0;

                for (var j = minY; j <= maxY; j++)
                {
                    // Every non-empty bin inside the rectangle counts, including bins from other
                    // clusters that fall inside the merged bounds. Real bounds come from per-bin
                    // min and max of the actual points, not from bin edges.
                    for (var i = minX; i <= maxX; i++)
                    {
                        var index = j*xBinNum + i;
                        if (data[index] > 0)
                        {
                            cluster.Hits += data[index];
                            if (dataMin[index].x < cluster.MinXReal)
                                cluster.MinXReal = dataMin[index].x;
                            if (dataMax[index].x > cluster.MaxXReal)
                                cluster.MaxXReal = dataMax[index].x;
                            if (dataMin[index].y < cluster.MinYReal)
                                cluster.MinYReal = dataMin[index].y;
                            if (dataMax[index].y > cluster.MaxYReal)
                                cluster.MaxYReal = dataMax[index].y;
                        }
                    }
                }

                // If no bin in the rectangle had data, the Real fields keep their MaxValue and
                // MinValue seeds and the width becomes a huge negative number.
                var realWidth = cluster.MaxXReal - cluster.MinXReal;
                var realHeight = cluster.MaxYReal - cluster.MinYReal;
                cluster.AreaReal = realWidth*realHeight;
                cluster.DiagnolReal = (float) Math.Sqrt(realWidth*realWidth + realHeight*realHeight);
            }

            /// <summary>
            /// This function calculates all cluster information
            /// </summary>
            public void CalcClusterInfo()
            {
                for (var i = 0; i < ClusterList.Count; i++)
                    ClusterInfo(ClusterList[i]);
            }


            /// <summary>
            /// This function verifies the index is valid
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <returns></returns>
            private bool IsValidIndex(int x, int y)
            {
                // first we verify the index is valid within in the bounds of this histogram
                if (x < 0)
                    return false;
                if (x > xBinNum - 1)
                    return false;
                if (y < 0)
                    return false;
                if (y > yBinNum - 1)
                    return false;
                return true;
            }

            /// <summary>
            /// This method is called to see if there is a cluster at a given neighbor index.  This method is called
            /// for every valid, unvisited index finding subsequent neighbors for each cluster discovered in FindClusters()
            /// method 
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="cluster"></param>
            private void FindClusterNeighbor(int x, int y, GdtHistogramCluster cluster)
            {
                // at this point we know a given neighbor is valid, so let's grab it's data value, and who knows?
                // maybe the neighbor is also part of the cluster in which case we can call FindCluster recursively
                // to get the neighbors neighbors, and so on until the entire cluster is discovered
                var i = y*xBinNum + x;
                // Each bin is marked visited before its neighbours are searched, so no bin is
                // entered twice. The recursion depth can still reach the number of occupied bins
                // in one cluster, which is bounded only by the histogram size.
                if (data[i] > 0 && !binVisited[i])
                    FindCluster(x, y, cluster);
            }

            /// <summary>
            /// This function is where clusters are discovered.  Clusters are bins that have non zero values in the histogram
            /// that are either directly adjacent horizonally, vertically, or diagnolly to a previously identified cluster bin
            /// When no new neighbor clusters are found for a cluster, the cluster is considered completed
            /// </summary>
            /// <param name="x"></param>
            /// <param name="y"></param>
            /// <param name="cluster"></param>
            private void FindCluster(int x, int y, GdtHistogramCluster cluster)
            {
                // first we calculate the x and y index
                // we also set the neighborhood bounds outside of the function because we will update these bounds every time
                // we find a new neighbor cluster
                var i = y*xBinNum + x;

                if (x < cluster.MinX)
                    cluster.MinX = x;
                if (x > cluster.MaxX)
                    cluster.MaxX = x;
                if (y < cluster.MinY)
                    cluster.MinY = y;
                if (y > cluster.MaxY)
                    cluster.MaxY = y;


                // let's mark this entry visited so if we ever reach it again, we will ignore it, and therefore save lots of work
                binVisited[i] = true;


                // certain neighbors are not valid, for instance, if the cluster is on the bounds of the histogram data on any type of
                // vertical, horizontal, or diagnol axis

                int nx, ny;


                // All eight neighbours are checked, so diagonally touching bins join the same
                // cluster.
                nx = x - 1;
                ny = y - 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x;
                ny = y - 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x + 1;
                ny = y - 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x - 1;
                ny = y;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x + 1;
                ny = y;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x - 1;
                ny = y + 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x;
                ny = y + 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);

                nx = x + 1;
                ny = y + 1;
                if (IsValidIndex(nx, ny))
                    FindClusterNeighbor(nx, ny, cluster);
            }

            /// <summary>
            /// This function is responsible for finding the clusters in the histogram data.  Clusters are considered a set of bins
            /// with values greater than 0 that are adjacent to other bins with data values greater than zero.  Clusters are created
            /// recursively, bin by bin starting at the first non zero bin value
            /// </summary>
            public void FindClusters()
            {
                // The scan runs row by row. A bin already claimed by an earlier flood fill is
                // skipped through binVisited, so every occupied bin ends up in exactly one
                // cluster.
                for (var y = 0; y < yBinNum; y++)
                    for (var x = 0; x < xBinNum; x++)
                    {
                        var index = y*xBinNum + x;
                        if (data[index] > 0 && !binVisited[index])
                        {
                            var cluster = new GdtHistogramCluster();
                            FindCluster(x, y, cluster);
                            ClusterList.Add(cluster);
                        }
                    }
            }

            /// <summary>
            /// This is where we tell valid bins to be analyzed for clustering on cell level.  Completed clusters are tagged
            /// so we don't calculate them more than once
            /// </summary>
            private readonly bool[] binVisited;
        }

        /// <summary>
        /// Encapsulates the ability to create an index into a list
        /// </summary>
        private class GdtIndex
        {
            /// <summary>
            /// Index of entry this class was created for
            /// </summary>
            public int Index;

            /// <summary>
            /// These are the lines that connect to this point
            /// </summary>
            public readonly IList<GdtLine> GdtLines = new List<GdtLine>();
        }

        private enum GdtNormalModelPlane
        {
            None = 0,
            XY = 1,
            ZX = 2,
            YZ = 3,
        }

        private enum GdtNormalModelPlaneUp
        {
            X_POS = 0,
            X_NEG = 1,
            Y_POS = 2,
            Y_NEG = 3,
            Z_POS = 4,
            Z_NEG = 5,
        }

        private GdtNormalModelPlane GetNormalModelPlane(Vector3d normal)
        {
            // Exact float comparison means only normals already snapped by ModelPlaneNormal map to
            // an axis plane. Any other normal yields None. A zero normal matches XY first.
            if (normal.X == 0 && normal.Y == 0) return GdtNormalModelPlane.XY;
            if (normal.Z == 0 && normal.X == 0) return GdtNormalModelPlane.ZX;
            if (normal.Y == 0 && normal.Z == 0) return GdtNormalModelPlane.YZ;

            return GdtNormalModelPlane.None;
        }

        /// <summary>
        /// This changes the shared matrix. Any caller that needs the previous transform must
        /// rebuild it afterwards.
        /// </summary>
        private double AngleWithUp(double x, double y, double z, ICameraSettings cameraSettings)
        {
            var result = new float[3];
            Identity();
            var tgt = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection, cameraSettings.TargetDistance);
            LookAt(
                (float) cameraSettings.Position.X,
                (float) cameraSettings.Position.Y,
                (float) cameraSettings.Position.Z,
                (float) tgt.X,
                (float) tgt.Y,
                (float) tgt.Z,
                (float) up.X,
                (float) up.Y,
                (float) up.Z);
            mat[12] = 0;
            mat[13] = 0;
            mat[14] = 0;
            MapVertex((float) x, (float) y, (float) z, result);
            // Both the axis and up are projected through the view rotation, without its
            // translation, and only x and y are kept. The result is the angle on screen between
            // the projected axis and the projected up vector.
            var pos = new Vector3d(result[0], result[1], 0);
            MapVertex((float) up.X, (float) up.Y, (float) up.Z, result);
            var dir = new Vector3d(result[0], result[1], 0);
            return Angle(pos, dir);
        }

        private GdtNormalModelPlaneUp GetNormalModelPlaneUp(GdtNormalModelPlane normalModelPlane, ICameraSettings cameraSettings)
        {
            // If the plane is None, no candidate is tested and Y_POS is returned as the default.
            var normalModelUp = GdtNormalModelPlaneUp.Y_POS;

            if (normalModelPlane == GdtNormalModelPlane.XY)
            {
                var angleXPos = AngleWithUp(1, 0, 0, cameraSettings);
                var angleXNeg = AngleWithUp(-1, 0, 0, cameraSettings);
                var angleYPos = AngleWithUp(0, 1, 0, cameraSettings);
                var angleYNeg = AngleWithUp(0, -1, 0, cameraSettings);

                var closest = angleXPos;
                normalModelUp = GdtNormalModelPlaneUp.X_POS;
                // On a tie the candidate tested earlier wins, because the comparisons are strict.
                if (angleXNeg < closest)
                {
                    closest = angleXNeg;
                    normalModelUp = GdtNormalModelPlaneUp.X_NEG;
                }
                if (angleYPos < closest)
                {
                    closest = angleYPos;
                    normalModelUp = GdtNormalModelPlaneUp.Y_POS;
                }
                if (angleYNeg < closest)
                {
                    normalModelUp = GdtNormalModelPlaneUp.Y_NEG;
                }
            }
            else if (normalModelPlane == GdtNormalModelPlane.ZX)
            {
                var angleZPos = AngleWithUp(0, 0, 1, cameraSettings);
                var angleZNeg = AngleWithUp(0, 0, -1, cameraSettings);
                var angleXPos = AngleWithUp(1, 0, 0, cameraSettings);
                var angleXNeg = AngleWithUp(-1, 0, 0, cameraSettings);

                var closest = angleZPos;
                normalModelUp = GdtNormalModelPlaneUp.Z_POS;
                if (angleZNeg < closest)
                {
                    closest = angleZNeg;
                    normalModelUp = GdtNormalModelPlaneUp.Z_NEG;
                }
                if (angleXPos < closest)
                {
                    closest = angleXPos;
                    normalModelUp = GdtNormalModelPlaneUp.X_POS;
                }
                if (angleXNeg < closest)
                {
                    normalModelUp = GdtNormalModelPlaneUp.X_NEG;
                }
            }
            else if (normalModelPlane == GdtNormalModelPlane.YZ)
            {
                var angleYPos = AngleWithUp(0, 1, 0, cameraSettings);
                var angleYNeg = AngleWithUp(0, -1, 0, cameraSettings);
                var angleZPos = AngleWithUp(0, 0, 1, cameraSettings);
                var angleZNeg = AngleWithUp(0, 0, -1,cameraSettings);

                var closest = angleYPos;
                normalModelUp = GdtNormalModelPlaneUp.Y_POS;
                if (angleYNeg < closest)
                {
                    closest = angleYNeg;
                    normalModelUp = GdtNormalModelPlaneUp.Y_NEG;
                }
                if (angleZPos < closest)
                {
                    closest = angleZPos;
                    normalModelUp = GdtNormalModelPlaneUp.Z_POS;
                }
                if (angleZNeg < closest)
                {
                    normalModelUp = GdtNormalModelPlaneUp.Z_NEG;
                }
            }

            return normalModelUp;
        }

        /// <summary>
        /// This method adds a vertex and returns a new GD&amp;T index for it.
        /// </summary>
        /// <param name="vertex"></param>
        /// <returns></returns>
        private GdtIndex GetGdtVertexIndex(Coords3f vertex)
        {
            var c = new Coords3f(vertex.x, vertex.y, vertex.z);
            gdtVertices.Add(c);
            var gdtIndex = new GdtIndex
            {
                Index = gdtVertices.Count - 1,
            };
            gdtIndexList.Add(gdtIndex);
            // The lookup uses the vertex count because every vertex gets exactly one GdtIndex, so
            // both lists always have the same length. No duplicates are merged here: shared
            // endpoints of a polyline reuse the same index, but separate polylines never share
            // one.
            return gdtIndexList[gdtVertices.Count - 1];
        }

        /// <summary>
        /// This method returns the index of the transformed vertex within the group, adding the vertex if no
        /// matching vertex exists yet.
        /// </summary>
        /// <param name="group"></param>
        /// <param name="vertex"></param>
        /// <returns></returns>
        private int GetGroupVertexIndex(GdtGroup group, Coords3f vertex)
        {
            var newVertex = new Coords3f(vertex.x, vertex.y, vertex.z);

            var result = new float[3];
            MapVertex(vertex.x, vertex.y, vertex.z, result);
            newVertex.x = result[0];
            newVertex.y = result[1];
            newVertex.z = result[2];

            for (var i = 0; i < group.Vertex.Count; i++)
            {
                var v = group.Vertex[i];
                // Vertices are merged within 1e-6 on each axis after mapping, so coincident
                // endpoints inside a group collapse to a single index.
                if (Math.Abs(newVertex.x - v.x) < 0.000001f && Math.Abs(newVertex.y - v.y) < 0.000001f &&
                    Math.Abs(newVertex.z - v.z) < 0.000001f)
                {
                    return i;
                }
            }
            group.Vertex.Add(newVertex);
            return group.Vertex.Count - 1;
        }

        /// <summary>
        /// This class represents a line segment which is used to draw the 2D image that is displayed as the GD&amp;T
        /// </summary>
        private class GdtLine
        {
            public GdtIndex I0;
            public GdtIndex I1;
            public bool HasHome;
        }

        private class GdtGroupLine
        {
            public int I0;
            public int I1;
        }

        private class GdtBBox
        {
            public readonly BBox BBox = new BBox();
        }

        private class GdtGroupIndex
        {
            public readonly IList<GdtGroupLine> Lines = new List<GdtGroupLine>();
        }

        private class GdtGroup
        {
            public readonly IList<GdtLine> GdtLines = new List<GdtLine>();
            public readonly GdtBBox BBox = new GdtBBox();
            public readonly IList<GdtGroupLine> Lines = new List<GdtGroupLine>();
            public readonly IList<Coords3f> Vertex = new List<Coords3f>();
            public readonly IList<GdtGroupIndex> Index = new List<GdtGroupIndex>();
        }


        private GdtLine StartNextGroup()
        {
            // This is a linear scan from the start for each new group. Grouping n lines into g
            // groups costs O(n·g).
            return gdtLines.FirstOrDefault(gdtLine => !gdtLine.HasHome);
        }

        private void PopulateGroup(GdtGroup group, GdtIndex gdtIndex)
        {
            for (var i = 0; i < gdtIndex.GdtLines.Count; i++)
            {
                var gdtLine = gdtIndex.GdtLines[i];
                if (!gdtLine.HasHome)
                {
                    gdtLine.HasHome = true;
                    group.GdtLines.Add(gdtLine);
                    // Recursion depth grows with the length of the connected chain. A very long
                    // single polyline makes the call stack that deep.
                    PopulateGroup(group, gdtLine.I0);
                    PopulateGroup(group, gdtLine.I1);
                }
            }
        }

        private static double Angle(Vector3d a, Vector3d b)
        {
            var ld1 = Math.Sqrt(a.X*a.X + a.Y*a.Y + a.Z*a.Z);
            var ld2 = Math.Sqrt(b.X*b.X + b.Y*b.Y + b.Z*b.Z);
            if (ld1 == 0 || ld2 == 0)
                return 0;
            var d = (a.X*b.X + a.Y*b.Y + a.Z*b.Z)/(ld1*ld2);
            // Clamping guards Acos against rounding just outside -1 to 1, which would give NaN.
            // The result is in degrees from 0 to 180, and 0 when either vector has zero length.
            if (d > 0.99999999)
                d = 1;
            if (d < -0.99999999)
                d = -1;
            // Atan(1)*4 is pi, so this converts radians to degrees.
            return Math.Acos(d)*(180/(Math.Atan(1)*4));
        }

        private Matrix4x4 GetMatrix()
        {
            var mat = new Matrix4x4
            {
                M11 = this.mat[0],
                M12 = this.mat[1],
                M13 = this.mat[2],
                M14 = this.mat[3],
                M21 = this.mat[4],
                M22 = this.mat[5],
                M23 = this.mat[6],
                M24 = this.mat[7],
                M31 = this.mat[8],
                M32 = this.mat[9],
                M33 = this.mat[10],
                M34 = this.mat[11],
                M41 = this.mat[12],
                M42 = this.mat[13],
                M43 = this.mat[14],
                M44 = this.mat[15]
            };

            return mat;
        }

        private void SetMatrix(Matrix4x4 m)
        {
            this.mat[0] = (float) m.M11;
            this.mat[1] = (float) m.M12;
            this.mat[2] = (float) m.M13;
            this.mat[3] = (float) m.M14;
            this.mat[4] = (float) m.M21;
            this.mat[5] = (float) m.M22;
            this.mat[6] = (float) m.M23;
            this.mat[7] = (float) m.M24;
            this.mat[8] = (float) m.M31;
            this.mat[9] = (float) m.M32;
            this.mat[10] = (float) m.M33;
            this.mat[11] = (float) m.M34;
            this.mat[12] = (float) m.M41;
            this.mat[13] = (float) m.M42;
            this.mat[14] = (float) m.M43;
            this.mat[15] = (float) m.M44;
        }

        /// <summary>
        /// OpenGL Emulaator Identiy
        /// </summary>
        private void Identity()
        {
            mat[0] = 1;
            mat[4] = 0;
            mat[8] = 0;
            mat[12] = 0;
            mat[1] = 0;
            mat[5] = 1;
            mat[9] = 0;
            mat[13] = 0;
            mat[2] = 0;
            mat[6] = 0;
            mat[10] = 1;
            mat[14] = 0;
            mat[3] = 0;
            mat[7] = 0;
            mat[11] = 0;
            mat[15] = 1;
        }

        /// <summary>
        /// The matrices are column-major 4x4 arrays, as in OpenGL. The product is a*b. It is
        /// written to a temporary first so that result may be the same array as a or b.
        /// </summary>
        private void mult(float[] a, float[] b, float[] result)
        {
            var a1 = a;
            var r = new float[16];

            r[0] = a1[0]*b[0] + a1[4]*b[1] + a1[8]*b[2] + a1[12]*b[3];
            r[1] = a1[1]*b[0] + a1[5]*b[1] + a1[9]*b[2] + a1[13]*b[3];
            r[2] = a1[2]*b[0] + a1[6]*b[1] + a1[10]*b[2] + a1[14]*b[3];
            r[3] = a1[3]*b[0] + a1[7]*b[1] + a1[11]*b[2] + a1[15]*b[3];

            r[4] = a1[0]*b[4] + a1[4]*b[5] + a1[8]*b[6] + a1[12]*b[7];
            r[5] = a1[1]*b[4] + a1[5]*b[5] + a1[9]*b[6] + a1[13]*b[7];
            r[6] = a1[2]*b[4] + a1[6]*b[5] + a1[10]*b[6] + a1[14]*b[7];
            r[7] = a1[3]*b[4] + a1[7]*b[5] + a1[11]*b[6] + a1[15]*b[7];

            r[8] = a1[0]*b[8] + a1[4]*b[9] + a1[8]*b[10] + a1[12]*b[11];
            r[9] = a1[1]*b[8] + a1[5]*b[9] + a1[9]*b[10] + a1[13]*b[11];
            r[10] = a1[2]*b[8] + a1[6]*b[9] + a1[10]*b[10] + a1[14]*b[11];
            r[11] = a1[3]*b[8] + a1[7]*b[9] + a1[11]*b[10] + a1[15]*b[11];

            r[12] = a1[0]*b[12] + a1[4]*b[13] + a1[8]*b[14] + a1[12]*b[15];
            r[13] = a1[1]*b[12] + a1[5]*b[13] + a1[9]*b[14] + a1[13]*b[15];
            r[14] = a1[2]*b[12] + a1[6]*b[13] + a1[10]*b[14] + a1[14]*b[15];
            r[15] = a1[3]*b[12] + a1[7]*b[13] + a1[11]*b[14] + a1[15]*b[15];

            for (var i = 0; i < 16; i++)
                result[i] = r[i];
        }

        private void Translate(float tx, float ty, float tz)
        {
            var m = new float[16];
            m[0] = 1;
            m[4] = 0;
            m[8] = 0;
            m[12] = tx;
            m[1] = 0;
            m[5] = 1;
            m[9] = 0;
            m[13] = ty;
            m[2] = 0;
            m[6] = 0;
            m[10] = 1;
            m[14] = tz;
            m[3] = 0;
            m[7] = 0;
            m[11] = 0;
            m[15] = 1;

            // Pre-multiplying (m*mat) applies this translation after the transforms already in
            // mat. That is the reverse of glTranslate, which post-multiplies.
            mult(m, mat, mat);
        }

        private void Rotate(float angle, float rx, float ry, float rz)
        {
            var m = new float[16];
            angle = angle*(float) Math.PI/180;
            var l = (float) Math.Sqrt(rx*rx + ry*ry + rz*rz);
            rx = rx/l;
            ry = ry/l;
            rz = rz/l;
            var c = (float) Math.Cos(angle);
            var s = (float) Math.Sin(angle);
            var ic = 1.0f - c;

            m[0] = rx*rx*ic + c;
            m[1] = ry*rx*ic + rz*s;
            m[2] = rx*rz*ic - ry*s;
            m[3] = 0;
            m[4] = rx*ry*ic - rz*s;
            m[5] = ry*ry*ic + c;
            m[6] = ry*rz*ic + rx*s;
            m[7] = 0;
            m[8] = rx*rz*ic + ry*s;
            m[9] = ry*rz*ic - rx*s;
            m[10] = rz*rz*ic + c;
            m[11] = 0;
            m[12] = 0;
            m[13] = 0;
            m[14] = 0;
            m[15] = 1;

            // As in Translate, the rotation is pre-multiplied, so it acts after whatever transform
            // is already in mat. A zero axis divides by zero and fills the matrix with NaN.
            mult(m, mat, mat);
        }

        private void normalize(float[] c)
        {
            var l = (float) Math.Sqrt(c[0]*c[0] + c[1]*c[1] + c[2]*c[2]);
            if (l == 0)
                return;
            c[0] = c[0]/l;
            c[1] = c[1]/l;
            c[2] = c[2]/l;
        }

        private void cross(float[] c1, float[] c2, float[] result)
        {
            result[0] = c1[1]*c2[2] - c1[2]*c2[1];
            result[1] = c1[2]*c2[0] - c1[0]*c2[2];
            result[2] = c1[0]*c2[1] - c1[1]*c2[0];
        }

        private void LookAt(float eyeX, float eyeY, float eyeZ, float centerX, float centerY, float centerZ, float upX,
            float upY, float upZ)
        {
            var fx = new float[3];
            var fs = new float[3];
            var fu = new float[3];
            fx[0] = centerX - eyeX;
            fx[1] = centerY - eyeY;
            fx[2] = centerZ - eyeZ;

            normalize(fx);
            fs[0] = upX;
            fs[1] = upY;
            fs[2] = upZ;
            normalize(fs);
            cross(fx, fs, fu);
            normalize(fu);
            // Recomputing up from side×forward makes the basis orthonormal even when the given up
            // is not perpendicular to the view direction. Forward is stored negated in the third
            // row, following the OpenGL convention where the camera looks down -Z.
            cross(fu, fx, fs);

            var m = new float[16];
            m[0] = fu[0];
            m[1] = fs[0];
            m[2] = -fx[0];
            m[3] = 0;
            m[4] = fu[1];
            m[5] = fs[1];
            m[6] = -fx[1];
            m[7] = 0;
            m[8] = fu[2];
            m[9] = fs[2];
            m[10] = -fx[2];
            m[11] = 0;
            m[12] = 0;
            m[13] = 0;
            m[14] = 0;
            m[15] = 1;

            // Rotation is pre-multiplied and the translation applied after it, so the order inside
            // mat is translate(-eye) and then rotate. Any earlier contents of mat (for example
            // from Rotate in OrientGdt) end up being applied first.
            mult(m, mat, mat);
            Translate(-eyeX, -eyeY, -eyeZ);
        }

        /// <summary>
        /// OpenGL emulator: calculate a transformed vertex position, using the open gl plane position matrix
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="result"></param>
        private void MapVertex(float x, float y, float z, float[] result)
        {
            var m = mat;
            var w = (float) (m[3]*x + m[7]*y + m[11]*z + m[15]);

            // The clamp stops a division by zero or a flip when w is near zero or negative. It
            // also distorts points with w below 1e-4. For the affine matrices built here w is 1.
            if (w < 1.0E-4) w = (float) 1.0E-4;
            result[0] = (float) (m[0]*x + m[4]*y + m[8]*z + m[12])/w;
            result[1] = (float) (m[1]*x + m[5]*y + m[9]*z + m[13])/w;
            result[2] = (float) (m[2]*x + m[6]*y + m[10]*z + m[14])/w;
        }

        private Vector3d CalcNormal(Coords3f c0, Coords3f c1, Coords3f c2, ICameraSettings cameraSettings)
        {
            var v0 = new Vector3d();
            var v1 = new Vector3d();
            v0.X = c1.x - c0.x;
            v0.Y = c1.y - c0.y;
            v0.Z = c1.z - c0.z;
            v0.NormalizeInPlace();
            v1.X = c2.x - c0.x;
            v1.Y = c2.y - c0.y;
            v1.Z = c2.z - c0.z;
            v1.NormalizeInPlace();

            var r = v0.Cross(v1);
            var camDir = new Vector3d(cameraSettings.ViewDirection);
            camDir.X *= -1;
            camDir.Y *= -1;
            camDir.Z *= -1;
            // The normal is flipped to face the viewer, so it always points toward the camera,
            // within 90° of the reversed view direction.
            if (Angle(camDir, r) > 90)
            {
                r.X *= -1;
                r.Y *= -1;
                r.Z *= -1;
            }
            r.NormalizeInPlace();
            return r;
        }

        private Vector3d ModelPlaneNormal(Vector3d normal)
        {
            // Components within 0.01 of ±1 snap to an exact axis, so GetNormalModelPlane's exact
            // zero tests can match. X is checked first, then Y, then Z.
            if (Math.Abs((normal.X - 1)) < 0.01)
                return new Vector3d(1, 0, 0);
            if (Math.Abs((normal.X + 1)) < 0.01)
                return new Vector3d(-1, 0, 0);
            if (Math.Abs((normal.Y - 1)) < 0.01)
                return new Vector3d(0, 1, 0);
            if (Math.Abs((normal.Y + 1)) < 0.01)
                return new Vector3d(0, -1, 0);
            if (Math.Abs((normal.Z - 1)) < 0.01)
                return new Vector3d(0, 0, 1);
            if (Math.Abs((normal.Z + 1)) < 0.01)
                return new Vector3d(0, 0, -1);

            return normal;
        }

        private bool PointsDefinePlane(Coords3f c0, Coords3f c1, Coords3f c2)
        {
            var v0 = new Vector3d();
            var v1 = new Vector3d();
            v0.X = c0.x - c2.x;
            v0.Y = c0.y - c2.y;
            v0.Z = c0.z - c2.z;
            v0.NormalizeInPlace();
            v1.X = c1.x - c2.x;
            v1.Y = c1.y - c2.y;
            v1.Z = c1.z - c2.z;
            v1.NormalizeInPlace();
            var angle = Angle(v0, v1);
            // Points at less than 1° apart, or within 1° of a straight line, are rejected so the
            // cross product in CalcNormal is not near zero. A coincident point normalizes to zero
            // and gives an angle of 0.
            if (angle>1.0 && angle<179.0)
                return true;

            return false;
        }



        public GdtImage GenerateImage(ICameraSettings cameraSettings,float textHeightInMeters, GdtImageAnnotation gia)
        {
            // Only the one annotation is processed. The array form feeds Init, which takes a
            // sequence.
            var gdts = new[]
            {
                gia
            }.Select(g => g.Gdt).ToArray();

            // A non-positive height would make GetGdtScale divide by zero or flip the sign, so an
            // empty image with zero vectors is returned instead.
            if (textHeightInMeters <= 0)
            {
                return new GdtImage(null, new Vector3d(), new Vector3d(), new Vector3d());
            }

            // The steps depend on order. Vertices are scaled in CompressLines, reoriented in
            // OrientGdt, then grouped and copied per group. Later steps read only the per-group
            // vertices. The histogram step must run before DefineClipRectangle, which reads its
            // clusters.
            Init(gdts);
            this.textHeightInMeters = textHeightInMeters;
            InitViewVectors(cameraSettings);
            CompressLines();
            OrientGdt(cameraSettings);
            Group();
            DefineGroupVerticesAndIndexes();
            MoveTo2DOrigin();
            SetupGroupVertexIndexToLineRelationship();
            DropZForDrawing();
            CalcGroupBoundingBoxes();
            CalcFullBoundingRect();
            CreateHistogramData();
            DefineClipRectangle();

            return DrawImage(
                leftFull,
                rightFull,
                topFull,
                bottomFull,
                left0,
                right0,
                top0,
                bottom0
                );
        }

        private void Init(IEnumerable<ICadGdtAnnotation> gdts)
        {
            primitivesList.Clear();
            gdtVertices.Clear();
            gdtLines.Clear();
            gdtGroups.Clear();
            gdtIndexList.Clear();

            foreach (var gdt in gdts)
            {
                primitivesList.Add(gdt.VisualRepresentation);
                // The same representation is added twice. CompressLines therefore creates every
                // line twice, and the duplicate copies end up in the same groups because they
                // share nothing with the originals but are placed by the same traversal order.
                primitivesList.Add(gdt.VisualRepresentation);
            }
        }

        private void InitViewVectors(ICameraSettings cameraSettings)
        {
            theCameraSettings = cameraSettings;
            dir = new Vector3d(cameraSettings.ViewDirection);
            up = new Vector3d(cameraSettings.UpVector);
            // dir is stored pointing back toward the viewer, which is the opposite of
            // ViewDirection.
            dir.X *= -1;
            dir.Y *= -1;
            dir.Z *= -1;
            dir.NormalizeInPlace();
            up.NormalizeInPlace();
            // This re-orthogonalizes the view frame. A camera up that is parallel to the view
            // direction would give a zero xAxis.
            xAxis = up.Cross(dir);
            xAxis.NormalizeInPlace();
            up = dir.Cross(xAxis);
            up.NormalizeInPlace();
        }

        /// <summary>
        /// This function calculates the scale applied to all the raw vertex components so that the GD&amp;T
        /// text height maps to a fixed size in the generated GD&amp;T image.
        /// </summary>
        /// <returns></returns>
        private float GetGdtScale()
        {
            // The scale is inversely proportional to text height, so every annotation is
            // normalized to the same drawn size. For example, a text height of 0.00303283 gives a
            // scale of 1, and double that height gives 0.5.
            return 0.00303283f / textHeightInMeters;
        }

        /// <summary>
        /// This function is called to define lines that connect GD&amp;T primitives
        /// </summary>
        private void CompressLines()
        {
            foreach (var prim in primitivesList)
            {
                foreach (var group in prim.PrimitiveGroups)
                    if (@group.GroupPrimitiveType == PrimitiveType.LINE ||
                        @group.GroupPrimitiveType == PrimitiveType.SEGMENT)
                    {
                        var indexData = @group.VertexIndexData;
                        // Scale data to ensure a readable GD&T picture for the given text height
                        var gdtScale = GetGdtScale();

                        foreach (var line in indexData)
                        {
                            // Polylines with fewer than two indices cannot form a segment and are
                            // skipped.
                            if (line.Count > 1)
                            {
                                var v0 = prim.GetVertex(line[0]).ToCoords3f();
                                v0.x *= gdtScale;
                                v0.y *= gdtScale;
                                v0.z *= gdtScale;
                                var i0 = GetGdtVertexIndex(v0);

                                for (var j = 1; j < line.Count; j++)
                                {
                                    var v1 = prim.GetVertex(line[j]).ToCoords3f();
                                    v1.x *= gdtScale;
                                    v1.y *= gdtScale;
                                    v1.z *= gdtScale;
                                    var i1 = GetGdtVertexIndex(v1);
                                    var gdtLine = new GdtLine
                                    {
                                        I0 = i0,
                                        I1 = i1,
                                    };
                                    gdtLines.Add(gdtLine);
                                    gdtLine.I0.GdtLines.Add(gdtLine);
                                    gdtLine.I1.GdtLines.Add(gdtLine);
                                    // Consecutive segments of one polyline share the end index,
                                    // which is what lets PopulateGroup follow the chain.
                                    i0 = i1;
                                }
                            }
                        }
                    }
            }
        }

        private void OrientGdt(ICameraSettings cameraSettings)
        {
            var res = new float[3];
            var orientationFound = false;
            // The triple loop stops at the first three vertices that define a plane, so the
            // orientation comes from the earliest non-collinear triple. The worst case is O(n³)
            // when almost all points are collinear. If no triple qualifies, vertices stay
            // untransformed and the plane and position keep their previous values.
            for (var i = 0; i < gdtVertices.Count; i++)
            {
                var v0 = gdtVertices[i];
                for (var j = 0; j < gdtVertices.Count; j++)
                {
                    if (j != i)
                    {
                        var v1 = gdtVertices[j];
                        for (var k = 0; k < gdtVertices.Count; k++)
                        {
                            if (k != j && k != i)
                            {
                                var v2 = gdtVertices[k];
                                var definesPlane = PointsDefinePlane(v0, v1, v2);

                                if (definesPlane)
                                {
                                    var normal = CalcNormal(v0, v1, v2, cameraSettings);
                                    planeNormal.Set(normal);
                                    planeNormal.NormalizeInPlace();
                                    // Only the snapped copy decides the branch below. planeNormal
                                    // keeps the unsnapped value for the returned image.
                                    normal = ModelPlaneNormal(normal);
                                    // The position is the first vertex of the triple unscaled back
                                    // to model units. Calc3DPosition uses it later as the origin
                                    // reference.
                                    position.Set(
                                        v0.x/GetGdtScale(),
                                        v0.y/GetGdtScale(),
                                        v0.z/GetGdtScale());

                                    upVector.Set(up.X, up.Y, up.Z);

                                    var camDir = new Vector3d(cameraSettings.ViewDirection);
                                    camDir.X *= -1;
                                    camDir.Y *= -1;
                                    camDir.Z *= -1;
                                    camDir.NormalizeInPlace();

                                    var angle = Angle(camDir, normal);
                                    // The normal is not facing the camera, so the plane must be
                                    // rotated toward the view. For an axis plane the vertices are
                                    // instead swizzled directly, so the text reads upright and is
                                    // not skewed by a projection.
                                    if (Math.Abs(angle) > .01)
                                    {
                                        var axis = normal.Cross(camDir);
                                        axis.NormalizeInPlace();

                                        var nmp = GetNormalModelPlane(normal);
                                        if (nmp == GdtNormalModelPlane.None)
                                        {
                                            Identity();
                                            var tgt = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection,
                                                cameraSettings.TargetDistance);
                                            // Rotate is pre-multiplied before LookAt, so inside
                                            // mat the rotation is applied after the view
                                            // transform.
                                            Rotate((float) angle, (float) axis.X, (float) axis.Y, (float) axis.Z);
                                            LookAt(
                                                (float) cameraSettings.Position.X,
                                                (float) cameraSettings.Position.Y,
                                                (float) cameraSettings.Position.Z,
                                                (float) tgt.X,
                                                (float) tgt.Y,
                                                (float) tgt.Z,
                                                (float) up.X,
                                                (float) up.Y,
                                                (float) up.Z);
                                            upVector.Set(up.X, up.Y, up.Z);
                                            for (var l = 0; l < gdtVertices.Count; l++)
                                            {
                                                var v = gdtVertices[l];
                                                MapVertex(v.x, v.y, v.z, res);
                                                gdtVertices[l] = new Coords3f(res[0], res[1], res[2]);
                                            }
                                        }
                                        else if (nmp == GdtNormalModelPlane.XY)
                                        {
                                            var nmpu = GetNormalModelPlaneUp(GdtNormalModelPlane.XY, cameraSettings);
                                            if (nmpu == GdtNormalModelPlaneUp.Y_POS)
                                                upVector.Set(0, 1, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.Y_NEG)
                                                upVector.Set(0, -1, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.X_POS)
                                                upVector.Set(1, 0, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.X_NEG)
                                                upVector.Set(-1, 0, 0);

                                            for (var l = 0; l < gdtVertices.Count; l++)
                                            {
                                                var v = gdtVertices[l];
                                                if (nmpu == GdtNormalModelPlaneUp.Y_POS)
                                                {
                                                    // The sign of the normal decides whether an axis is
                                                    // mirrored, so the text reads unreversed from the
                                                    // side the normal faces.
                                                    if (normal.Z == 1)
                                                        gdtVertices[l] = new Coords3f(v.x, v.y, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.x, v.y, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Y_NEG)
                                                {
                                                    if (normal.Z == 1)
                                                        gdtVertices[l] = new Coords3f(-v.x, -v.y, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.x, -v.y, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.X_POS)
                                                {
                                                    if (normal.Z == 1)
                                                        gdtVertices[l] = new Coords3f(-v.y, v.x, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.y, v.x, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.X_NEG)
                                                {
                                                    if (normal.Z == 1)
                                                        gdtVertices[l] = new Coords3f(v.y, -v.x, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.y, -v.x, 0);
                                                }
                                            }
                                        }
                                        else if (nmp == GdtNormalModelPlane.ZX)
                                        {
                                            var nmpu = GetNormalModelPlaneUp(GdtNormalModelPlane.ZX, cameraSettings);
                                            if (nmpu == GdtNormalModelPlaneUp.X_POS)
                                                upVector.Set(1, 0, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.X_NEG)
                                                upVector.Set(-1, 0, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.Z_POS)
                                                upVector.Set(0, 0, 1);
                                            else if (nmpu == GdtNormalModelPlaneUp.Z_NEG)
                                                upVector.Set(0, 0, -1);

                                            for (var l = 0; l < gdtVertices.Count; l++)
                                            {
                                                var v = gdtVertices[l];
                                                if (nmpu == GdtNormalModelPlaneUp.X_POS)
                                                {
                                                    if (normal.Y == 1)
                                                        gdtVertices[l] = new Coords3f(v.z, v.x, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.z, v.x, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.X_NEG)
                                                {
                                                    if (normal.Y == 1)
                                                        gdtVertices[l] = new Coords3f(-v.z, -v.x, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.z, -v.x, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Z_POS)
                                                {
                                                    if (normal.Y == 1)
                                                        gdtVertices[l] = new Coords3f(-v.x, v.z, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.x, v.z, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Z_NEG)
                                                {
                                                    if (normal.Y == 1)
                                                        gdtVertices[l] = new Coords3f(v.x, -v.z, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.x, -v.z, 0);
                                                }
                                            }
                                        }
                                        else if (nmp == GdtNormalModelPlane.YZ)
                                        {
                                            var nmpu = GetNormalModelPlaneUp(GdtNormalModelPlane.YZ, cameraSettings);
                                            if (nmpu == GdtNormalModelPlaneUp.Z_POS)
                                                upVector.Set(0, 0, 1);
                                            else if (nmpu == GdtNormalModelPlaneUp.Z_NEG)
                                                upVector.Set(0, 0, -1);
                                            else if (nmpu == GdtNormalModelPlaneUp.Y_POS)
                                                upVector.Set(0, 1, 0);
                                            else if (nmpu == GdtNormalModelPlaneUp.Y_NEG)
                                                upVector.Set(0, -1, 0);

                                            for (var l = 0; l < gdtVertices.Count; l++)
                                            {
                                                var v = gdtVertices[l];
                                                if (nmpu == GdtNormalModelPlaneUp.Z_POS)
                                                {
                                                    if (normal.X == 1)
                                                        gdtVertices[l] = new Coords3f(v.y, v.z, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.y, v.z, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Z_NEG)
                                                {
                                                    if (normal.X == 1)
                                                        gdtVertices[l] = new Coords3f(-v.y, -v.z, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.y, -v.z, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Y_POS)
                                                {
                                                    if (normal.X == 1)
                                                        gdtVertices[l] = new Coords3f(-v.z, v.y, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(v.z, v.y, 0);
                                                }
                                                else if (nmpu == GdtNormalModelPlaneUp.Y_NEG)
                                                {
                                                    if (normal.X == 1)
                                                        gdtVertices[l] = new Coords3f(v.z, -v.y, 0);
                                                    else
                                                        gdtVertices[l] = new Coords3f(-v.z, -v.y, 0);
                                                }
                                            }
                                        }
                                    }

                                    else
                                    {
                                        // The normal already faces the camera, so a plain view
                                        // transform is enough.
                                        Identity();
                                        var tgt = cameraSettings.Position.ScaleAndAdd(cameraSettings.ViewDirection,
                                            cameraSettings.TargetDistance);

                                        LookAt(
                                            (float) cameraSettings.Position.X,
                                            (float) cameraSettings.Position.Y,
                                            (float) cameraSettings.Position.Z,
                                            (float) tgt.X,
                                            (float) tgt.Y,
                                            (float) tgt.Z,
                                            (float) up.X,
                                            (float) up.Y,
                                            (float) up.Z);
                                        upVector.Set(up.X,
                                            up.Y,
                                            up.Z);

                                        for (var l = 0; l < gdtVertices.Count; l++)
                                        {
                                            var v = gdtVertices[l];
                                            MapVertex(v.x, v.y, v.z, res);
                                            gdtVertices[l] = new Coords3f(res[0], res[1], res[2]);
                                        }
                                    }

                                    orientationFound = true;
                                }
                            }
                            if (orientationFound)
                                break;
                        }
                    }
                    if (orientationFound)
                        break;
                }
                if (orientationFound)
                    break;
            }
        }

        private void CalcFullBoundingRect()
        {
            leftFull.x = float.MaxValue;
            rightFull.x = float.MinValue;
            topFull.y = float.MinValue;
            // Only x is set on left/right and only y on top/bottom. DrawImage reads just these
            // components.
            bottomFull.y = float.MaxValue;

            for (var i = 0; i < gdtGroups.Count; i++)
            {
                for (var j = 0; j < gdtGroups[i].Vertex.Count; j++)
                {
                    var v = gdtGroups[i].Vertex[j];
                    var pt = new Vector3d(v.x, v.y, 0);
                    if (pt.X < leftFull.x)
                        leftFull.x = (float) pt.X;
                    if (pt.X > rightFull.x)
                        rightFull.x = (float) pt.X;
                    if (pt.Y > topFull.y)
                        topFull.y = (float) pt.Y;
                    if (pt.Y < bottomFull.y)
                        bottomFull.y = (float) pt.Y;
                }
            }

            // add some outside padding
            leftFull.x -= Margin;
            rightFull.x += Margin;
            bottomFull.y -= Margin;
            topFull.y += Margin;
        }

        private void Group()
        {
            while (true)
            {
                var gdtLine = StartNextGroup();
                if (gdtLine == null)
                    break;

                var gg = new GdtGroup();
                gdtGroups.Add(gg);
                PopulateGroup(gg, gdtLine.I0);
                PopulateGroup(gg, gdtLine.I1);
            }
        }

        private void DefineGroupVerticesAndIndexes()
        {
            for (var i = 0; i < gdtGroups.Count; i++)
            {
                // GetGroupVertexIndex maps through mat. Resetting it to identity here means group
                // vertices are plain copies of the already oriented vertices.
                Identity();
                for (var j = 0; j < gdtGroups[i].GdtLines.Count; j++)
                {
                    var i0 = gdtGroups[i].GdtLines[j].I0.Index;
                    var i1 = gdtGroups[i].GdtLines[j].I1.Index;
                    var i0Coord = gdtVertices[i0];
                    var i1Coord = gdtVertices[i1];
                    var gdtGroupLine = new GdtGroupLine
                    {
                        I0 = GetGroupVertexIndex(gdtGroups[i], i0Coord),
                        I1 = GetGroupVertexIndex(gdtGroups[i], i1Coord),
                    };
                    gdtGroups[i].Lines.Add(gdtGroupLine);
                }
            }
        }

        private void MoveTo2DOrigin()
        {
            var minX = float.MaxValue;
            var minY = float.MaxValue;

            for (var i = 0; i < gdtGroups.Count; i++)
            {
                for (var j = 0; j < gdtGroups[i].Vertex.Count; j++)
                {
                    var x = gdtGroups[i].Vertex[j].x;
                    var y = gdtGroups[i].Vertex[j].y;

                    if (x < minX)
                        minX = x;
                    if (y < minY)
                        minY = y;
                }
            }

            for (var i = 0; i < gdtGroups.Count; i++)
            {
                for (var j = 0; j < gdtGroups[i].Vertex.Count; j++)
                {
                    var v = gdtGroups[i].Vertex[j];
                    // Moving the minimum to 0,0 puts histogram startX and startY at 0. That lines
                    // up the bin-derived float bounds in ClusterInfo with real coordinates.
                    gdtGroups[i].Vertex[j] = new Coords3f(v.x - minX, v.y - minY, v.z);
                }
            }
        }

        private void SetupGroupVertexIndexToLineRelationship()
        {
            for (var j = 0; j < gdtGroups.Count; j++)
            {
                var g = gdtGroups[j];
                for (var i = 0; i < g.Vertex.Count; i++)
                {
                    g.Index.Add(new GdtGroupIndex());
                }

                for (var i = 0; i < gdtGroups[j].Lines.Count; i++)
                {
                    var l = g.Lines[i];
                    var i0 = l.I0;
                    var i1 = l.I1;
                    var v0 = g.Vertex[i0];
                    var v1 = g.Vertex[i1];
                    var dx = v1.x - v0.x;
                    var dy = v1.y - v0.y;
                    var dz = v1.z - v0.z;
                    var dist = Math.Sqrt(dx*dx + dy*dy + dz*dz);
                    // Zero-length segments are left out of the per-vertex line lists, but they are
                    // still drawn from g.Lines.
                    if (dist > 0.000001)
                    {
                        if (!g.Index[i0].Lines.Contains(l))
                            g.Index[i0].Lines.Add(l);
                        if (!g.Index[i1].Lines.Contains(l))
                            g.Index[i1].Lines.Add(l);
                    }
                }
            }
        }

        private void DropZForDrawing()
        {
            for (var i = 0; i < gdtGroups.Count; i++)
            {
                var vert = gdtGroups[i].Vertex;
                for (var j = 0; j < vert.Count; j++)
                {
                    var v = vert[j];
                    vert[j] = new Coords3f(v.x, v.y, 0);
                }
            }
        }

        private void CalcGroupBoundingBoxes()
        {
            for (var i = 0; i < gdtGroups.Count; i++)
            {
                for (var j = 0; j < gdtGroups[i].Vertex.Count; j++)
                {
                    var v = gdtGroups[i].Vertex[j];
                    var vec = new Vector3d(v.x, v.y, 0);
                    gdtGroups[i].BBox.BBox.Add(vec);
                }
            }
        }

        private void CreateHistogramData()
        {
            var minMax = new BBox();

            for (var i = 0; i < gdtGroups.Count; i++)
            {
                var bb = gdtGroups[i].BBox.BBox;
                minMax.Add(bb.Min);
                minMax.Add(bb.Max);
            }

            // With no groups the BBox stays unset, and the histogram size depends on BBox
            // defaults.
            hist = new GdtHistogram(minMax.Min, minMax.Max);

            for (var i = 0; i < gdtGroups.Count; i++)
            {
                var vertices = gdtGroups[i].Vertex;
                for (var j = 0; j < vertices.Count; j++)
                {
                    var v = vertices[j];
                    hist.AddData(v.x, v.y);
                }
            }
            hist.FindClusters();
            hist.CalcClusterInfo();

            while(hist.MergeIntersectingClusters())
            { }
            while(hist.MergeCloseClusters())
            { }
            while(hist.EliminateLowHitCountClusters())
            { }
            hist.RemoveDistantSmallAreaClusters();
            hist.MergeRemainingClusters();
        }

        private void DefineClipRectangle()
        {
            for (var i = 0; i < hist.ClusterList.Count; i++)
            {
                var cluster = hist.ClusterList[i];
                // Only the last cluster sets the crop, and that is fine because
                // MergeRemainingClusters leaves at most one cluster. With none, the crop fields
                // keep their previous or default values.
                var clusterMinXPadded = cluster.MinXReal - Margin;
                var clusterMinYPadded = cluster.MinYReal - Margin;
                var clusterMaxXPadded = cluster.MaxXReal + Margin;
                var clusterMaxYPadded = cluster.MaxYReal + Margin;

                var l0 = new Coords3f(clusterMinXPadded, clusterMinYPadded, 0);
                var r0 = new Coords3f(clusterMaxXPadded, clusterMinYPadded, 0);
                var t0 = new Coords3f(clusterMaxXPadded, clusterMaxYPadded, 0);
                var b0 = new Coords3f(clusterMinXPadded, clusterMaxYPadded, 0);
                bottom0 = l0;
                right0 = r0;
                top0 = t0;
                // The field names are crossed over: bottom0 holds min/min and left0 holds min/max.
                // DrawImage takes them as left, right, top, bottom crop, so it reads leftCrop.x
                // and topCrop.y and bottomCrop.y, which are min-x, max-y and max-y.
                left0 = b0;
            }
        }

        /// <summary>
        /// This is the scale of the picture taken to draw the part in relation to the pixelmap given back of GD&amp;T image
        /// </summary>
        private const int AntialiasFactor = 4;
        /// <summary>
        /// This is the absolute value of the picture taken to draw the part in relation to the pixelmap given back of GD&amp;T image
        /// </summary>
        private const float BitmapConstantScale = 5525f;
        /// <summary>
        /// This is the scale used to draw the oversized image that is later reduced by the antialias factor
        /// </summary>
        private const float BitmapScale = 5525f * AntialiasFactor;

        private GdtImage DrawImage(Coords3f left, Coords3f right, Coords3f top, Coords3f bottom,
            Coords3f leftCrop,Coords3f rightCrop, Coords3f topCrop, Coords3f bottomCrop)
        {
            var fullWidth = right.x - left.x;
            var fullHeight = top.y - bottom.y;
            var cropWidth = rightCrop.x - leftCrop.x;
            // The crop is sized at the final scale while the full picture is drawn at 4× and then
            // reduced. The crop offsets below use the final scale for the same reason.
            var cropHeight = topCrop.y - bottomCrop.y;
            var fullemitterWidth = (int)(fullWidth * BitmapScale);
            var fullemitterHeight = (int)(fullHeight * BitmapScale);

            var cropemitterWidth = (int)(cropWidth * BitmapConstantScale);
            var cropemitterHeight = (int)(cropHeight * BitmapConstantScale);

            // Zero or negative sizes cause GDI+ to throw, for example when there are no vertices
            // and the bounds keep their MaxValue seeds.
            var bitmap = new Bitmap(fullemitterWidth / AntialiasFactor, fullemitterHeight / AntialiasFactor);

            var g0 = Graphics.FromImage(bitmap);
            var bitmap0 = new Bitmap(fullemitterWidth, fullemitterHeight);
            var g = Graphics.FromImage(bitmap0);
            var lineStyle = new Pen(Color.Black, 3);
            var lineStyle1 = new Pen(Color.Black, 1);
            lineStyle.SetLineCap(LineCap.Round, LineCap.Round, DashCap.Round);
            lineStyle1.SetLineCap(LineCap.Round, LineCap.Round, DashCap.Round);
            Brush whiteBrush = new SolidBrush(Color.White);
            g.FillRectangle(whiteBrush, 0, 0, fullemitterWidth, fullemitterHeight);
            for (var i = 0; i < gdtGroups.Count; i++)
            {
                for (var j = 0; j < gdtGroups[i].Lines.Count; j++)
                {
                    var i0 = gdtGroups[i].Lines[j].I0;
                    var i1 = gdtGroups[i].Lines[j].I1;
                    var v0 = gdtGroups[i].Vertex[i0];
                    var v1 = gdtGroups[i].Vertex[i1];

                    v0 = new Coords3f(v0.x, v0.y, v0.z);
                    v1 = new Coords3f(v1.x, v1.y, v1.z);

                    // The same left and bottom offset applies to every line, so it only needs
                    // computing once.
                    var fullMinX = (int)(left.x * BitmapScale);
                    var fullMinY = (int)(bottom.y * BitmapScale);

                    var x0 = (int)((v0.x) * BitmapScale) - fullMinX;
                    var y0 = (int)((v0.y) * BitmapScale) - fullMinY;
                    var x1 = (int)((v1.x) * BitmapScale) - fullMinX;
                    var y1 = (int)((v1.y) * BitmapScale) - fullMinY;
                    // Y is flipped because GDI+ puts y = 0 at the top while model y grows upward.
                    g.DrawLine(lineStyle, x0, fullemitterHeight - y0, x1, fullemitterHeight - y1);
                }// for j to gdtgroups[i].lines.Count
            }//for i to gdtGroups.Count

            g0.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // The picture is drawn at 4× and resampled down, which softens the 3-pixel lines.
            g0.DrawImage(bitmap0, 0, 0, fullemitterWidth / AntialiasFactor, fullemitterHeight / AntialiasFactor);
            bitmap0.Dispose();

            planeNormal.NormalizeInPlace();
            upVector.NormalizeInPlace();
            // Up is made perpendicular to the plane normal so the returned frame is orthonormal.
            var right0Vector = upVector.Cross(planeNormal);
            upVector = planeNormal.Cross(right0Vector);
            upVector.NormalizeInPlace();

            var cropedx = (int)((leftCrop.x - left.x) * BitmapConstantScale);
            // The offset is measured from the top, because bitmap rows start at the top edge.
            var cropedy = (int)((top.y - topCrop.y) * BitmapConstantScale);
            var rect0 = new Rectangle(
                    cropedx,
                    cropedy,
                    cropemitterWidth,
                    cropemitterHeight
                    );
            var rect1 = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            position = Calc3DPosition(rect1, rect0);
            return new GdtImage(bitmap, position, planeNormal, upVector);
        }

        private double interpolate(double min0, double max0, double min1, double max1, double val)
        {
            var scale = max1 - min1;
            // This maps val linearly from [min0,max0] onto [min1,max1]. For example, with a range
            // of 0 to 100 mapped to 2 to 4, a val of 25 gives 2.5. When min0 equals max0 the
            // division is by zero.
            var val0 = scale * (val - min0) / (max0 - min0) + min1;
            return val0;
        }

        private Vector3d Calc3DPosition(Rectangle fullRectangle, Rectangle cropRectangle)
        {
            // The rotation rebuilt here must match the one used in OrientGdt's None branch, so
            // that the inverse matrix maps image coordinates back onto the same plane.
            var angle = Angle(dir, planeNormal);
            if (Math.Abs(angle) > .01)
            {
                var axis = planeNormal.Cross(dir);
                axis.NormalizeInPlace();
                Identity();
                var tgt = theCameraSettings.Position.ScaleAndAdd(theCameraSettings.ViewDirection, theCameraSettings.TargetDistance);
                Rotate((float)angle, (float)axis.X, (float)axis.Y, (float)axis.Z);
                LookAt(
                    (float)theCameraSettings.Position.X,
                    (float)theCameraSettings.Position.Y,
                    (float)theCameraSettings.Position.Z,
                    (float)tgt.X,
                    (float)tgt.Y,
                    (float)tgt.Z,
                    (float)up.X,
                    (float)up.Y,
                    (float)up.Z);
            }
            else
            {
                Identity();
                var tgt = theCameraSettings.Position.ScaleAndAdd(theCameraSettings.ViewDirection, theCameraSettings.TargetDistance);
                LookAt(
                    (float)theCameraSettings.Position.X,
                    (float)theCameraSettings.Position.Y,
                    (float)theCameraSettings.Position.Z,
                    (float)tgt.X,
                    (float)tgt.Y,
                    (float)tgt.Z,
                    (float)up.X,
                    (float)up.Y,
                    (float)up.Z);
            }
            var res = new float[3];
            var x = (float)position.X;
            var y = (float)position.Y;
            var z = (float)position.Z;
            MapVertex(x, y, z, res);
            var origin = new Vector3d(res[0], res[1], res[2]);
            var modelBounds = new BBox();
            var tmpV = new Vector3d();
            foreach (var p in primitivesList)
            {
                foreach (var v in p.Vertices)
                {
                    x = v.X;
                    y = v.Y;
                    z = v.Z;
                    MapVertex(x, y, z, res);
                    tmpV.X = res[0];
                    tmpV.Y = res[1];
                    // Depth is pinned to the depth of the origin, so the bounds lie in the image
                    // plane through the position.
                    tmpV.Z = origin.Z;
                    modelBounds.Add(tmpV);
                }
            }
            // The inverse takes view-space points back to world space for the final MapVertex.
            var positionMatrix = GetMatrix().Inverse();
            SetMatrix(positionMatrix);

            var minBox = new Vector3d(modelBounds.Min);
            var maxBox = new Vector3d(modelBounds.Max);
            var x5 = (interpolate(0, fullRectangle.Width, minBox.X, maxBox.X, cropRectangle.Left));
            // The y range is reversed because rectangle rows grow downward.
            var y5 = (interpolate(fullRectangle.Height, 0, minBox.Y, maxBox.Y, cropRectangle.Top));
            // The corner is moved out by one text height, left and up, in view space.
            var origin2d = new Vector3d(x5 - textHeightInMeters, y5 + textHeightInMeters , origin.Z);
            MapVertex((float)origin2d.X, (float)origin2d.Y, (float)origin2d.Z, res);
            return new Vector3d(res[0], res[1], res[2]);
        }
    }
}
