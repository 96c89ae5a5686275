// Stand-in for the Emgu.CV package over OpenCvSharp4: IBackgroundSubtractor and the bgsegm CNT
// subtractor. OpenCvSharp's native library does not export bgsegm's CNT, so its counting method is
// done here over the frame's pixels: a pixel is background once its value has stayed within
// StableThreshold of the previous frame for minPixelStability frames in a row, foreground otherwise.
// With useHistory, a pixel that held a value for up to maxPixelStability frames keeps it as its
// long-term background, and a pixel that moves back to that value counts as background at once.
using OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>A background model that turns each frame into a foreground mask.</summary>
    public interface IBackgroundSubtractor
    {
        /// <summary>Updates the model with image and writes its foreground mask (0 or 255 per pixel) into fgMask.</summary>
        void Apply(IInputArray image, IOutputArray fgMask);
    }
}

namespace Emgu.CV.BgSegm
{
    /// <summary>Background subtraction by counting how long each pixel stays stable (CNT).</summary>
    public class BackgroundSubtractorCNT : IBackgroundSubtractor, IDisposable
    {
        /// <summary>Largest grey-level change between two frames that still counts as stable.</summary>
        private const int StableThreshold = 30;

        private readonly int _minPixelStability;
        private readonly bool _useHistory;
        private readonly int _maxPixelStability;
        private readonly bool _isParallel;

        private OpenCvSharp.Mat _gray = new();
        private OpenCvSharp.Mat _prev = new();
        private OpenCvSharp.Mat _mask = new();
        private int[] _count = [];
        private int[] _historyCount = [];
        private byte[] _historyValue = [];

        public BackgroundSubtractorCNT(int minPixelStability = 15, bool useHistory = true, int maxPixelStability = 15 * 60, bool isParallel = true)
        {
            _minPixelStability = minPixelStability;
            _useHistory = useHistory;
            _maxPixelStability = maxPixelStability;
            _isParallel = isParallel;
        }

        public unsafe void Apply(IInputArray image, IOutputArray fgMask)
        {
            using (var input = image.GetInputArray())
            using (var frame = input.GetMat())
            {
                if (frame.Channels() == 1) frame.CopyTo(_gray);
                else Cv2.CvtColor(frame, _gray, frame.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
            }
            int rows = _gray.Rows, cols = _gray.Cols;
            _mask.Create(rows, cols, MatType.CV_8UC1);
            if (_prev.Rows != rows || _prev.Cols != cols)
            {
                // First frame, or a new size: every pixel starts unstable.
                _count = new int[rows * cols];
                _historyCount = new int[rows * cols];
                _historyValue = new byte[rows * cols];
                _mask.SetTo(Scalar.All(0));
            }
            else
            {
                byte* cur = (byte*)_gray.Data, prev = (byte*)_prev.Data, mask = (byte*)_mask.Data;
                long curStep = _gray.Step(), prevStep = _prev.Step(), maskStep = _mask.Step();
                void Row(int y)
                {
                    byte* c = cur + y * curStep, p = prev + y * prevStep, m = mask + y * maskStep;
                    int i = y * cols;
                    for (int x = 0; x < cols; x++, i++)
                        m[x] = Pixel(i, c[x], p[x]) ? (byte)0 : (byte)255;
                }
                if (_isParallel) Parallel.For(0, rows, Row);
                else for (int y = 0; y < rows; y++) Row(y);
            }
            _gray.CopyTo(_prev);
            using var dst = fgMask.GetOutputArray();
            _mask.CopyTo(dst);
        }

        // Counts pixel i on; true when it is background.
        private bool Pixel(int i, byte current, byte previous)
        {
            if (Math.Abs(current - previous) < StableThreshold)
            {
                ref int count = ref _count[i];
                if (count < _minPixelStability) count++;
                if (_useHistory)
                {
                    // The value held longest becomes the long-term background.
                    if (Math.Abs(current - _historyValue[i]) < StableThreshold)
                    {
                        if (_historyCount[i] < _maxPixelStability) _historyCount[i]++;
                    }
                    else if (count >= _minPixelStability && --_historyCount[i] <= 0)
                    {
                        _historyValue[i] = current;
                        _historyCount[i] = 1;
                    }
                }
                if (count >= _minPixelStability) return true;
            }
            else _count[i] = 0;
            return _useHistory && _historyCount[i] >= _minPixelStability && Math.Abs(current - _historyValue[i]) < StableThreshold;
        }

        public void Dispose()
        {
            _gray.Dispose();
            _prev.Dispose();
            _mask.Dispose();
        }
    }
}
