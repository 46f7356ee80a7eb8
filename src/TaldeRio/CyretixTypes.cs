/*
 * Declares plain data structs. ShotLine groups a line's type, pixel count, two intersection
 * points, angle, distance to the image center and length; MyStruct pairs a Bitmap with a string;
 * MaskItem holds two x values.
 */
using System.Drawing;

namespace TaldeRio
{
    public struct ShotLine
    {
        public int LightDark;  // 亮暗线缺陷 

        public int ShotlineType;  // 分区线种类

        public int MatchPointNum;  //像素个数

        public PointF IntersectPoint1;   // 和分区线的交点 1
        public PointF IntersectPoint2;
        public double RadialAngle;       // 线的角度
        public double RadialDistance;   // 线到图像中心的距离

        public double LineLength;       // 线的长度
    }

    struct MyStruct
    {
        public Bitmap bmp;
        public string str;
    }

    public struct MaskItem
    {
        public int X1;
        public int X2;
    }
}
