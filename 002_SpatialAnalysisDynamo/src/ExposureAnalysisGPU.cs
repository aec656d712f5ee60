using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using RevitServices.Persistence;
using Revit.Elements;

namespace SpatialAnalysisDynamo
{
    [IsVisibleInDynamoLibrary(false)]
    public class RIsovist
    {
        public double ViewHeightFt;
        public double ViewAngleGrad;

        public List<Vector3d> VantagePointsFt;
        public List<Vector3d> RaysFt;
        
        // array of the same length as RaysFt where each value is an index of the vantagePoint that a ray at the same index corresponds
        public List<int> RaysToVantagePoints;
        // array of the same length as RaysFt where each value is the intersected element (in case it is hit)  at the same index corresponds
        public List<int> HitObjectsIdToRays;

        // an array of arrays where for every vantage point an array of values is stored and every value might be a custom value when rays can be of different length
        public double[][] PropertiesPerVantagePoints;

        

        /// <summary>
        /// Every list starts empty and grows together; RaysToVantagePoints and HitObjectsIdToRays
        /// must gain one entry per ray added to RaysFt to stay index-aligned.
        /// </summary>
        public RIsovist(int VantagePointsCount, double ViewHeightFt, double ViewAngleGrad)
        {
            this.VantagePointsFt          = new List<Vector3d>();
            this.RaysFt                   = new List<Vector3d>();
            this.RaysToVantagePoints      = new List<int>();
            this.HitObjectsIdToRays       = new List<int>();
            // Only the outer array is allocated; each vantage point's inner array stays null until
            // filled, since its length can differ per vantage point.
            this.PropertiesPerVantagePoints = new double[VantagePointsCount][];

            this.ViewHeightFt                    = ViewHeightFt;
            this.ViewAngleGrad                   = ViewAngleGrad;
        }
    }

    [IsVisibleInDynamoLibrary(false)]
    public class RVisibility
    {
        public List<CLine> ElementLines;

        public List<int>      ElementLinesToModelLinesIds;


        
        public int[]     ElementIds;

        public List<int> LinesToElementIndexes;
        
        // this array is the same length as ElementLines and every value is the count of intersections per line
        public int[] LinesHitCounts;

        // this array is the same length as ElementLines and every value is the normalized count of intersections per line
        public double[] LinesHitCountsNormalized;

        // this array is the same length as Elements and every value is the count intersections per Element
        public int[] ElementsHitCounts;

        // this array is the same length as Elements and every value is the ratio of intersections per Element
        public double[] RayHitsPerElementPercentage;

        // this array is the same length as ElementLines and every value is the ration of intersections per ElementLine
        public double[] RayHitsPerLinePercentage;

        public double[] RayToLineAnglePerRay;
        public double[] RayToLineLengthPerRay;

        public int[] RayToElementIdPerRay;

        public int[] RayToLineIdPerRay;


