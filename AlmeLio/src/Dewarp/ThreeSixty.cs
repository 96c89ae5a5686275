/*
 * Unwraps a circular view into a panoramic strip. Each output column is an angle around the frame
 * centre and each output row is a distance from it, out to a radius of half the frame height. Maps
 * are rebuilt only when the input size changes, and Init reports the panorama size rather than the
 * input size.
 */
using System;
using System.Drawing;
using AlmeLio.Objects;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Threading.Tasks;

namespace AlmeLio.Dewarp
{
    public class ThreeSixty : DewarpBase, IDewarper
    {
        public ThreeSixty(Camera camera) : base(camera) {}

        public Size Init(Mat img)
        {
            
            var imgSz = Processing.RealSize(img);

            if (imgSz.Width != _w || imgSz.Height != _h)
            {
                Init(imgSz);
            }
            return new Size(newW, newH);
        }
        private void Init(Size sz)
        {
            _h = sz.Height;
            _w = sz.Width;
            float _Re = (_h / 2f);
            float _Cfx =  (_w / 2f);
            float _Cfy = (_h / 2f);
            int _WIDTH = (int)_Re;
            // The width is the circle's circumference rounded down to a multiple of 4, and the
            // height is the radius rounded down to even, so the chroma planes halve exactly; a
            // 1080-high frame gives 3392 by 540.
            int panoWidth = (int)(MathF.PI * 2 * _Re);
            panoWidth = panoWidth & ~3;
            if ((_WIDTH &1)==1)
                _WIDTH-=1;
            newW = panoWidth;
            newH = _WIDTH;

            // Source coordinates are kept so the chroma pass can halve X and Y separately.
            Point[] indexMapYPoint = new Point[newW * newH];
            _indexMapY = new int[newW * newH];
            _indexMapU = new int[(newW>>1) * (newH>>1)];
            _indexMapV = new int[(newW >> 1) * (newH >> 1)];

            // Precompute lookup tables for radius, cosine, and sine
            float[] radiusLut = new float[newH];
            float[] cosLut = new float[panoWidth];
            float[] sinLut = new float[panoWidth];

            for (int Ye = 0; Ye < newH; Ye++)
            {
                // Row 0 samples the centre, and later rows move outward to just inside the rim.
                radiusLut[Ye] = _Re * Ye / newH;
            }

            for (int Xe = 0; Xe < panoWidth; Xe++)
            {
                float ex = MathF.PI * 2 * Xe / panoWidth;
                cosLut[Xe] = MathF.Cos(ex);
                sinLut[Xe] = MathF.Sin(ex);
            }

            Parallel.For(0, newH, Ye =>
            {
                float Re = radiusLut[Ye];
                for (int Xe = 0; Xe < panoWidth; Xe++)
                {
                    // Sine drives X and cosine drives Y, so angle 0 points straight down from the
                    // centre.
                    float Xf = _Cfx + Re * sinLut[Xe];
                    float Yf = _Cfy + Re * cosLut[Xe];

                    int Xi = Math.Max(0, Math.Min((int)Xf, _w - 1));
                    int Yi = Math.Max(0, Math.Min((int)Yf, _h - 1));

                    int index = Ye * panoWidth + Xe;
                    indexMapYPoint[index] = new Point(Xi,Yi);
                    _indexMapY[index] = Yi * _w + Xi;
                    
                }
            });

            Parallel.For(0, (newH >> 1), Ye_half =>
            {
                int Ye = Ye_half << 1; 
                for (int Xe = 0; Xe < (newW >> 1); Xe++)
                {
                    int Xe_y = Xe<<1;

                    // Each chroma entry takes the source point of the Y sample at the even row and
                    // column it covers, then halves it into the source chroma plane.
                    Point yPoint = indexMapYPoint[Ye * newW + Xe_y];
                   
                    var uvIndex = (yPoint.Y >> 1) * (_w >> 1) + (yPoint.X >> 1);
                    int halfIndex = Ye_half * (newW >> 1) + Xe;
                    _indexMapU[halfIndex] = uvIndex;
                    _indexMapV[halfIndex] = uvIndex;
                }
            });
        }
    }
}
