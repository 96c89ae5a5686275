/*
 * Edits raw YUV420P frames held in single-channel 8-bit Mats whose row count is height*3/2. The Y
 * plane of width*height bytes comes first, followed by U and then V, each
 * ((width+1)/2)*((height+1)/2) bytes. Most methods derive the picture size from the Mat, compute
 * the three plane offsets from it, and then do one of two things: wrap each plane in a
 * pointer-backed Mat for OpenCV (resize, rotate, flip), or write bytes directly (fills, lines,
 * rectangles, pixelation, masking). Drawing methods first turn a Bgr color into Y, U and V bytes
 * with BgrToYuv, then paint luma at full resolution and chroma at half resolution in both
 * directions. Most offsets are computed from the width rather than the Mat's step, so frames are
 * expected to be packed without row padding.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace AlmeLio.YUVTools
{

	/// <summary>
	/// Holds no state apart from one constant, so every method works only on the Mats and pointers
	/// it is given.
	/// </summary>
	public static class Processing
	{

		internal const int ParallelPixelThreshold = 1048576;

		/// <summary>
		/// Resizes the three planes of a YUV420P source buffer into <paramref name="dstPtr"/>
		/// without any intermediate allocations.
		/// </summary>
		private static unsafe void ResizePlanes(
			byte* srcPtr, Size srcSize,
			byte* dstPtr, Size dstSize,
			Inter interpolation = Inter.Linear)
		{
			// Chroma dimensions round up, so a 1921x1081 source has a 961x541 chroma plane. For
			// 1920x1080, Y is 2073600 bytes and each chroma plane is 960x540 = 518400 bytes.
			int srcYPixels = srcSize.Width * srcSize.Height;
			int srcUVWidth = (srcSize.Width + 1) / 2;
			int srcUVHeight = (srcSize.Height + 1) / 2;
			int srcUVPixels = srcUVWidth * srcUVHeight;

			int dstYPixels = dstSize.Width * dstSize.Height;
			int dstUVWidth = (dstSize.Width + 1) / 2;
			int dstUVHeight = (dstSize.Height + 1) / 2;
			int dstUVPixels = dstUVWidth * dstUVHeight;

			Size dstUVSize = new(dstUVWidth, dstUVHeight);

			// Y plane: full resolution, no padding
			using (Mat yuvMat = new(srcSize.Height, srcSize.Width, DepthType.Cv8U, 1, (nint)srcPtr, srcSize.Width))
			using (Mat outMat = new(dstSize.Height, dstSize.Width, DepthType.Cv8U, 1, (nint)dstPtr, dstSize.Width))
			{
				// The wrapping Mats borrow the caller's memory with step equal to width. Because
				// outMat already has the requested size and type, OpenCV writes into dstPtr
				// instead of reallocating, so dstPtr must hold at least dstYPixels + 2 *
				// dstUVPixels bytes.
				CvInvoke.Resize(yuvMat, outMat, dstSize, 0, 0, interpolation);
			}

			// U starts right after the Y bytes in both buffers, and each chroma plane is resized
			// on its own at half resolution.
			using (Mat uUVMat = new(srcUVHeight, srcUVWidth, DepthType.Cv8U, 1, (nint)(srcPtr + srcYPixels), srcUVWidth))
			using (Mat outUMat = new(dstUVHeight, dstUVWidth, DepthType.Cv8U, 1, (nint)(dstPtr + dstYPixels), dstUVWidth))
			{
				CvInvoke.Resize(uUVMat, outUMat, dstUVSize, 0, 0, interpolation);
			}

			// V follows U, so its offset adds one chroma plane size to the Y size.
			using (Mat vUVMat = new(srcUVHeight, srcUVWidth, DepthType.Cv8U, 1, (nint)(srcPtr + srcYPixels + srcUVPixels), srcUVWidth))
			using (Mat outVMat = new(dstUVHeight, dstUVWidth, DepthType.Cv8U, 1, (nint)(dstPtr + dstYPixels + dstUVPixels), dstUVWidth))
			{
				CvInvoke.Resize(vUVMat, outVMat, dstUVSize, 0, 0, interpolation);
			}
		}

		/// <summary>
		/// YUV420P形式のMatから、偶数ピクセル境界に揃えた実際の映像サイズ（Chroma 2x2ブロックに準拠）を取得します。
		/// </summary>
		/// <param name="mat">対象のMat</param>
		/// <returns>実際の画像（バッファ）のサイズ</returns>
		public static Size RealSize(this Mat mat) => mat.NumberOfChannels == 1 ? new(mat.Width, (mat.Rows * 2) / 3) : mat.Size;

		/// <summary>
		/// YUV420P形式のMat全体を指定色で塗りつぶします。
		/// </summary>
		public static void Fill(this Mat yuvMat, Bgr color)
		{
			// FillRectangle still clamps the rectangle, and it returns without writing when the
			// Mat is not single-channel or its rows are not a multiple of three.
			var realSize = yuvMat.RealSize();
			FillRectangle(yuvMat, new(0, 0, realSize.Width, realSize.Height), color);
		}

		/// <summary>
		/// YUV420P形式のMatの指定された矩形領域を指定色で塗りつぶします。
		/// </summary>
		public static void Fill(this Mat yuvMat, Rectangle rect, Bgr color) => FillRectangle(yuvMat, rect, color);

		/// <summary>
		/// Allocates a new packed frame of one color. Odd dimensions are rounded up first, so 5x3
		/// becomes 6x4 with 6 rows of storage. Zero or negative dimensions become 0 and throw.
		/// </summary>
		public static unsafe Mat CreateMat(Size sz, Bgr color)
		{
			BgrToYuv(color, out var yByte, out var uByte, out var vByte);

			int width = EnsureEvenDimension(sz.Width);
			int height = EnsureEvenDimension(sz.Height);
			if (width <= 0 || height <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(sz), "YUV420P dimensions must be positive.");
			}

			// With even dimensions each chroma plane is exactly width/2 by height/2. Y plus both
			// chroma planes therefore equals the height*3/2 rows allocated below, so the three
			// spans cover the new buffer exactly.
			int ySize = width * height;
			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;
			int uvSize = uvWidth * uvHeight;

			Mat mat = new(height * 3 / 2, width, DepthType.Cv8U, 1);
			byte* ptr = (byte*)mat.DataPointer.ToPointer();

			Span<byte> yPlane = new(ptr, ySize);
			Span<byte> uPlane = new(ptr + ySize, uvSize);
			Span<byte> vPlane = new(ptr + ySize + uvSize, uvSize);

			yPlane.Fill(yByte);
			uPlane.Fill(uByte);
			vPlane.Fill(vByte);

			return mat;
		}

		/// <summary>
		/// Wraps a packed YUV420P picture (as av_image_fill_arrays lays it out with alignment 1)
		/// in a Mat without copying; the buffer must outlive the Mat.
		/// </summary>
		public static Mat CreateMat(IntPtr buffer, global::FFmpeg.AutoGen.int_array4 linesize, int width, int height)
		{
			// Only linesize[0], the Y row stride, is used as the step for every row of the wrapped
			// Mat, including the rows that hold U and V.
			return new Mat(height * 3 / 2, width, DepthType.Cv8U, 1, buffer, linesize[0]);
		}

		/// <summary>
		/// Follows the same size rules as CreateMat, but the Mat comes from MatPool.Rent. Fill then
		/// paints the whole picture area, replacing whatever bytes the rented buffer held.
		/// </summary>
		public static Mat CreateMatFromMatPool(Size sz, Bgr color)
		{
			int width = EnsureEvenDimension(sz.Width);
			int height = EnsureEvenDimension(sz.Height);
			if (width <= 0 || height <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(sz), "YUV420P dimensions must be positive.");
			}

			var mat = MatPool.Rent(height * 3 / 2, width, 1);
			Fill(mat, color);

			return mat;
		}

		/// <summary>
		/// YUV420P Matリサイズ関数（4の倍数サイズ要求問題を回避）
		/// </summary>
		/// <param name="source"></param>
		/// <param name="sz"></param>
		/// <param name="disposeOriginal"></param>
		/// <returns></returns>
		public static unsafe Mat Resize(Mat source, Size sz, bool disposeOriginal = true)
		{
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			// Odd target dimensions round up, e.g. 641x361 becomes 642x362. sz is a copy, so the
			// caller's value is unchanged.
			if ((sz.Height % 2) != 0)
			{
				sz.Height++;
			}

			if ((sz.Width % 2) != 0)
			{
				sz.Width++;
			}

			var realSize = source.RealSize();
			// With disposeOriginal the source instance itself is returned, so the caller must
			// dispose only that one object. Otherwise a deep copy is returned and both Mats need
			// disposing.
			if (sz == realSize)
			{
				return disposeOriginal ? source : source.Clone();
			}

			// ResizePlanes writes all three planes of this buffer, so it needs no clearing. The
			// source is read with its RealSize and width-based offsets.
			Mat resultMat = new(sz.Height * 3 / 2, sz.Width, DepthType.Cv8U, 1);
			
			ResizePlanes((byte*)source.DataPointer, realSize, (byte*)resultMat.DataPointer, sz);

			// The source is disposed only after ResizePlanes has finished reading it.
			if (disposeOriginal)
			{
				source.Dispose();
			}
			return resultMat;

		}

		/// <summary>
		/// YUV420P Matリサイズ
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination"></param>
		public static unsafe void Resize(Mat source, Mat destination)
		{
			// Both sizes come from the Mats, so destination must already be allocated at the
			// target size; nothing is allocated or checked here.
			var srcSize = source.RealSize();
			var dstSize = destination.RealSize();

			ResizePlanes((byte*)source.DataPointer, srcSize, (byte*)destination.DataPointer, dstSize);
		}

		/// <summary>
		/// YUV420P Matリサイズ
		/// </summary>
		/// <param name="source"></param>
		/// <param name="destination"></param>
		/// <param name="resizeMode"></param>
		public static unsafe void Resize(Mat source, Mat destination, Enums.ResizeMode resizeMode)
		{
			// 入力チェック
			if (source is null || source.IsEmpty)
			{
				// Null or empty input leaves destination untouched and raises no error.
				return;
			}

			// 4:2:0 の総行数 H = h*3/2 より、H % 3 == 0 を確認（単チャンネル前提）
			if (source.NumberOfChannels != 1 || (source.Rows % 3) != 0)
			{
				// Layouts that are not YUV420P are ignored the same way, with destination
				// unchanged.
				return;
			}

			int maxWidth = source.Width;

			// 目標幅の決定
			switch (resizeMode)
			{
				// Native copies the frame unchanged, and CopyTo also gives destination the
				// source's size.
				case Enums.ResizeMode.Native:
					source.CopyTo(destination);
					return;
				// The presets cap the width but never enlarge: a 640-wide source under Large stays
				// 640 wide. Any other enum value keeps the source width, which the equality check
				// below turns into a plain copy.
				case Enums.ResizeMode.Small:
					maxWidth = Math.Min(source.Width, 480);
					break;
				case Enums.ResizeMode.Medium:
					maxWidth = Math.Min(source.Width, 800);
					break;
				case Enums.ResizeMode.Large:
					maxWidth = Math.Min(source.Width, 1280);
					break;
			}

			// When the cap equals the current width, e.g. a 480-wide source with Small, the frame
			// is copied instead of resized.
			var realSize = source.RealSize();
			// すでに目標幅ならコピーして終了
			if (maxWidth == realSize.Width)
			{
				source.CopyTo(destination);
				return;
			}

			// アスペクト比から高さを決定（整数化）
			double aspectRatio = (double)realSize.Height / realSize.Width;
			// Height follows the source aspect ratio and is truncated. For 1366x768 with Small,
			// 768/1366 * 480 = 269.87 is truncated to 269, then made even below as 270.
			int height = (int)(maxWidth * aspectRatio);

			// サンプリングの都合上、2の倍数に補正
			if ((maxWidth % 2) != 0)
			{
				maxWidth++;
			}
			if ((height % 2) != 0)
			{
				height++;
			}

			Size size = new(maxWidth, height);

			// 目的領域に必要な寸法（Y:h + U/V:(h/2)*2 = h*3/2）
			Size destSize = new(maxWidth, height * 3 / 2);

			// 出力の確保（YUV420P: (h*3)/2 × w）
			if (destination.Width != destSize.Width || destination.Height != destSize.Height)
			{
				// Reallocates only when the shape differs. For 1920x1080 with Medium the picture
				// is 800x450, so destination becomes 675 rows by 800 columns.
				destination.Create(destSize.Height, destSize.Width, DepthType.Cv8U, 1);
			}

			// ポインタ取得
			// YUV420P リサイズ
			// destination は作成直後で完全に書き込まれるため、Zeros 初期化を省略する
			var srcPtr = (byte*)source.DataPointer;
			
			// Every byte of destination's three planes is written here, so a reused or newly
			// created buffer needs no clearing.
			ResizePlanes(srcPtr, realSize, (byte*)destination.DataPointer, size);
		}

		/// <summary>
		/// YUV420P Matから指定矩形領域を切り出し
		/// </summary>
		/// <param name="input"></param>
		/// <param name="rect"></param>
		/// <returns></returns>
		public static unsafe Mat Extract(Mat input, Rectangle rect)
		{
			if (input == null)
			{
				throw new ArgumentNullException(nameof(input));
			}
			if (input.NumberOfChannels != 1)
			{
				throw new ArgumentException("Input Mat must be single-channel YUV420P format.");
			}

			var realSize = input.RealSize();
			int frameWidth = realSize.Width;
			int frameHeight = realSize.Height;

			// Bounds are checked against the luma picture before the size is made even. Rounding
			// only shrinks the rectangle, so it stays inside the frame.
			if (rect.X < 0 || rect.Y < 0 || rect.X + rect.Width > frameWidth || rect.Y + rect.Height > frameHeight)
			{
				throw new ArgumentException("The specified rectangle is out of the bounds of the Y plane.");
			}

			// Width and height round down to even, so a 7x5 rectangle becomes 6x4. A side of 1
			// becomes 0 and is rejected below.
			rect.Width = EnsureEvenDimension(rect.Width, roundUp: false);
			rect.Height = EnsureEvenDimension(rect.Height, roundUp: false);
			if (rect.Width <= 0 || rect.Height <= 0)
			{
				throw new ArgumentException("The specified rectangle is too small for YUV420P extraction.");
			}

			int srcUVWidth = (frameWidth + 1) / 2;
			int srcUVHeight = (frameHeight + 1) / 2;

			Rectangle yRect = rect;

			// The chroma rectangle has its origin floored, so an odd X or Y takes the chroma
			// sample of the pair it falls in. For rect (5,3,6,4), uvRect is (2,1,3,2).
			Rectangle uvRect = new(
				rect.X / 2,
				rect.Y / 2,
				(rect.Width + 1) / 2,
				(rect.Height + 1) / 2);

			int dstYWidth = yRect.Width;
			int dstYHeight = yRect.Height;

			int dstUVWidth = uvRect.Width;
			int dstUVHeight = uvRect.Height;

			// 出力用Matを確保
			Mat extracted = new(
				new Size(rect.Width, rect.Height * 3 / 2),
				DepthType.Cv8U,
				1);

			// If any copy throws, the new output is disposed before rethrowing. On success the
			// caller owns the returned Mat.
			try
			{
				byte* srcPtr = (byte*)input.DataPointer.ToPointer();
				byte* dstPtr = (byte*)extracted.DataPointer.ToPointer();

				// ソース（切り出し元）ポインタ
				byte* srcY = srcPtr;
				// Source planes use the full frame's dimensions and destination planes use the
				// crop's, so each plane is copied row by row with different strides.
				byte* srcU = srcPtr + (frameWidth * frameHeight);
				byte* srcV = srcU + (srcUVWidth * srcUVHeight);

				// デスティネーション（切り出し先）ポインタ
				byte* dstY = dstPtr;
				byte* dstU = dstPtr + (dstYWidth * dstYHeight);
				byte* dstV = dstU + (dstUVWidth * dstUVHeight);

				// Yプレーンのコピー（行単位）
				for (int i = 0; i < dstYHeight; i++)
				{
					// Crop row i starts at (Y + i) * frameWidth + X in the source and is packed at
					// dstYWidth bytes per row in the output.
					System.Buffer.MemoryCopy(
						srcY + ((yRect.Y + i) * frameWidth) + yRect.X,
						dstY + (i * dstYWidth),
						dstYWidth,
						dstYWidth);
				}

				// UVプレーンのコピー
				for (int i = 0; i < dstUVHeight; i++)
				{
					// U and V share the same chroma geometry, so one loop copies one row of each.
					System.Buffer.MemoryCopy(
						srcU + ((uvRect.Y + i) * srcUVWidth) + uvRect.X,
						dstU + (i * dstUVWidth),
						dstUVWidth,
						dstUVWidth);
					System.Buffer.MemoryCopy(
						srcV + ((uvRect.Y + i) * srcUVWidth) + uvRect.X,
						dstV + (i * dstUVWidth),
						dstUVWidth,
						dstUVWidth);
				}
				return extracted;
			}
			catch
			{
				extracted.Dispose();
				throw;
			}
		}

		/// <summary>
		/// 指定値を2の倍数の値にします。
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static int EnsureEvenDimension(int value, bool roundUp = true)
		{
			// Negative input clamps to 0 first. 7 gives 8, or 6 with roundUp false; -3 gives 0; 4
			// stays 4.
			value = Math.Max(0, value);

			if ((value & 1) == 0)
			{
				return value;
			}

			if (!roundUp)
			{
				return value - 1;
			}
			
			return value + 1;
		}

		/// <summary>
		/// YUV420P形式の画像にマスク（細粒度プライバシーマスク）を適用します。
		/// </summary>
		/// <param name="image">YUV420Pの一次元Mat。</param>
		public static unsafe void Mask(Mat image, Mat mask, Mat maskResized)
		{
			// mask must have the Y plane's size and type for BitwiseAnd. maskResized is read at
			// chroma resolution, uvWidth bytes per row, advancing by its own step.
			var size = image.RealSize();
			int imageWidth = size.Width;
			int imageHeight = size.Height;
			int ySize = imageWidth * imageHeight;
			int uvSize = ((imageWidth + 1) / 2) * ((imageHeight + 1) / 2);

			// Total counts the bytes of this single-channel Mat, so this checks there is room for
			// Y plus both chroma planes. The long literal makes the sum long, so it cannot
			// overflow int.
			if (image.Total < ySize + (2L * uvSize))
			{
				throw new ArgumentException("The provided image does not have enough data for YUV420p format.");
			}

			// Yプレーンのマスク適用
			Rectangle yRect = new(0, 0, imageWidth, imageHeight);
			// The first height rows of the Mat are exactly the Y plane, so a sub-Mat over them
			// lets OpenCV AND the luma in place. A mask byte of 0 zeroes the pixel and 255 keeps
			// it.
			using (Mat yPlane = new(image, yRect))
			{  // YプレーンのMat作成
				CvInvoke.BitwiseAnd(yPlane, mask, yPlane);  // Yプレーンにマスクを適用
			}

			// UVプレーンのマスク適用
			byte* basePtr = (byte*)image.DataPointer;
			byte* uvPtr = basePtr + ySize;
			byte* vPtr = uvPtr + uvSize;

			byte* maskPtr = (byte*)maskResized.DataPointer;

			// Chroma becomes the neutral 128 where maskResized is 0, so masked areas with zeroed
			// luma show as black with no color tint.
			ApplyMaskUV(uvPtr, vPtr, maskPtr, (imageWidth + 1) / 2, (imageHeight + 1) / 2, maskResized.Step);
			return;
		}

		/// <summary>
		/// Flips each plane in place on its own. Flipping the whole Mat at once would move chroma
		/// rows into the luma area and luma rows into the chroma area.
		/// </summary>
		public static void FlipVertical(Mat yuv420pMat)
		{
			var size = yuv420pMat.RealSize();

			int width = size.Width;
			int height = size.Height;

			int yPlaneLength = width * height;
			int uPlaneLength = (width / 2) * (height / 2);

			nint dataPointer = yuv420pMat.DataPointer;
			nint uPlanePtr = dataPointer + yPlaneLength;
			nint vPlanePtr = uPlanePtr + uPlaneLength;
			using (Mat yMat = new(height, width, DepthType.Cv8U, 1, dataPointer, yuv420pMat.Step))
			using (Mat uMat = new(height / 2, width / 2, DepthType.Cv8U, 1, uPlanePtr, yuv420pMat.Step / 2))
			using (Mat vMat = new(height / 2, width / 2, DepthType.Cv8U, 1, vPlanePtr, yuv420pMat.Step / 2))
			{
				CvInvoke.Flip(yMat, yMat, FlipType.Vertical);
				CvInvoke.Flip(uMat, uMat, FlipType.Vertical);
				CvInvoke.Flip(vMat, vMat, FlipType.Vertical);
			}
		}

		/// <summary>
		/// YUV420P形式のMatを指定された方向に回転し、新しいMatを返します。入力Matは破棄されます。
		/// </summary>
		/// <param name="yuv420pMat">YUV420Pフォーマットの一次元Mat</param>
		public static unsafe Mat Rotate(Mat yuv420pMat, RotateFlags flags)
		{
			// The caller owns the returned Mat and must not use yuv420pMat after a successful
			// call, because the input is disposed.
			var size = yuv420pMat.RealSize();

			int width = size.Width;
			int height = size.Height;

			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;

			nint dataPointer = yuv420pMat.DataPointer;
			nint uPlanePtr = dataPointer + (width * height);
			nint vPlanePtr = uPlanePtr + (uvWidth * uvHeight);
			using (Mat yMat = new(height, width, DepthType.Cv8U, 1, dataPointer, width))
			using (Mat uMat = new(uvHeight, uvWidth, DepthType.Cv8U, 1, uPlanePtr, uvWidth))
			using (Mat vMat = new(uvHeight, uvWidth, DepthType.Cv8U, 1, vPlanePtr, uvWidth))
			using (Mat rotateY = new())
			using (Mat rotateU = new())
			using (Mat rotateV = new())
			{
				// Each plane is rotated separately into a new Mat. A 90-degree turn of 1920x1080
				// gives Y 1080 wide by 1920 high and chroma 540 wide by 960 high.
				CvInvoke.Rotate(yMat, rotateY, flags);
				CvInvoke.Rotate(uMat, rotateU, flags);
				CvInvoke.Rotate(vMat, rotateV, flags);
				int rotateWidth = rotateY.Width;
				int rotateHeight = rotateY.Height;
				int rotateUWidth = rotateU.Width;
				int rotateUHeight = rotateU.Height;
				{
					// Rows are rotated luma height plus one chroma height, e.g. 1920 + 960 = 2880
					// rows of width 1080, the YUV420P layout of the rotated picture.
					Mat dst = new(rotateHeight + rotateUHeight, rotateWidth, DepthType.Cv8U, 1);
					{
						byte* dstPtr = (byte*)dst.DataPointer;
						byte* src1Ptr = (byte*)rotateY.DataPointer;
						byte* src2Ptr = (byte*)rotateU.DataPointer;
						byte* src3Ptr = (byte*)rotateV.DataPointer;

						int yLength = rotateWidth * rotateHeight;
						int uLength = rotateUWidth * rotateUHeight;

						// The rotated Mats are freshly allocated by OpenCV and continuous, so each
						// plane copies as one span, back to back in Y, U, V order.
						new Span<byte>(src1Ptr, yLength).CopyTo(new Span<byte>(dstPtr, yLength));
						new Span<byte>(src2Ptr, uLength).CopyTo(new Span<byte>(dstPtr + yLength, uLength));
						new Span<byte>(src3Ptr, uLength).CopyTo(new Span<byte>(dstPtr + yLength + uLength, uLength));
						// The input is disposed only after all three planes have been copied out
						// of the rotated copies.
						yuv420pMat.Dispose();
					}
					return dst;
				}
			}
		}

		/// <summary>
		/// YUV420P形式のMatを指定された方向に回転し、出力先Matに書き込みます。
		/// </summary>
		/// <param name="source">YUV420Pフォーマットの一次元Mat（入力）</param>
		/// <param name="destination">YUV420Pフォーマットの一次元Mat（出力）</param>
		public static unsafe void Rotate(Mat source, Mat destination, RotateFlags flags)
		{
			// destination must already be large enough for the rotated frame. The three rotated
			// planes are written back to back from its start with no size check.
			var size = source.RealSize();

			int width = size.Width;
			int height = size.Height;

			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;

			nint dataPointer = source.DataPointer;
			nint uPlanePtr = dataPointer + (width * height);
			nint vPlanePtr = uPlanePtr + (uvWidth * uvHeight);
			using (Mat sourceY = new(height, width, DepthType.Cv8U, 1, dataPointer, width))
			using (Mat sourceU = new(uvHeight, uvWidth, DepthType.Cv8U, 1, uPlanePtr, uvWidth))
			using (Mat sourceV = new(uvHeight, uvWidth, DepthType.Cv8U, 1, vPlanePtr, uvWidth))
			using (Mat rotateY = new())
			using (Mat rotateU = new())
			using (Mat rotateV = new())
			{
				CvInvoke.Rotate(sourceY, rotateY, flags);
				CvInvoke.Rotate(sourceU, rotateU, flags);
				CvInvoke.Rotate(sourceV, rotateV, flags);
				byte* dstPtr = (byte*)destination.DataPointer;
				byte* src1Ptr = (byte*)rotateY.DataPointer;
				byte* src2Ptr = (byte*)rotateU.DataPointer;
				byte* src3Ptr = (byte*)rotateV.DataPointer;

				int yLength = rotateY.Width * rotateY.Height;
				int rotateULength = rotateU.Width * rotateU.Height;
				int rotateVLength = rotateV.Width * rotateV.Height;

				new Span<byte>(src1Ptr, yLength).CopyTo(new Span<byte>(dstPtr, yLength));
				new Span<byte>(src2Ptr, rotateULength).CopyTo(new Span<byte>(dstPtr + yLength, rotateULength));
				new Span<byte>(src3Ptr, rotateVLength).CopyTo(new Span<byte>(dstPtr + yLength + rotateULength, rotateVLength));
			}
		}

		/// <summary>
		/// ベクトル化されたUV領域のマスク適用
		/// </summary>
		private static unsafe void ApplyMaskUV(byte* uPtr, byte* vPtr, byte* maskPtr,
			int uvWidth, int uvHeight, int maskStep)
		{
			// A chroma value of 128 means no color.
			Vector128<byte> neutral = Vector128.Create((byte)128);

			// This is the last x at which a full 16-byte vector still fits in the row; -1 disables
			// the vector loop, so every byte goes through the scalar loop. For uvWidth 40, vectors
			// run at x = 0 and 16 and the scalar loop covers 32 to 39. Rows narrower than 16 also
			// skip vectors.
			int vectorWidth = Vector128.IsHardwareAccelerated ? uvWidth - Vector128<byte>.Count : -1;
			for (int y = 0; y < uvHeight; y++)
			{
				// U and V rows are packed at uvWidth bytes, while mask rows advance by maskStep so
				// a padded mask still lines up.
				byte* uRow = uPtr + (y * uvWidth);
				byte* vRow = vPtr + (y * uvWidth);
				byte* maskRow = maskPtr + (y * maskStep);

				// SIMD処理
				int x = 0;
				for (; x <= vectorWidth; x += Vector128<byte>.Count)
				{
					Vector128<byte> maskVec = Vector128.Load(maskRow + x);
					// Lanes whose mask byte is 0 become 0xFF. An all-zero result means nothing in
					// these 16 bytes is masked, so both stores are skipped.
					Vector128<byte> zeroMask = Vector128.Equals(maskVec, Vector128<byte>.Zero);

					if (zeroMask == Vector128<byte>.Zero)
					{
						continue;
					}

					// マスク部分を128に設定
					Vector128<byte> newU = Vector128.ConditionalSelect(
						zeroMask, neutral, Vector128.Load(uRow + x));
					// ConditionalSelect takes neutral where zeroMask is set and the loaded byte
					// elsewhere, so unmasked pixels are written back unchanged.
					Vector128<byte> newV = Vector128.ConditionalSelect(
						zeroMask, neutral, Vector128.Load(vRow + x));

					Vector128.Store(newU, uRow + x);
					Vector128.Store(newV, vRow + x);
				}

				// 残りの要素をスカラー処理
				for (; x < uvWidth; x++)
				{
					if (maskRow[x] == 0)
					{
						uRow[x] = 128;
						vRow[x] = 128;
					}
				}
			}
		}

		/// <summary>
		/// YUV420P形式のMatの指定された矩形領域を指定色で塗りつぶします。
		/// </summary>
		public static unsafe void FillRectangle(Mat yuvMat, Rectangle rect, Bgr color)
		{
			if (yuvMat is null)
			{
				throw new ArgumentNullException(nameof(yuvMat));
			}

			// Mats that are not YUV420P are ignored without error.
			if ((yuvMat.NumberOfChannels != 1) || ((yuvMat.Rows % 3) != 0))
			{
				return;
			}

			BgrToYuv(color, out byte yByte, out byte uByte, out byte vByte);

			int width = yuvMat.Cols;
			int height = (yuvMat.Rows * 2) / 3;
			int ySize = width * height;
			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;
			int uvSize = uvWidth * uvHeight;

			// Clamps the rectangle to the picture; a rectangle entirely outside it leaves nothing
			// to paint.
			rect = Rectangle.Intersect(new Rectangle(0, 0, width, height), rect);
			if (rect.IsEmpty)
			{
				return;
			}

			int rectX = rect.X;
			int rectY = rect.Y;
			int rectWidth = rect.Width;
			int rectHeight = rect.Height;

			byte* ptr = (byte*)yuvMat.DataPointer;
			byte* yPlane = ptr;
			byte* uPlane = yPlane + ySize;
			byte* vPlane = uPlane + uvSize;

			for (int row = 0; row < rectHeight; row++)
			{
				Unsafe.InitBlockUnaligned(yPlane + ((rectY + row) * width) + rectX, yByte, (uint)rectWidth);
			}

			// The chroma area floors the origin, rounds the size up and cuts at the plane edge.
			// For rect (3,1,4,3) this gives uvX 1, uvY 0 and 2x2 chroma samples, covering luma
			// columns 2 to 5 and rows 0 to 3. The color therefore reaches one luma pixel past the
			// odd left edge.
			int uvX = rectX / 2;
			int uvY = rectY / 2;
			int uvRowWidth = Math.Min((rectWidth + 1) / 2, uvWidth - uvX);
			int uvRowCount = Math.Min((rectHeight + 1) / 2, uvHeight - uvY);
			if (uvRowWidth <= 0 || uvRowCount <= 0)
			{
				return;
			}

			for (int row = 0; row < uvRowCount; row++)
			{
				byte* uDest = uPlane + ((uvY + row) * uvWidth) + uvX;
				byte* vDest = vPlane + ((uvY + row) * uvWidth) + uvX;
				Unsafe.InitBlockUnaligned(uDest, uByte, (uint)uvRowWidth);
				Unsafe.InitBlockUnaligned(vDest, vByte, (uint)uvRowWidth);
			}
		}

		/// <summary>
		/// YUV420P形式のMatの指定された矩形領域に、上から下へと輝度が変化するY勾配を適用して塗りつぶします。
		/// </summary>
		public static unsafe void FillRectangleGradientY(Mat yuvMat, Rectangle rect, Bgr startColor, Bgr endColor)
		{
			// Only the start color's U and V are written to chroma, so the gradient changes luma
			// alone.
			BgrToYuv(startColor, out var sYByte, out var sUByte, out var sVByte);
			BgrToYuv(endColor, out var eYByte, out var eUByte, out var eVByte);

			int width = yuvMat.Cols;
			int height = (yuvMat.Rows * 2) / 3;
			int ySize = width * height;
			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;
			int uvSize = uvWidth * uvHeight;

			rect = Rectangle.Intersect(new Rectangle(0, 0, width, height), rect);
			if (rect.IsEmpty)
			{
				return;
			}

			int rectX = rect.X;
			int rectY = rect.Y;
			int rectWidth = rect.Width;
			int rectHeight = rect.Height;

			int uvX = rectX / 2;
			int uvY = rectY / 2;
			int uvRowWidth = Math.Min((rectWidth + 1) / 2, uvWidth - uvX);
			int uvRowCount = Math.Min((rectHeight + 1) / 2, uvHeight - uvY);

			byte* ptr = (byte*)yuvMat.DataPointer.ToPointer();

			for (int yRow = 0; yRow < rectHeight; yRow++)
			{
				// The first row gets the start luma, the last row the end luma, and a one-row
				// rectangle just the start. For Y 16 to 235 over 5 rows the values are 16, 70,
				// 125, 180 and 235, since the byte cast truncates 70.75, 125.5 and 180.25.
				float pct = rectHeight > 1 ? (float)yRow / (rectHeight - 1) : 0f;
				byte currentYModel = (byte)(sYByte + ((eYByte - sYByte) * pct));
				Unsafe.InitBlockUnaligned(ptr + ((rectY + yRow) * width) + rectX, currentYModel, (uint)rectWidth);
			}

			// Chroma covers the same half-resolution area that FillRectangle computes.
			if (uvRowWidth > 0 && uvRowCount > 0)
			{
				byte* uPlane = ptr + ySize;
				byte* vPlane = ptr + ySize + uvSize;
				for (int uv = 0; uv < uvRowCount; uv++)
				{
					Unsafe.InitBlockUnaligned(uPlane + ((uvY + uv) * uvWidth) + uvX, sUByte, (uint)uvRowWidth);
					Unsafe.InitBlockUnaligned(vPlane + ((uvY + uv) * uvWidth) + uvX, sVByte, (uint)uvRowWidth);
				}
			}
		}

		/// <summary>
		/// YUV420P形式のMatに指定された線（直線）を描画します（ハードウェアアクセラレーション未使用）。
		/// </summary>
		public static unsafe void DrawLine(Mat yuvMat, Point p1, Point p2, Bgr color, int thickness)
		{
			// Zero or negative thickness returns before any other check, even for a null Mat.
			if (thickness <= 0)
			{
				return;
			}
			if (yuvMat is null)
			{
				throw new ArgumentNullException(nameof(yuvMat));
			}

			if ((yuvMat.NumberOfChannels != 1) || ((yuvMat.Rows % 3) != 0))
			{
				return;
			}

			BgrToYuv(color, out var yByte, out var uByte, out var vByte);

			int width = yuvMat.Cols;
			int height = ((yuvMat.Rows) * 2) / 3;
			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;
			int ySize = width * height;
			int uvSize = uvWidth * uvHeight;

			byte* ptr = (byte*)yuvMat.DataPointer.ToPointer();
			byte* yPlane = ptr;
			byte* uPlane = ptr + ySize;
			byte* vPlane = ptr + ySize + uvSize;

			int x0 = p1.X;
			int y0 = p1.Y;
			int x1 = p2.X;
			int y1 = p2.Y;

			// ブレゼンハムアルゴリズム
			int dx = Math.Abs(x1 - x0);
			// This is integer Bresenham for all directions: sx and sy give the step direction, and
			// dy is kept negative so err = dx + dy tracks both axes.
			int sx = x0 < x1 ? 1 : -1;
			int dy = -Math.Abs(y1 - y0);
			int sy = y0 < y1 ? 1 : -1;
			int err = dx + dy;

			// 太さ計算
			int halfT = thickness / 2;
			// These are the square stamp bounds around each line point, with an exclusive end.
			// Thickness 3 gives offsets -1 to +1; thickness 4 gives -2 to +1, so even widths lean
			// toward the top-left.
			int startOffset = -halfT;
			int endOffset = thickness - halfT;

			while (true)
			{
				// 太さを持たせるための短冊（ブロック）描画
				int rowStartX = Math.Clamp(x0 + startOffset, 0, width);
				// Clamping to 0..width and 0..height keeps the stamp inside the frame. Points
				// fully outside give an empty stamp, but the walk still continues to p2.
				int rowEndX = Math.Clamp(x0 + endOffset, 0, width);
				int rowStartY = Math.Clamp(y0 + startOffset, 0, height);
				int rowEndY = Math.Clamp(y0 + endOffset, 0, height);

				int fillWidth = rowEndX - rowStartX;
				if (fillWidth > 0 && rowStartY < rowEndY)
				{
					// Yプレーン
					for (int ya = rowStartY; ya < rowEndY; ya++)
					{
						Unsafe.InitBlock(yPlane + (ya * width) + rowStartX, yByte, (uint)fillWidth);
					}

					// UVプレーン
					int uvStartX = rowStartX / 2;
					// The stamp paints every chroma sample whose 2x2 block it touches, from
					// start/2 to (end-1)/2 inclusive. Luma columns 3 to 5 (rowEndX 6) map to
					// chroma columns 1 to 2.
					int uvEndX = (rowEndX - 1) / 2;
					int uvStartY = rowStartY / 2;
					int uvEndY = (rowEndY - 1) / 2;

					for (int uva = uvStartY; uva <= uvEndY; uva++)
					{
						byte* uRow = uPlane + (uva * uvWidth);
						byte* vRow = vPlane + (uva * uvWidth);
						for (int uvx = uvStartX; uvx <= uvEndX; uvx++)
						{
							uRow[uvx] = uByte;
							vRow[uvx] = vByte;
						}
					}
				}

				// The end point is tested after painting, so both endpoints are drawn and p1 == p2
				// draws a single stamp.
				if (x0 == x1 && y0 == y1)
				{
					break;
				}

				// Doubling err avoids fractions, and a diagonal step can move both x and y in one
				// iteration.
				int e2 = 2 * err;
				if (e2 >= dy)
				{
					err += dy; x0 += sx;
				}
				if (e2 <= dx)
				{
					err += dx; y0 += sy;
				}
			}
		}

		/// <summary>
		/// YUV420P形式のMatの指定された矩形領域にモザイク（ピクセレーション）処理を適用します（ハードウェアアクセラレーション未使用）。
		/// </summary>
		public static unsafe void PixelateRectangle(Mat yuvMat, Rectangle rect)
		{
			// Block size scales with the rectangle width: 120 gives 20, 30 gives 5 and is clamped
			// up to 8, and 300 gives 50 and is clamped down to 32.
			int pixSize = Math.Clamp(rect.Width / 6, 8, 32);

			int width = yuvMat.Width;
			// yuvMat.Height is the row count, so this is the picture height. The chroma planes
			// here are taken as width/2 by height/2.
			int height = yuvMat.Height * 2 / 3;
			int uvWidth = width / 2;
			int uvHeight = height / 2;
			int ySize = width * height;
			int uvSize = uvWidth * uvHeight;

			byte* ptr = (byte*)yuvMat.DataPointer.ToPointer();
			byte* yPlane = ptr;
			byte* uPlane = ptr + ySize;
			byte* vPlane = ptr + ySize + uvSize;

			// Clamps the rectangle to the picture; an empty or fully outside rectangle returns.
			int startX = Math.Max(0, rect.X);
			int startY = Math.Max(0, rect.Y);
			int endX = Math.Min(width, rect.X + rect.Width);
			int endY = Math.Min(height, rect.Y + rect.Height);

			if (endX <= startX || endY <= startY)
			{
				return;
			}

			PixelatePlane(yPlane, width, startX, startY, endX, endY, pixSize);
			// Chroma blocks use half the luma block size, with a minimum of 2: 20 gives 10 and 8
			// gives 4. The chroma end rounds up so partial 2x2 blocks at the edges are included.
			int uvPixSize = Math.Max(2, pixSize / 2);
			int uStartX = startX / 2, uStartY = startY / 2;
			int uEndX = (endX + 1) / 2, uEndY = (endY + 1) / 2;

			PixelatePlane(uPlane, uvWidth, uStartX, uStartY, uEndX, uEndY, uvPixSize);
			PixelatePlane(vPlane, uvWidth, uStartX, uStartY, uEndX, uEndY, uvPixSize);
		}

		/// <summary>
		/// Tiles the region from its top-left corner in blockSize steps, cutting blocks at the
		/// right and bottom edges to the region. Each block is replaced by the truncated mean of
		/// its bytes, e.g. 10, 11, 12 and 13 become 11. A 32x32 block of 255 sums to 261120, well
		/// within int.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static unsafe void PixelatePlane(byte* plane, int stride, int startX, int startY, int endX, int endY, int blockSize)
		{
			for (int y = startY; y < endY; y += blockSize)
			{
				int hBlock = Math.Min(blockSize, endY - y);
				for (int x = startX; x < endX; x += blockSize)
				{
					int wBlock = Math.Min(blockSize, endX - x);
					int sum = 0;
					for (int by = y; by < y + hBlock; by++)
					{
						byte* row = plane + (by * stride);
						for (int bx = x; bx < x + wBlock; bx++)
						{
							sum += row[bx];
						}
					}
					byte avg = (byte)(sum / (wBlock * hBlock));
					for (int by = y; by < y + hBlock; by++)
					{
						byte* row = plane + (by * stride);
						for (int bx = x; bx < x + wBlock; bx++)
						{
							row[bx] = avg;
						}
					}
				}
			}
		}

		/// <summary>
		/// YUV420P形式のMatに指定された矩形枠を描画します。
		/// <para>※本メソッドではCPU負荷を抑えるためSIMD（ベクトル演算）やハードウェアアクセラレーションを使用せず、手動の最適化ループを用いて実装しています</para>
		/// </summary>
		[SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "<保留中>")]
		public static unsafe void DrawRectangle(Mat yuvMat, Rectangle rect, Bgr color, int thickness)
		{
			if (yuvMat is null)
			{
				throw new ArgumentNullException(nameof(yuvMat));
			}
			if (thickness <= 0)
			{
				return;
			}

			// Mats that are not YUV420P are ignored without error.
			if ((yuvMat.NumberOfChannels != 1) || ((yuvMat.Rows % 3) != 0))
			{
				return;
			}

			BgrToYuv(color, out byte yByte, out byte uByte, out byte vByte);

			int width = yuvMat.Cols;
			int height = (yuvMat.Rows * 2) / 3;
			int ySize = width * height;
			int uvWidth = (width + 1) / 2;
			int uvHeight = (height + 1) / 2;
			int uvSize = uvWidth * uvHeight;

			Rectangle frameBounds = new(0, 0, width, height);
			// The rectangle is clipped to the frame first, so a side that falls outside is drawn
			// along the frame border instead.
			rect = Rectangle.Intersect(frameBounds, rect);
			if (rect.IsEmpty)
			{
				return;
			}

			int rectX = rect.X;
			int rectY = rect.Y;
			int rectWidth = rect.Width;
			int rectHeight = rect.Height;

			byte* ptr = (byte*)yuvMat.DataPointer;
			byte* yPlane = ptr;
			byte* uPlane = ptr + ySize;
			byte* vPlane = ptr + ySize + uvSize;

			// Yプレーンの描画
			for (int rowOffset = 0; rowOffset < thickness; rowOffset++)
			{
				// 上辺
				int topRow = rectY + rowOffset;
				// Each pass paints one row of the top band and the matching row of the bottom
				// band; a top row beyond the frame stops the loop.
				if (topRow >= height)
				{
					break;
				}

				Unsafe.InitBlockUnaligned(yPlane + (topRow * width) + rectX, yByte, (uint)rectWidth);

				int bottomRow = rectY + rectHeight - 1 - rowOffset;
				// A bottom row equal to the top row, as in a 1-row rectangle, is not written
				// twice.
				if (bottomRow >= 0 && bottomRow < height && bottomRow != topRow)
				{
					Unsafe.InitBlockUnaligned(yPlane + (bottomRow * width) + rectX, yByte, (uint)rectWidth);
				}
			}

			// 左右辺
			int verticalYStart = rectY + thickness;
			// Side columns span only the rows between the two bands. A rectangle no taller than
			// twice the thickness therefore gets no side segment.
			int verticalYEnd = rectY + rectHeight - thickness;
			if (verticalYStart < verticalYEnd)
			{
				for (int colOffset = 0; colOffset < thickness; colOffset++)
				{
					int leftColumn = rectX + colOffset;
					if (leftColumn >= width)
					{
						break;
					}

					int rightColumn = rectX + rectWidth - 1 - colOffset;
					// A right column equal to the left one, as in a 1-pixel-wide rectangle, is
					// painted once.
					bool drawRight = rightColumn >= 0 && rightColumn < width && rightColumn != leftColumn;

					for (int row = verticalYStart; row < verticalYEnd; row++)
					{
						if ((uint)row >= (uint)height)
						{
							continue;
						}
						byte* rowPtr = yPlane + (row * width);
						rowPtr[leftColumn] = yByte;
						if (drawRight)
						{
							rowPtr[rightColumn] = yByte;
						}
					}
				}
			}

			// UVプレーン
			int uvThickness = Math.Max((thickness + 1) / 2, 1);
			// Chroma border thickness is half the luma thickness rounded up, at least 1: thickness
			// 1 or 2 gives 1, and 3 gives 2. The chroma rectangle floors its origin, rounds its
			// size up and is clipped to the chroma plane.
			Rectangle uvRect = new(
				rectX / 2,
				rectY / 2,
				(rectWidth + 1) / 2,
				(rectHeight + 1) / 2);
			uvRect = Rectangle.Intersect(new Rectangle(0, 0, uvWidth, uvHeight), uvRect);
			if (uvRect.IsEmpty)
			{
				return;
			}

			int uvX = uvRect.X;
			int uvY = uvRect.Y;
			int uvWidthLocal = uvRect.Width;
			int uvHeightLocal = uvRect.Height;

			// Applies the same band logic as the luma pass to U and V together at chroma
			// resolution.
			for (int rowOffset = 0; rowOffset < uvThickness; rowOffset++)
			{
				int topUvRow = uvY + rowOffset;
				if (topUvRow >= uvHeight)
				{
					break;
				}

				byte* uTopRow = uPlane + (topUvRow * uvWidth) + uvX;
				byte* vTopRow = vPlane + (topUvRow * uvWidth) + uvX;
				Unsafe.InitBlockUnaligned(uTopRow, uByte, (uint)uvWidthLocal);
				Unsafe.InitBlockUnaligned(vTopRow, vByte, (uint)uvWidthLocal);

				int bottomUvRow = uvY + uvHeightLocal - 1 - rowOffset;
				if (bottomUvRow >= 0 && bottomUvRow < uvHeight && bottomUvRow != topUvRow)
				{
					byte* uBottomRow = uPlane + (bottomUvRow * uvWidth) + uvX;
					byte* vBottomRow = vPlane + (bottomUvRow * uvWidth) + uvX;
					Unsafe.InitBlockUnaligned(uBottomRow, uByte, (uint)uvWidthLocal);
					Unsafe.InitBlockUnaligned(vBottomRow, vByte, (uint)uvWidthLocal);
				}
			}

			// Chroma side columns are likewise limited to the rows between the chroma bands.
			int verticalUvYStart = uvY + uvThickness;
			int verticalUvYEnd = uvY + uvHeightLocal - uvThickness;
			if (verticalUvYStart < verticalUvYEnd)
			{
				for (int colOffset = 0; colOffset < uvThickness; colOffset++)
				{
					int leftColumn = uvX + colOffset;
					if (leftColumn >= uvWidth)
					{
						break;
					}

					int rightColumn = uvX + uvWidthLocal - 1 - colOffset;
					bool drawRight = rightColumn >= 0 && rightColumn < uvWidth && rightColumn != leftColumn;

					for (int row = verticalUvYStart; row < verticalUvYEnd; row++)
					{
						if ((uint)row >= (uint)uvHeight)
						{
							continue;
						}

						int offset = row * uvWidth;
						uPlane[offset + leftColumn] = uByte;
						vPlane[offset + leftColumn] = vByte;

						if (drawRight)
						{
							uPlane[offset + rightColumn] = uByte;
							vPlane[offset + rightColumn] = vByte;
						}
					}
				}
			}

		}

		/// <summary>
		/// BGR色をYUV420P形式の各成分値（Y, U, V）に変換します。
		/// </summary>
		public static void BgrToYuv(Bgr color, out byte y, out byte u, out byte v)
		{
			// Bgr channels are doubles, and these casts drop the fraction, so 254.9 becomes 254.
			int r = (int)color.Red;
			int g = (int)color.Green;
			int b = (int)color.Blue;

			// This is the integer BT.601 limited-range conversion: adding 128 before the shift by
			// 8 rounds, and the offsets put Y in 16 to 235 with U and V centred on 128. White
			// gives 235, 128, 128 and black gives 16, 128, 128. Pure red gives 82, 90, 240,
			// because the arithmetic shift floors -9562 to -38 for U.
			int yValue = (((66 * r) + (129 * g) + (25 * b) + 128) >> 8) + 16;
			int uValue = (((-38 * r) - (74 * g) + (112 * b) + 128) >> 8) + 128;
			int vValue = (((112 * r) - (94 * g) - (18 * b) + 128) >> 8) + 128;

			// Clamping keeps the result a valid byte when a Bgr channel lies outside 0 to 255.
			y = (byte)Math.Clamp(yValue, 0, 255);
			u = (byte)Math.Clamp(uValue, 0, 255);
			v = (byte)Math.Clamp(vValue, 0, 255);
		}
	}
}