        public void RVisibilityInit(List<Revit.Elements.Element> elements, int raysCount)
        {
            // Allocates every per-line, per-element and per-ray array at its final size, so
            // ElementLines must already be filled; a null list throws here and lines added later
            // have no slot in LinesHitCounts.
            int lc = this.ElementLines.Count();
            this.LinesHitCounts = new int[lc];
            this.LinesHitCountsNormalized = new double[lc];
            this.ElementsHitCounts = new int[elements.Count];
            this.RayHitsPerElementPercentage= new double[elements.Count];
            this.RayHitsPerLinePercentage = new double[lc];
            
            // Per-ray results are sized by raysCount; this must match the RaysFt count of the
            // isovist, or indexing by ray goes out of range.
            this.RayToLineAnglePerRay      = new double[raysCount];
            this.RayToLineLengthPerRay     = new double[raysCount];
            this.RayToElementIdPerRay      = new int[raysCount];
            this.RayToLineIdPerRay         = new int[raysCount];

            // Starts empty on every init, unlike the other arrays, because it is filled as lines
            // are produced instead of sized in advance.
            this.ElementLinesToModelLinesIds = new List<int>();


            

            // ElementIds keeps the order of the input list, so ElementsHitCounts and
            // RayHitsPerElementPercentage line up with the elements by position.
            this.ElementIds = elements.Select(s => s.Id).ToArray();
        }
        /// <summary>
        /// Same layout as the overload for generic elements, but built from Revit rooms directly.
        /// </summary>
        public void RVisibilityInit(List<Autodesk.Revit.DB.Architecture.Room> elements, int raysCount)
        {
            int lc = this.ElementLines.Count();
            this.LinesHitCounts = new int[lc];
            this.LinesHitCountsNormalized = new double[lc];
            this.ElementsHitCounts = new int[elements.Count];
            this.RayHitsPerElementPercentage = new double[elements.Count];
            this.RayHitsPerLinePercentage = new double[lc];

            this.RayToLineAnglePerRay = new double[raysCount];
            this.RayToLineLengthPerRay = new double[raysCount];
            this.RayToElementIdPerRay = new int[raysCount];
            this.RayToLineIdPerRay = new int[raysCount];

            this.ElementLinesToModelLinesIds = new List<int>();




            // Rooms store the integer value of their ElementId, so ElementIds holds plain ints for
            // both element kinds and later code can treat them the same.
            this.ElementIds = elements.Select(s => s.Id.IntegerValue).ToArray();
        }
    }


    [IsVisibleInDynamoLibrary(false)]
    public class RIntersection
    {
        /// <summary>
        /// Given in Revit internal units (feet), like the other Ft-suffixed values.
        /// </summary>
        public XYZ IntersectionPoint;
        public double IntersectedRayLength;

        public int ElementIndex;
        public int VantagePointIndex;
        public int RayIndex;
    }

    [IsVisibleInDynamoLibrary(false)]
    public class CLine
    {


        public Vector3d End
        {
            get
            {
                return this.EndPoint;
            }
            set
            {
                this.EndPoint = value;
            }
        }

        public Vector3d Start
        {
            get
            {
                return this.StartPoint;
            }
            set
            {
                this.StartPoint = value;
            }
        }

        public double Length
        {
            // Recomputed from the endpoints on every read and not cached, so it always reflects
            // the current Start and End.
            get { return this.StartPoint.DistanceTo(this.EndPoint, 10); }
            // Assignments are ignored; the length follows only from the endpoints.
            set { }

        }

        internal Vector3d EndPoint;

        internal Vector3d StartPoint;

        internal CLine() { }

        internal CLine(Vector3d StartPoint, Vector3d EndPoint)
        {
            this.StartPoint = StartPoint;
            this.EndPoint = EndPoint;
        }

        /// <summary>
        /// The three public constructors copy coordinates into fresh Vector3d values, so later
        /// changes to the source points do not reach this line.
        /// </summary>
        public CLine(Autodesk.DesignScript.Geometry.Point startPoint, Autodesk.DesignScript.Geometry.Point endPoint)
        {
            this.StartPoint = new Vector3d(startPoint.X, startPoint.Y, startPoint.Z);
            this.EndPoint = new Vector3d(endPoint.X, endPoint.Y, endPoint.Z);
        }

        public CLine(XYZ startPoint, XYZ endPoint)
        {
            this.StartPoint = new Vector3d(startPoint.X, startPoint.Y, startPoint.Z);
            this.EndPoint = new Vector3d(endPoint.X, endPoint.Y, endPoint.Z);
        }

        public CLine(GPU.SharedPoint startPoint, GPU.SharedPoint endPoint)
        {
            this.StartPoint = new Vector3d(startPoint.x, startPoint.y, startPoint.z);
            this.EndPoint = new Vector3d(endPoint.x, endPoint.y, endPoint.z);
        }
    }
}
