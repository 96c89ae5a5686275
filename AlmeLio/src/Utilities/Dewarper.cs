/*
 * Remaps camera frames through a precomputed byte lookup table. The table either corrects fisheye
 * distortion at the same size or unwraps a circular image into a panorama strip. On every call,
 * Dewarp reads the mode and parameters from the camera's dewarp settings. It rebuilds the table
 * with InitFisheye or Init360 only when a cached input differs, then copies each output byte from
 * the input offset the table names. The table, frame size, channel count and fisheye parameters
 * persist in fields and act as the cache key.
 */
using AlmeLio.Objects;
using Emgu.CV;
using System;
using System.Drawing;

namespace AlmeLio.Utilities
{
  public class Dewarper
  {
    /// <summary>
    /// Dewarp only checks for "360"; any other mode string takes the fisheye path.
    /// </summary>
    public static string[] Modes = new string[] { "FishEye", "360" };

    private double _mScaleFeSize;
    private double _aFocalLinPixels;
    /// <summary>
    /// One entry per output byte, holding the input byte offset to copy from.
    /// </summary>
    private int[] _indexMap;
    private int _channels;

    private int _offsetx;
    private int _offsety;
    private int _mFeLimit = -1;

    private readonly Camera _camera;

    /// <summary>
    /// Starting at -1 means no real frame matches, so the first Dewarp call always builds a table.
    /// </summary>
    private int _w = -1;
    private int _h = -1;
    private int outW;
    private int outH;
    private string _mode = "FishEye";

    public Dewarper(Camera camera)
    {
      _camera = camera;
    }

    private void InitFisheye(Mat img, double aFocalLinPixels, int limit, double scale, int offsetx, int offsety)
    {
      // At least one table entry keeps the clamp to _mFeLimit - 1 from producing a negative index.
      limit = Math.Max(1, limit);
      _mFeLimit = limit;
      _mScaleFeSize = scale;
      _aFocalLinPixels = aFocalLinPixels;
      _w = img.Width;
      _h = img.Height;
      _offsetx = offsetx;
      _offsety = offsety;
      _channels = img.NumberOfChannels;

      // Entry i is the source radius, in focal lengths, for an output radius of i / 1000 focal
      // lengths; entry 0 is 0, so the centre maps to itself.
      double[] arr = new double[_mFeLimit];
      for (int i = 0; i < _mFeLimit; i++)
      {
        double r = Math.Sqrt(1.0 - 1.0 / Math.Sqrt(1.0 + (double)i * (double)i / 1000000.0)) * 1.4142136;
        arr[i] = r;
      }

      _indexMap = new int[_w * _h * _channels];

      for (int x = 0; x < _w; x++)
      {
        for (int y = 0; y < _h; y++)
        {
          bool direct_x = x > offsetx;
          bool direct_y = y > offsety;

          int xmoved = x - offsetx;
          int ymoved = y - offsety;

          int r2 = xmoved * xmoved + ymoved * ymoved;
          double theta = Math.Atan2(ymoved, xmoved);

          // Output distance in thousandths of a focal length, matching the table's step; e.g.
          // focal length 500 and a pixel 250 px from centre give index 500, and farther pixels
          // reuse the last entry.
          int lutIndex = (int)(Math.Sqrt(r2) / aFocalLinPixels * 1000);
          if (lutIndex >= _mFeLimit)
          {
            lutIndex = _mFeLimit - 1;
          }

          // Dividing by the scale pulls sampling toward the centre as scale grows.
          double fisheyeDistance = aFocalLinPixels * arr[lutIndex] / _mScaleFeSize;

          double deltax = Math.Abs(fisheyeDistance * Math.Cos(theta));
          double deltay = Math.Abs(fisheyeDistance * Math.Sin(theta));

          int lBigIndex = (int)(offsetx + (direct_x ? deltax : -deltax));
          int lBigIndey = (int)(offsety + (direct_y ? deltay : -deltay));

          lBigIndex = Math.Max(0, Math.Min(lBigIndex, _w - 1));
          lBigIndey = Math.Max(0, Math.Min(lBigIndey, _h - 1));

          int smallIndex = (y * _w + x) * _channels;
          int bigIndex = (lBigIndey * _w + lBigIndex) * _channels;

          int c = 0;
          do
          {
            _indexMap[smallIndex + c] = bigIndex + c;
            ++c;
          } while (c < _channels);
        }
      }
    }

