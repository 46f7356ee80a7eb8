/*
 * Holds one blob's measurements as public mutable fields: grid position and index, bounding
 * rectangles and centroid, shape metrics, gray-level and delta statistics, and classification; the
 * constructor only sets starting values, so callers fill the fields afterwards.
 */
using System;
using System.Drawing;

namespace TaldeRio
{
    public class BlobInfoNew
    {

        public int Row;
        public int Col;
        public int Index;

        public Rectangle RectOri;
        public Rectangle Rect;
        public PointF Centroid;
     
        public float Area;
        public float RealArea;
        public float FormFactor;
        public float PerimLength;
        public float Diameter;
        public float RealDiameter;
        public int DefectType;
        public float Value;

        public float GrayMean;
        public float GrayStdDev;
        public float GrayMin;
        public float GrayMax;
        public float GrayEnergy;

        public float DeltaMean;
        public float DeltaStdDev;
        public float DeltaMin;
        public float DeltaMax;
        public float DeltaEnergy;

        public int ClassID;

        public int DefectCategoryIndex;
        /// <summary>
        /// The constructor leaves this null, so code that reads it before a category is assigned
        /// must handle null.
        /// </summary>
        public string DefectCategoryName;

        /// <summary>
        /// RealArea, ClassID and DefectCategoryIndex are not set here but still start at zero, like
        /// any unassigned value-type field.
        /// </summary>
        public BlobInfoNew()
        {
            Row = 0;
            Col = 0;
            Index = 0;

            // A default Rectangle is empty at the origin, so a blob whose bounds are never set
            // reports zero width and height.
            RectOri = new Rectangle();
            Rect = new Rectangle();      
            Centroid = new PointF();
     
            Area = 0f;
            FormFactor = 0f;
            PerimLength = 0f;
            Diameter = 0f;
            RealDiameter = 0f;
            DefectType = 0;
            Value = 0f;

            GrayMean = 0f;
            GrayStdDev = 0f;
            GrayMin = 0f;
            GrayMax = 0f;
            GrayEnergy = 0f;

            DeltaMean = 0f;
            DeltaStdDev = 0f;
            DeltaMin = 0f;
            DeltaMax = 0f;
            DeltaEnergy = 0f;
        }

    }
}
