using System;
using Bririvia.Keyboard.Common;
using Xunit;

namespace Bririvia.Tests
{
    public class MiscHelperSplineTests
    {
        [Fact]
        public void SplineIsTheNaturalCubicThroughItsKnotsAndKeepsAStraightLine()
        {
            double[] x = { 0.0, 1.0, 2.5, 4.0, 5.0 };
            double[] y = { 1.0, 3.0, 2.0, 5.0, 4.0 };
            double[] z = new double[x.Length];
            MiscHelper.MakeSplineTable(x, y, ref z);
            for (int i = 0; i < x.Length; i++)
            {
                Assert.Equal(y[i], MiscHelper.Spline(x[i], x, y, z), 9);
            }
            // 間は自然3次スプライン (両端の2階微分が 0) の値
            Assert.Equal(2.29632352941176, MiscHelper.Spline(0.5, x, y, z), 9);
            Assert.Equal(2.50861525054466, MiscHelper.Spline(1.7, x, y, z), 9);
            Assert.Equal(3.63252636165577, MiscHelper.Spline(3.3, x, y, z), 9);
            Assert.Equal(4.18482941176471, MiscHelper.Spline(4.9, x, y, z), 9);

            // 一直線上の点なら、間も外もその直線になる
            double[] ly = { 1.0, 3.0, 6.0, 9.0, 11.0 };
            MiscHelper.MakeSplineTable(x, ly, ref z);
            foreach (double t in new[] { -1.0, 0.5, 1.7, 3.3, 4.9, 6.0 })
            {
                Assert.Equal(1.0 + 2.0 * t, MiscHelper.Spline(t, x, ly, z), 9);
            }
        }

        [Fact]
        public void ParametricSplinePassesThroughItsKnotsAndKeepsAStraightLine()
        {
            double[] x = { 0.0, 3.0, 4.0, 1.0 };
            double[] y = { 0.0, 4.0, 8.0, 9.0 };
            double[] p = new double[x.Length], a = new double[x.Length], b = new double[x.Length];
            double px = 0, py = 0;
            MiscHelper.MakeSplineTable2(x, y, ref p, ref a, ref b);
            Assert.Equal(0.0, p[0]);
            Assert.Equal(1.0, p[x.Length - 1]);
            for (int i = 0; i < x.Length; i++)
            {
                MiscHelper.Spline2(p[i], ref px, ref py, x, y, p, a, b);
                Assert.Equal(x[i], px, 9);
                Assert.Equal(y[i], py, 9);
            }

            // 一直線上の点: 媒介変数は弧長の割合なので、t の点は直線上で長さの t 倍のところ
            double[] lx = { 0.0, 3.0, 6.0, 12.0 };
            double[] ly = { 0.0, 4.0, 8.0, 16.0 };
            MiscHelper.MakeSplineTable2(lx, ly, ref p, ref a, ref b);
            MiscHelper.Spline2(0.3, ref px, ref py, lx, ly, p, a, b);
            Assert.Equal(0.3 * 12.0, px, 9);
            Assert.Equal(0.3 * 16.0, py, 9);
        }
    }
}