    /// <summary>
    /// Column Xe becomes an angle (one full turn across We) and row Ye a radius up to R around the
    /// centre; angle 0 points straight down, and Xe = We / 4 points right.
    /// </summary>
    private Point Find360Point(int Xe, int Ye, double R, double Cfx, double Cfy, double He, double We)
    {
      Point sourcePoint = new Point();
      double lR, Theta;
      lR = (Ye / He) * R;
      Theta = (Xe / We) * 2.0 * Math.PI;
      double Xf = Cfx + (lR * Math.Sin(Theta));
      double Yf = Cfy + (lR * Math.Cos(Theta));
      sourcePoint.X = (int)Xf;
      sourcePoint.Y = (int)Yf;
      return sourcePoint;
    }

    private void Init360(Mat img, out int newW, out int newH)
    {
      _h = img.Height;
      _w = img.Width;
      double R, Cfx, Cfy;
      // Integer halves; e.g. a frame 1080 high gives R = 540 and a strip 3392 wide (540 × 2π ≈
      // 3392.9, truncated, already even) by 540 high.
      R = _h / 2;
      Cfx = _w / 2;
      Cfy = _h / 2;

      double He = R;
      double We = R * Math.PI * 2.0;
      int Wd = (int)We;
      int Wu = (int)He;

      if (Wd % 2 != 0)
      {
        --Wd;
      }

      if (Wu % 2 != 0)
      {
        --Wu;
      }

      _channels = img.NumberOfChannels;
      _indexMap = new int[Wd * Wu * img.NumberOfChannels];

      for (int x = 0; x < Wd; x++)
        for (int y = 0; y < Wu; y++)
        {
          Point sourcePoint = Find360Point(x, y, R, Cfx, Cfy, He, We);
          // Rows are flipped, so the circle's centre lands on the bottom row and its rim on the
          // top.
          int targetindex = ((Wu - y - 1) * Wd + x) * _channels;
          int sourceindex = (sourcePoint.Y * _w + sourcePoint.X) * _channels;
          int c = 0;
          do
          {
            _indexMap[targetindex + c] = sourceindex + c;
            ++c;
          } while (c < _channels);
        }
      newW = Wd;
      newH = Wu;
    }

    public unsafe Mat Dewarp(Mat img)
    {
      string mode = _camera.CameraObject.dewarp.mode;

      if (mode == "360")
      {
        if (mode != _mode || img.Width != _w || img.Height != _h || _channels != img.NumberOfChannels)
        {
          Init360(img, out outW, out outH);
        }
      }
      else
      {
        double aFocalLength = _camera.CameraObject.dewarp.focallength;
        int limit = _camera.CameraObject.dewarp.limit;
        // The stored scale is in tenths, e.g. 15 becomes 1.5.
        double scale = Convert.ToDouble(_camera.CameraObject.dewarp.scale) / 10;
        int offsetx = img.Width / 2;
        int offsety = img.Height / 2;

        if (mode != _mode ||
            Math.Abs(_aFocalLinPixels - aFocalLength) > double.Epsilon ||
            limit != _mFeLimit ||
            Math.Abs(scale - _mScaleFeSize) > double.Epsilon ||
            img.Width != _w ||
            img.Height != _h ||
            _offsetx != offsetx ||
            _offsety != offsety ||
            _channels != img.NumberOfChannels)
        {
          InitFisheye(img, aFocalLength, limit, scale, offsetx, offsety);
        }
        outW = img.Width;
        outH = img.Height;
      }

      _mode = mode;

      Mat dwrpimg = new Mat(outH, outW, img.Depth, img.NumberOfChannels);

      byte* pIn = (byte*)img.DataPointer.ToPointer();
      byte* pOut = (byte*)dwrpimg.DataPointer.ToPointer();

      // The table length equals outW × outH × channels, so this fills the whole output buffer.
      for (int i = 0; i < _indexMap.Length; i++)
      {
        *(pOut + i) = *(pIn + _indexMap[i]);
      }

      // The input frame is disposed here, so callers must not use it after passing it in.
      img.Dispose();

      return dwrpimg;
    }
  }
}
