using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RenveFen.Imaging;
using ImageFilters;
using Localization;

namespace App.Pipeline {
	/// <summary>
	/// Holds a 24-bit image as one byte array of Height rows of Stride bytes, three bytes per
	/// pixel, in either row order. Loaded files keep the file's bottom-up order; constructed images
	/// are top-down unless told otherwise. Every pixel address goes through PixelIndex, so filters
	/// need not know the order. Most operations build a new image through CreateBlankFrom and fill
	/// it row by row, while the Plot, RectFill and Paste methods write into this image and so drop
	/// the padded-intensity cache.
	/// </summary>
	[Serializable]
	internal sealed class ImageSource : IBitmapImage {
		/// <summary>
		/// Horizontal resolution in dpi (image width in dots ÷ 1.0 inch). Use this value for vertical resolution.
		/// </summary>
		public int Dpi { get; set; }

		/// <summary>
		/// FileHeader contains the first 14 bytes of a bitmap file. BitmapHeader contains the next 40 bytes. These two need to work together
		/// </summary>
		/// <returns></returns>
		public BitmapFileHeader GetFileHeader() { return fileHeader; }
		private void SetFileHeader(BitmapFileHeader n) { fileHeader = n; }
		private BitmapFileHeader fileHeader;
		/// <summary>
		/// BitmapHeader contains the next 40 bytes.
		/// </summary>
		public BitmapInfoHeader GetInfoHeader() { return infoHeader; }
		private void SetInfoHeader(BitmapInfoHeader n) { infoHeader = n; }
		private BitmapInfoHeader infoHeader;
		/// <summary>
		/// MetaData of compatible file formats that support it. Getting and adding/changing file meta-data is not currently supported. This holds the <strong>original</strong> meta-data associated with the image, if any.
		/// </summary>
		public IDictionary<Int32, ImgPropertyItem> MetaData {
			get { return metaData; }
			set { metaData = value; }
		}
		/// <summary>
		/// Nothing in this class fills the metadata, so images created or loaded here start with
		/// null; SaveJpeg treats null as empty.
		/// </summary>
		private IDictionary<int, ImgPropertyItem> metaData;

		private object userObj = null;
		public object UserObj {
			get { return userObj; }
			set { userObj = value; }
		}

		/// <summary>
		/// Raw Image Data
		/// </summary>
		internal byte[] GetPixels() { return pixels; }
		private void SetPixels(byte[] n) { pixels = n; }
		/// <summary>
		/// The constructor that takes pixData stores the caller's array by reference. Row jobs of
		/// other images write into this array directly through GetPixels.
		/// </summary>
		private byte[] pixels;

		//Temps
		private byte[] paddedCache;
		/// <summary>
		/// paddedCache holds the last GetPaddedIntensity result for paddedCacheWidth. Any method
		/// that writes pixels must call ClearPaddedCache first, or later edge, sharpen, morphology
		/// and distance calls read stale intensities.
		/// </summary>
		private int paddedCacheWidth;

		public int Width { get { return GetInfoHeader().GetWidth(); } }
		public int Height { get { return GetInfoHeader().GetHeight(); } }
		/// <summary>
		/// Byte offsets use Stride from the info header, not Width × 3.
		/// </summary>
		public int Stride { get { return GetInfoHeader().GetStride(); } }

		//create blank
		public IBitmapImage CreateBlankImage() { return CreateBlankFrom(this); }
		public byte[] GetImageData() { return GetPixels(); }

		//create new pixel data
		public ImageSource(int width, int height) : this() {
			ValidateDimensions(width, height);
			SetInfoHeader(new BitmapInfoHeader(width, height));
			SetFileHeader(new BitmapFileHeader(GetInfoHeader().GetImageSize()));
			SetPixels(new byte[GetInfoHeader().GetImageSize()]);
			// Constructed images are top-down; setting IsTopDown also rebinds PixelIndex. Dpi
			// stays at the 96 set by the private constructor.
			IsTopDown = true;
		}
		public ImageSource(int width, int height, bool isTopDown, int newDpi) : this() {
			ValidateDimensions(width, height);
			SetInfoHeader(new BitmapInfoHeader(width, height));
			SetFileHeader(new BitmapFileHeader(GetInfoHeader().GetImageSize()));
			SetPixels(new byte[GetInfoHeader().GetImageSize()]);
			IsTopDown = isTopDown;
			Dpi = newDpi;
		}
		//create with new pixel data
		public ImageSource(byte[] pixData, int width, int height, bool isTopDown, int newDpi) : this() {
			ValidateDimensions(width, height);
			SetInfoHeader(new BitmapInfoHeader(width, height));
			SetFileHeader(new BitmapFileHeader(GetInfoHeader().GetImageSize()));
			// pixData may be longer than the image needs. The array is kept as is, not copied, so
			// later writes by the caller show up in this image.
			if (pixData.Length < GetInfoHeader().GetImageSize()) throw new ArgumentException(StringTable.GetString078());
			IsTopDown = isTopDown;
			Dpi = newDpi;
			SetPixels(pixData);
		}

		//create for reading
		private ImageSource() {
			// Reading starts bottom-up because that is the order in which a bitmap file stores
			// rows; LoadFromStream relies on this default, and Dpi stays 96 unless the header says
			// otherwise.
			IsTopDown = false;
			Dpi = 96;
		}
		#region " Validation "

		private static void ValidateDimensions(int immWidth, int immHeight) {
			// Each side must lie in 0..32767. Zero passes, so empty images can be created.
			if (immWidth < 0 || immWidth > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString079());
			if (immHeight < 0 || immHeight > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString080());
			// Under the Fast state, images are capped at 8388608 pixels: 4096×2048 passes and
			// 4096×2049 throws. The product cannot overflow int because each side is at most
			// 32767.
			if (BatchImagePro.GetLicenceState() == ResultCode.Fast && immWidth * immHeight > 8388608)
				throw new InvalidOperationException(StringTable.GetString081());
		}

		private void UpdateIndexers() {
			// PixelIndex must follow the row order, which is why the IsTopDown setter calls this
			// after every change.
			if (IsTopDown) PixelIndex = new Func<int, int, int>(TopDownIndex);
			else PixelIndex = new Func<int, int, int>(BottomUpIndex);

			if (!IsTopDown) GreyPixelIndex = new Func<int, int, int>(GreyTopDownIndex);
			else GreyPixelIndex = new Func<int, int, int>(GreyBottomUpIndex);
		}
		/// <summary>
		/// PixelIndex(x, y) returns the byte offset of pixel (x, y), with y counted from the top.
		/// Row jobs call it once per row and then step three bytes per pixel.
		/// </summary>
		internal Func<int, int, int> PixelIndex, GreyPixelIndex;

		public bool IsTopDown {
			get { return isTopDown; }
			private set {
				isTopDown = value;
				UpdateIndexers();
			}
		}
		private bool isTopDown;
		#endregion

		#region " ToBitmap "
		/// <summary>
		/// Writes the image to the given path in the format given by its file extension.
		/// </summary>
		public void Save(string filePath) {
			// Matching ignores case because the path is lowered first; the extension strings come
			// from StringTable. An unrecognised extension throws instead of falling back to a
			// format.
			if (filePath.ToLower().EndsWith(StringTable.GetString026()) || filePath.ToLower().EndsWith(StringTable.GetString027())) {
				//uses quality 97
				SaveJpeg(filePath, 97);
			} else if (filePath.ToLower().EndsWith(StringTable.GetString028())) {
				SavePng(filePath);
			} else if (filePath.ToLower().EndsWith(StringTable.GetString029())) {
				// FileMode.Create truncates any existing file.
				using (FileStream objFile = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
					Save(objFile);
				}
			} else {
				throw new ArgumentException(StringTable.GetString082());
			}
		}
		/// <summary>
		/// Copies this image file object as a sequence of bytes to the given stream as a byte array. The byte array is in the form a bitmap file.
		/// </summary>
		/// <param name="stream"></param>
		public void Save(Stream stream) {
			// 54 bytes hold the 14-byte file header followed by the 40-byte info header.
			byte[] fileHeader = new byte[54];

			// Converts DPI to pixels per metre at 39.37008 inches per metre, rounded: 96 dpi gives
			// 3779.53 + 0.5, so 3780. The header is updated on every save so a changed Dpi is
			// written out.
			GetInfoHeader().SetXPixelsPerMeter((int)(Dpi * 39.37008F + 0.5F));
			GetInfoHeader().SetYPixelsPerMeter((int)(Dpi * 39.37008F + 0.5F));

			GetInfoHeader().WriteTo(fileHeader);
			GetFileHeader().WriteTo(fileHeader);

			stream.Write(fileHeader, 0, fileHeader.Length);

			// Bitmap files store the bottom row first, so a top-down buffer is written from its
			// last row back to its first. A bottom-up buffer already matches the file and goes out
			// in order.
			if (IsTopDown) {
				for (int i = Height - 1; i >= 0; i--) {
					stream.Write(GetPixels(), i * GetInfoHeader().GetStride(), GetInfoHeader().GetStride());
				}
			} else {
				for (int i = 0; i < Height; i++) {
					stream.Write(GetPixels(), i * GetInfoHeader().GetStride(), GetInfoHeader().GetStride());
				}
			}
		}
		/// <summary>
		/// Writes JPEG to the specified path with the quality level qualityPc.
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="qualityPc"></param>
		public void SaveJpeg(String filePath, int qualityPc) {
			using (FileStream objFile = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				SaveJpeg(objFile, qualityPc);
			}
		}
		/// <summary>
		/// Streams a copy of this image to the specified stream and converts it to JPEG on the go.
		/// </summary>
		/// <param name="stream">Stream to write the JPG data</param>
		/// <param name="qualityPc">JPEG quality, between 0 and 100</param>
		public void SaveJpeg(Stream stream, int qualityPc) {
			if (stream == null) throw new ArgumentNullException(StringTable.GetString083());
			if (qualityPc < 0 || qualityPc > 100) throw new ArgumentOutOfRangeException(StringTable.GetString084());

			// The image is written as a bitmap into memory and re-encoded by GDI+. The
			// MemoryStream is sized to the exact file size so it never grows. It stays open around
			// the Bitmap because GDI+ needs the source stream for the Bitmap's whole lifetime.
			using (MemoryStream memStream = new MemoryStream(GetRawFileSize())) {
				Save(memStream);
				using (Bitmap objBitmap = new Bitmap(memStream)) {
					EncoderParameters objEncoderParameters = new EncoderParameters(1);
					long qualityLevel = qualityPc;
					objEncoderParameters.Param[0] = new EncoderParameter(Encoder.Quality, qualityLevel);
					ImageCodecInfo objImageCodecInfo = GetCodec(ImageFormat.Jpeg);
					objBitmap.SetResolution(Dpi, Dpi);
					// A null MetaData is treated as empty, so the tags below are still added.
					IDictionary<int, ImgPropertyItem> metaDataItems = MetaData ?? new Dictionary<int, ImgPropertyItem>(); //new meta-data hash
					// If any property fails to set, the remaining ones are skipped, but the save
					// still goes ahead with whatever tags were already set.
					try {
						foreach (ImgPropertyItem propItem in metaDataItems.Values) {
							objBitmap.SetPropertyItem(propItem.ToDrawingItem());
						}
						//Ensure EXIF data present
						if (!metaDataItems.ContainsKey(11)) { //Processing software
							objBitmap.SetPropertyItem(new ImgPropertyItem(11, StringTable.GetString051()).ToDrawingItem());
						}
						if (!metaDataItems.ContainsKey(306)) { //Date saved
							objBitmap.SetPropertyItem(new ImgPropertyItem(306, System.DateTime.Now.ToString(StringTable.GetString085())).ToDrawingItem());
						}
					} catch {
						//Occasionally ArgumentException is thrown from SetPropertyItem.
					}

					objBitmap.Save(stream, objImageCodecInfo, objEncoderParameters);
				}
			}
		}

		/// <summary>
		/// Streams a copy of this image to the specified stream and converts it to PNG on the go.
		/// </summary>
		/// <param name="stream">Stream to write the PNG data</param>
		public void SavePng(Stream stream) {
			if (stream == null) throw new ArgumentNullException(StringTable.GetString083());
			// Same bitmap round-trip as SaveJpeg. No metadata is written to PNG.
			using (MemoryStream memStream = new MemoryStream(GetRawFileSize())) {
				Save(memStream);
				using (Bitmap objBitmap = new Bitmap(memStream)) {
					objBitmap.SetResolution(Dpi, Dpi);
					objBitmap.Save(stream, ImageFormat.Png);
				}
			}
		}

		/// <summary>
		/// Writes PNG to the specified path.
		/// </summary>
		public void SavePng(String filePath) {
			using (FileStream objFile = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
				SavePng(objFile);
			}
		}

		/// <summary>
		/// Helper method to get the codec info that corresponds to the specified Imaging.ImageFormat, or null if there is none.
		/// </summary>
		/// <param name="format"></param>
		/// <returns></returns>
		private static ImageCodecInfo GetCodec(ImageFormat format) {
			foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders()) {
				if (codec.FormatID == format.Guid) {
					return codec;
				}
			}
			return null;
		}
		#endregion

		#region " Read/Write Bitmap "
		#region " Public "
		/// <summary>
		/// Create a new image from a bitmap file stored at the specified path.
		/// </summary>
		/// <param name="path"></param>
		public static ImageSource LoadFromFile(string path) {
			using (Stream objStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				return LoadFromStream(objStream);
			}
		}
		/// <summary>
		/// Create an image from a bitmap file by reading it from <paramref name="stream"/>.
		/// </summary>
		/// <param name="stream"></param>
		public static ImageSource LoadFromStream(Stream stream) {
			ImageSource img = new ImageSource();

			byte[] buffer = new byte[54];
			stream.ReadAtLeast(buffer, 54, false);
			img.SetFileHeader(new BitmapFileHeader(buffer));
			img.SetInfoHeader(new BitmapInfoHeader(buffer));
			// Dimensions are checked before the pixel buffer is allocated, so an oversized header
			// throws before any large array is created.
			ValidateDimensions(img.Width, img.Height);

			// The pixel buffer is Height × Stride; any palette or extra header bytes are not kept.
			img.SetPixels(new byte[img.Height * img.GetInfoHeader().GetStride()]);
			// Bytes between the 54-byte header and the pixel data are read and discarded in chunks
			// of at most 4096; a stream that ends early stops the skip. The offset is then reset
			// to 54 because Save writes the pixels directly after the 54-byte header.
			if (img.GetFileHeader().GetPixelDataOffset() > 54u) {
				long remaining = (long)img.GetFileHeader().GetPixelDataOffset() - 54;
				buffer = new byte[(int)Math.Min(remaining, 4096L)];
				while (remaining > 0) {
					int read = stream.Read(buffer, 0, (int)Math.Min(remaining, buffer.Length));
					if (read <= 0) break;
					remaining -= read;
				}
				img.GetFileHeader().SetPixelDataOffset(54u);
			}
			stream.ReadAtLeast(img.GetPixels(), img.Height * img.GetInfoHeader().GetStride(), false);
			// Signature and bit depth are checked only after the pixels are read, so a file that
			// is not 24-bit throws here.
			ValidateHeaders(img.GetFileHeader(), img.GetInfoHeader());
			// Converts pixels per metre back to DPI, rounded: 3780 gives 96.01 + 0.5, so 96.
			img.Dpi = (int)(img.GetInfoHeader().GetXPixelsPerMeter() / 39.37008f + 0.5f);
			return img;
		}
		/// <summary>
		/// Create a new image from a JPEG 2000 file (a raw codestream or a JP2 file). The pixels are
		/// decoded to 8 bits a sample; a grey file gives a grey image, and the Dpi stays at 96.
		/// </summary>
		public static ImageSource LoadJ2k(string path) {
			Sdcb.SimdCodecs.Jpeg2000.Jpeg2000Image j2k = Sdcb.SimdCodecs.Jpeg2000.Jpeg2000Decoder.Decode(File.ReadAllBytes(path));
			byte[] samples = j2k.To8Bit();
			int components = j2k.Components;
			// One component is grey; otherwise the first three are red, green and blue.
			int step = components < 3 ? 0 : 1;
			ImageSource img = new ImageSource(j2k.Width, j2k.Height);
			for (int y = 0; y < img.Height; y++) {
				for (int x = 0; x < img.Width; x++) {
					int s = (y * img.Width + x) * components;
					int n = img.PixelIndex(x, y);
					img.GetPixels()[n] = samples[s + 2 * step];
					img.GetPixels()[n + 1] = samples[s + step];
					img.GetPixels()[n + 2] = samples[s];
				}
			}
			return img;
		}
		#endregion

		#region " Copy Static "
		public static ImageSource CreateBlankFrom(ImageSource img) {
			// The new image gets fresh header objects, parsed from a 54-byte copy rather than
			// shared by reference. Save writes pixels-per-metre into the info header, and a shared
			// header would carry that change to both images. Pixels start zero-filled, with the
			// same length and row order. MetaData and UserObj are not carried over.
			ImageSource newImg = new ImageSource();
			newImg.IsTopDown = img.IsTopDown;
			newImg.Dpi = img.Dpi;
			newImg.SetPixels(new byte[img.GetPixels().Length]);

			byte[] pBuffer = new byte[54];
			img.GetFileHeader().WriteTo(pBuffer);
			img.GetInfoHeader().WriteTo(pBuffer);

			newImg.SetFileHeader(new BitmapFileHeader(pBuffer));
			newImg.SetInfoHeader(new BitmapInfoHeader(pBuffer));
			ValidateHeaders(newImg.GetFileHeader(), newImg.GetInfoHeader());
			ValidateDimensions(newImg.Width, newImg.Height);

			return newImg;
		}
		#endregion
		#endregion

		#region Miscellaneous

		/// <summary>
		/// Gets the file size of this image in the raw .bmp file format
		/// </summary>
		public int GetRawFileSize() { return 54 + GetPixels().Length; }

		/// <summary>
		/// Weighted RGB distance: red is weighted (512 + mean red)/256, green 4, and blue (767 −
		/// mean red)/256, with the shifts flooring the red and blue terms. Identical colours give
		/// 0. Black against white gives mean red 127, a red term of 639·65025 &gt;&gt; 8 = 162308,
		/// a green term of 260100 and a blue term of 640·65025 &gt;&gt; 8 = 162562, so √584970 ≈
		/// 764.8. Results therefore lie between about 0 and 765.
		/// </summary>
		private static float ColourDistance(int r1, int g1, int b1, int r2, int g2, int b2) {
			//Colour distance formula
			int mR = (r1 + r2) / 2;
			int dR = r1 - r2;
			int dG = g1 - g2;
			int dB = b1 - b2;

			return (float)Math.Sqrt(((512 + mR) * dR * dR >> 8) + 4 * dG * dG + ((767 - mR) * dB * dB >> 8));
		}
		/// <summary>
		/// Each channel is scaled, rounded half up and clamped to 0..255: (200, 100, 50) × 1.5
		/// gives (255, 150, 75).
		/// </summary>
		public static (int r, int g, int b) ScaleColour((int r, int g, int b) col, float diff) {
			(int r, int g, int b) newColor;
			newColor.r = MathUtil.Clamp((int)(col.r * diff + 0.5f), 0, 255);
			newColor.g = MathUtil.Clamp((int)(col.g * diff + 0.5f), 0, 255);
			newColor.b = MathUtil.Clamp((int)(col.b * diff + 0.5f), 0, 255);

			return newColor;
		}
		#endregion

		#region " Threaded Jobs"

		private byte[] GetPaddedIntensity(out int newStride) { return GetPaddedIntensity(out newStride, 1); }
		/// <summary>
		/// Adds padding around the edges, this method is both Threaded and Cached.
		/// </summary>
		private byte[] GetPaddedIntensity(out int newStride, int paddingWidth) {
			// Worked size: a 3×2 image with padding 1 gives a stride of 5 and a 5×4 buffer of 20
			// bytes.
			newStride = Width + paddingWidth * 2;
			byte[] buffer = null;
			// The cache is reused only when the requested padding width matches; a different width
			// rebuilds and replaces it. The returned array is the cache itself, so callers must
			// only read from it.
			if (paddedCache == null || paddedCache != null && paddedCacheWidth != paddingWidth) {
				buffer = new byte[newStride * (Height + paddingWidth * 2)];

				List<IRunnable> l = new List<IRunnable>(Height);
				for (int r = 0; r < Height; r++) {
					GrayscaleWriter j = new GrayscaleWriter();
					j.SourcePixels = GetPixels();
					j.SourceOffset = PixelIndex(0, r);
					j.PixelCount = Width;
					j.ByteOutput = buffer;
					// Interior row r lands inside the border, starting at row r + padding, column
					// padding.
					j.OutputOffset = (r + paddingWidth) * newStride + paddingWidth;
					l.Add(j);
				}
				// The border is filled from interior values, so it must wait until every row task
				// has finished.
				RunRowTasks(l);
				l.Clear();
				// Edge values are copied outward. Top padding rows repeat the first interior row
				// and bottom padding rows repeat the last one. Then each padding column repeats
				// the nearest interior column across all rows, padding rows included, so the
				// corners take the corner pixel. With padding 0 nothing is copied.
				for (int c = 0; c < paddingWidth; c++) {
					int offsety2 = newStride * (Height - 1 + paddingWidth);
					for (int x = 0; x < newStride; x++) {
						//TB
						buffer[x + c * newStride] = buffer[x + newStride * paddingWidth];
						// offsety2 is the start of the last interior row; the rows below it are
						// filled from that row.
						buffer[x + offsety2 + (c + 1) * newStride] = buffer[x + offsety2];
					}
					//LR
					for (int r = 0; r < Height + paddingWidth * 2; r++) {
						// Left and right padding columns copy the first and last interior columns
						// of the same row.
						buffer[r * newStride + c] = buffer[r * newStride + paddingWidth];
						buffer[(r + 1) * newStride - 1 - c] = buffer[(r + 1) * newStride - paddingWidth - 1];
					}
				}
				paddedCache = buffer;
				paddedCacheWidth = paddingWidth;
			} else {
				buffer = paddedCache;
			}

			return buffer;
		}
		/// <summary>
		/// Must run before any write to pixels; see paddedCache.
		/// </summary>
		private void ClearPaddedCache() {
			paddedCache = null;
			paddedCacheWidth = 0;
		}

		/// <summary>
		/// Unlike GetPaddedIntensity, the border here is always one pixel wide. paddingWidth is the
		/// value written into that border, not its width. Callers pass their nonPixelValue, already
		/// range-checked to fit a short. The result is not cached.
		/// </summary>
		private short[] GetPaddedShortIntensity(out int newStride, int paddingWidth) {
			List<IRunnable> l = new List<IRunnable>(Height);
			newStride = Width + 2;
			short[] outshort = new short[newStride * (Height + 2)];

			for (int r = 0; r < Height; r++) {
				GrayscaleWriter j = new GrayscaleWriter();
				j.SourcePixels = GetPixels();
				j.SourceOffset = PixelIndex(0, r);
				j.PixelCount = Width;
				j.ShortOutput = outshort;
				j.OutputOffset = (r + 1) * newStride + 1;
				l.Add(j);
			}
			RunRowTasks(l);
			l.Clear();
			//TB
			int pos = newStride * (Height + 1);
			for (int c = 0; c < newStride; c++) {
				outshort[c] = (short)paddingWidth;
				outshort[c + pos] = (short)paddingWidth;
			}
			//LR
			for (int r = 0; r < Height + 2; r++) {
				outshort[r * newStride] = (short)paddingWidth;
				outshort[(r + 1) * newStride - 1] = (short)paddingWidth;
			}
			return outshort;
		}
		/// <summary>
		/// yStart and yEnd are both inclusive. Only the rows of the band are copied, surrounded by
		/// a one-pixel border holding paddingWidth, so a job working on the band cannot see rows
		/// outside it.
		/// </summary>
		private short[] GetPaddedShortIntensityRows(int yStart, int yEnd, out int newStride, int paddingWidth) {
			int heightx = yEnd - yStart + 1;

			List<IRunnable> l = new List<IRunnable>(heightx);
			newStride = Width + 2;
			short[] outshort = new short[newStride * (heightx + 2)];

			for (int r = 0; r < heightx; r++) {
				GrayscaleWriter j = new GrayscaleWriter();
				j.SourcePixels = GetPixels();
				j.SourceOffset = PixelIndex(0, r + yStart);
				j.PixelCount = Width;
				j.ShortOutput = outshort;
				j.OutputOffset = (r + 1) * newStride + 1;
				l.Add(j);
			}
			RunRowTasks(l);
			l.Clear();
			//TB
			int pos = newStride * (heightx + 1);
			for (int c = 0; c < newStride; c++) {
				outshort[c] = (short)paddingWidth;
				outshort[c + pos] = (short)paddingWidth;
			}
			//LR
			for (int r = 0; r < heightx + 2; r++) {
				outshort[r * newStride] = (short)paddingWidth;
				outshort[(r + 1) * newStride - 1] = (short)paddingWidth;
			}
			return outshort;
		}
		private void ApplyIntensityLut(ImageSource target, uint[] lut) {
			List<IRunnable> l = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				PaletteEffect j = new PaletteEffect();

				j.SetSourceBytes(GetPixels());
				j.SetDestBytes(target.GetPixels());
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetDestOffset(target.PixelIndex(0, r));
				j.SetLumaMap(lut);
				j.SetPixelCount(Width);
				l.Add(j);
			}
			RunRowTasks(l);
		}
		private void ApplyRgbLut(ImageSource target, uint[] lutR, uint[] lutG, uint[] lutB) {
			List<IRunnable> l = new List<IRunnable>(Height);

			for (int r = 0; r < Height; r++) {
				PaletteEffect j = new PaletteEffect();
				j.SetPerChannel(true);
				j.SetSourceBytes(GetPixels());
				j.SetDestBytes(target.GetPixels());
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetDestOffset(target.PixelIndex(0, r));

				j.SetRedMap(lutR);
				j.SetGreenMap(lutG);
				j.SetBlueMap(lutB);
				j.SetPixelCount(Width);

				l.Add(j);
			}
			RunRowTasks(l);
		}
		private static void ValidateHeaders(BitmapFileHeader fileHeader, BitmapInfoHeader infoHeader) {
			// 19778 is the two-byte bitmap signature read as a little-endian value. Only 24-bit
			// files are accepted. A negative height, which marks a top-down file, is rejected, so
			// loaded images are always bottom-up.
			if (fileHeader.GetSignature() != 19778 || infoHeader.GetBitCount() != 24 || infoHeader.GetHeight() < 0)
				throw new InvalidOperationException(StringTable.GetString086());
		}
		/// <summary>
		/// Every row job passes through here. Under the Slow state the jobs run in parallel, up to
		/// MaxThreads at once. Otherwise they run one at a time while holding BitmapImage's sync
		/// root, so row work from different images does not overlap.
		/// </summary>
		internal void RunRowTasks(IList<IRunnable> threadJobs) {
			ParallelOptions opts1 = new ParallelOptions();
			if (BatchImagePro.GetLicenceState() == ResultCode.Slow) {
				opts1.MaxDegreeOfParallelism = BatchImagePro.MaxThreads;
				Parallel.ForEach(threadJobs, opts1, j => j.Run());
			} else {
				opts1.MaxDegreeOfParallelism = 1;
				lock (BitmapImage.GetSyncRoot()) { Parallel.ForEach(threadJobs, opts1, j => j.Run()); }
			}
		}
		#endregion

		/// <summary>
		/// Every entry must lie within [min, max] and at least one must be positive, so an all-zero
		/// kernel throws.
		/// </summary>
		private void ValidateKernel(int[] kernel, int min, int max, string arg) {
			int valCount = 0;
			for (int i = 0; i < kernel.Length; i++) {
				if (kernel[i] < min || kernel[i] > max)
					throw new ArgumentException(string.Format(StringTable.GetString087(), min, max), arg);
				if (kernel[i] > 0) valCount++;
			}
			if (valCount == 0)
				throw new ArgumentException(StringTable.GetString088(), arg);
		}
		/// <summary>
		/// A lookup table must have exactly 256 entries, each within 0..255.
		/// </summary>
		private void ValidateLut(uint[] lut, string arg) {
			if (lut.Length != 256)
				throw new ArgumentException(StringTable.GetString089(), arg);
			for (int i = 0; i < lut.Length; i++) {
				if (lut[i] > 255)
					throw new ArgumentException(StringTable.GetString090(), arg);
			}
		}
		#region " Adding & Diff "
		/// <summary>
		/// Add/blend image2 with image1, and return the result as a new image.
		/// </summary>
		public IBitmapImage Add(IBitmapImage image2) {
			return Add(image2, 1f);
		}
		/// <summary>
		/// Add/blend image2 with image1, and return the result as a new image.
		/// </summary>
		public IBitmapImage Add(IBitmapImage image2, float brightnessScale) {
			if (image2 == null) throw new ArgumentNullException(StringTable.GetString091());
			ImageSource other = image2 as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString092());
			if (Width != other.Width || Height != other.Height) throw new ArgumentException(StringTable.GetString093(), StringTable.GetString091());
			if (brightnessScale < 0f || brightnessScale > 2f) throw new ArgumentOutOfRangeException(StringTable.GetString094());

			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				RowAddTask j = new RowAddTask();
				j.SetSource(GetPixels());
				j.SetSecond(other.GetPixels());
				j.SetSourceOffset(PixelIndex(0, i));
				j.SetSecondOffset(other.PixelIndex(0, i));
				j.SetDest(newImg.GetPixels());
				j.SetDestOffset(newImg.PixelIndex(0, i));
				j.SetPixelCount(Width);
				// 1.0 gives 255 and 2.0 gives 510.
				j.SetScale((uint)(255 * brightnessScale + 0.5f));
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}

		/// <summary>
		/// Create a new image from the sum of this image and diffImage, using diffImage as an alpha mask.
		/// </summary>
		public IBitmapImage Difference(IBitmapImage diffImage) {
			if (diffImage == null) throw new ArgumentNullException(StringTable.GetString095());
			ImageSource other = diffImage as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString096());
			if (Width != other.Width || Height != other.Height) throw new InvalidOperationException(StringTable.GetString097());
			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				RowDifferenceTask j = new RowDifferenceTask();
				j.SetSource(GetPixels());
				j.SetSecond(other.GetPixels());
				j.SetDest(newImg.GetPixels());
				j.SetSourceOffset(PixelIndex(0, i));
				j.SetSecondOffset(other.PixelIndex(0, i));
				j.SetDestOffset(newImg.PixelIndex(0, i));
				j.SetPixelCount(Width);
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}
		/// <summary>
		/// Create a new image from the difference of this image and diffImage, using diffImage as an alpha mask.
		/// </summary>
		public IBitmapImage Subtract(IBitmapImage diffImage) { return Subtract(diffImage, 1f); }
		/// <summary>
		/// Create a new image from the difference of this image and diffImage, using diffImage as an alpha mask.
		/// </summary>
		public IBitmapImage Subtract(IBitmapImage diffImage, float brightnessScale) {
			if (diffImage == null) throw new ArgumentNullException(StringTable.GetString095());
			ImageSource other = diffImage as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString096());
			if (Width != other.Width || Height != other.Height) throw new InvalidOperationException(StringTable.GetString097());
			if (brightnessScale < 0 || brightnessScale > 3)
				throw new ArgumentOutOfRangeException(StringTable.GetString094());
			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				BlendFilter xx = new BlendFilter();
				xx.SourcePixels = GetPixels();
				xx.OverlayPixels = other.GetPixels();
				xx.DestPixels = newImg.GetPixels();
				xx.SourceOffset = PixelIndex(0, r);
				xx.OverlayOffset = other.PixelIndex(0, r);
				xx.DestOffset = newImg.PixelIndex(0, r);
				xx.PixelCount = Width;

				// Alpha scales with brightnessScale: 1.0 gives 255.
				xx.Alpha = (int)(255f * brightnessScale + 0.5f);

				t.Add(xx);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " Numeric & Colour Data + Greyscale "
		/// <summary>
		/// Create a one-dimensional array of pixels as greyscale intensities.
		/// </summary>
		public byte[] GetIntensityData() {
			// One byte per pixel, top row first, with no row padding, whatever the row order of
			// the pixel buffer.
			byte[] pixelData = new byte[Width * Height];

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				GrayscaleWriter j = new GrayscaleWriter();
				j.SourcePixels = GetPixels();
				j.SourceOffset = PixelIndex(0, r);
				j.PixelCount = Width;
				j.ByteOutput = pixelData;
				j.OutputOffset = r * Width;
				l.Add(j);
			}
			RunRowTasks(l);
			return pixelData;
		}

		/// <summary>
		/// Creates a greyscale copy of the current image.
		/// </summary>
		public IBitmapImage ToGreyScale() {
			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int r = 0; r < GetInfoHeader().GetHeight(); r++) {
				GrayscaleFilter j = new GrayscaleFilter();
				j.SourcePixels = GetPixels(); //Src
				j.DestPixels = newImg.GetPixels(); //Dest
				j.DestOffset = newImg.PixelIndex(0, r); //DestIndex
				j.SourceOffset = PixelIndex(0, r); //SrcIndex
				j.PixelCount = GetInfoHeader().GetWidth();
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}
		/// <summary>
		/// Creates an inverted copy of the current image (Negative).
		/// </summary>
		public IBitmapImage ToInverse() {
			// 255 − level inverts each channel.
			uint[] lut = Enumerable.Range(0, 256).Select(a => (uint)(255 - a)).ToArray();

			return ApplyLut(lut, lut, lut);
		}
		/// <summary>
		/// Create a new bitmap with each pixels brightness increased or decreased by the given amount
		/// </summary>
		public IBitmapImage ChangeBrightness(float brightnessScale) {
			if (brightnessScale < 0f || brightnessScale > 3f) throw new ArgumentOutOfRangeException(StringTable.GetString094());
			return ForEachIPixel(i => i * brightnessScale);
		}

		/// <summary>
		/// Stretches the contrast of the current image to using all levels of brightness. Creates a new image
		/// </summary>
		public IBitmapImage AutoContrast() {
			// These caps limit how far each bound can move in from its end.
			uint maxLower = 12;
			uint minUpper = 242;
			List<IRunnable> t = new List<IRunnable>(Height);

			uint[] hist = new uint[256];
			for (int r = 0; r < Height; r++) {
				RowHistogramTask j = new RowHistogramTask();
				j.SetSource(GetPixels()); //Src
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetIntensityHistogram(hist);
				t.Add(j);
			}
			RunRowTasks(t);
			int pixelCount = Width * Height;

			// The limits are 1.5% and 98.5% of the pixels: 10000 pixels give 150 and 9850.
			int minlimit = (int)(1.5f * pixelCount) / 100;
			int maxlimit = (int)(98.5f * pixelCount) / 100;

			int upperBound = 0;
			int lowerBound = 255;

			uint total = 0;
			// Moves up from black while the level is at most 12 and the running count stays within
			// 1.5%. The loop stops at the first level that fails, so if level 0 alone holds more
			// than 1.5%, upperBound stays 0.
			for (int i = 0; i < hist.Length; ++i) {
				total += hist[i];
				if (i <= maxLower && total <= minlimit) {
					upperBound = i;
				} else break;
			}

			total = (uint)pixelCount;
			// The mirror of the loop above, moving down from white while the level is at least
			// 242.
			for (int i = hist.Length - 1; i >= 0; i--) {
				total -= hist[i];
				if (i >= minUpper && total >= maxlimit) {
					lowerBound = i;
				} else break;
			}

			//Apply to function to all pixels
			int offset = upperBound * -1;
			// The two bounds can never be closer than 242 − 12 = 230, so this never divides by
			// zero. With bounds 10 and 245, mult ≈ 1.085, and level 245 gives −10 + 265.9, clamped
			// to 255 by ForEachIPixel.
			float mult = 255f / (lowerBound - upperBound);

			return ForEachIPixel(i => (int)(offset + i * mult));
		}
		/// <summary>
		/// Determines if the image is greyscale or not. For speed, no more than 200 pixels will be checked.
		/// </summary>
		public bool IsGreyScale() {
			const float maxWidth = 200;
			bool isGreySc = true;

			IBitmapImage img1 = null;
			// The longer side is shrunk to 200: a 1000×500 image is scaled by 0.2 to 200×100.
			// Smaller images are used as they are.
			if (Width >= Height && Width > maxWidth) img1 = Resize(maxWidth / Width, ResizeInterpolation.Bilinear);
			else if (Height > Width && Height > maxWidth) img1 = Resize(maxWidth / Height, ResizeInterpolation.Bilinear);
			else img1 = this;

			var hist = img1.GetHistograms(ColourChannel.IntensityAndRGB);
			// Compares histogram bin counts, not single pixels. The image counts as greyscale only
			// if every red, green and blue bin is within 5 of the intensity bin.
			for (int i = 0; i < hist.HistogramI.Data.Length; i++) {
				var intensity = (int)hist.HistogramI.Data[i];
				var red = hist.HistogramR.Data[i];
				var green = (int)hist.HistogramG.Data[i];
				var blue = (int)hist.HistogramB.Data[i];

				if (Math.Abs((int)red - intensity) > 5 || Math.Abs(green - intensity) > 5 || Math.Abs(blue - intensity) > 5) {
					isGreySc = false;
					break;
				}
			}
			return isGreySc;
		}
		#endregion

		#region "LookupTable"
		/// <summary>
		/// Performs a lookup table (LUT) operation against the greysale intensity data for each pixel, returning the merged colours as a new image.
		/// </summary>
		public IBitmapImage ApplyLut(uint[] intensityLut) {
			ValidateLut(intensityLut, StringTable.GetString098());
			ImageSource newImg = CreateBlankFrom(this);
			ApplyIntensityLut(newImg, intensityLut);
			return newImg;
		}
		/// <summary>
		/// Performs a lookup table (LUT) operation for the separate RGB channels, returning the merged colours as a new image.
		/// </summary>
		public IBitmapImage ApplyLut(uint[] lutR, uint[] lutG, uint[] lutB) {
			ValidateLut(lutR, StringTable.GetString099());
			ValidateLut(lutG, StringTable.GetString100());
			ValidateLut(lutB, StringTable.GetString101());
			ImageSource newImg = CreateBlankFrom(this);
			ApplyRgbLut(newImg, lutR, lutG, lutB);
			return newImg;
		}
		#endregion

		#region " GPlot "
		public void Plot(int x, int y) { Plot(x, y, 0xffffff); }
		public void Plot(int x, int y, int colour) {
			ClearPaddedCache();
			int ind = PixelIndex(x, y);
			// The low byte goes into the first byte of the pixel and bits 16–23 into the third.
			// ColourCodeAt reads the same packing, so its result can be plotted back unchanged.
			int red = (colour & 0xff);
			int green = (colour & 0xff00) >> 8;
			int blue = (colour & 0xff0000) >> 16;
			GetPixels()[ind++] = (byte)red;
			GetPixels()[ind++] = (byte)green;
			GetPixels()[ind] = (byte)blue;
		}
		public void Plot(int x, int y, int r, int g, int b) {
			ClearPaddedCache();
			int ind = PixelIndex(x, y);
			// b goes into the first byte and r into the third, the same layout ColourAt reads.
			GetPixels()[ind++] = (byte)b;
			GetPixels()[ind++] = (byte)g;
			GetPixels()[ind] = (byte)r;
		}

		public void GPlot(int x, int y) { GPlot(x, y, 0xffffff); }
		public void GPlot(int x, int y, int colour) {
			ClearPaddedCache();
			int ind = GreyPixelIndex(x, y);
			int red = (colour & 0xff);
			int green = (colour & 0xff00) >> 8;
			int blue = (colour & 0xff0000) >> 16;
			GetPixels()[ind++] = (byte)red;
			GetPixels()[ind++] = (byte)green;
			GetPixels()[ind] = (byte)blue;
		}
		public void GPlot(int x, int y, int r, int g, int b) {
			ClearPaddedCache();
			int ind = GreyPixelIndex(x, y);
			GetPixels()[ind++] = (byte)b;
			GetPixels()[ind++] = (byte)g;
			GetPixels()[ind] = (byte)r;
		}
		public void RectFill(int xStart, int yStart, int width, int height, int colour) {
			// The rectangle must lie wholly inside the image. A zero width or height writes
			// nothing.
			if (xStart < 0 || width < 0 || xStart + width > Width || yStart < 0 || height < 0 || yStart + height > Height)
				throw new ArgumentException(StringTable.GetString102());
			ClearPaddedCache();
			int red = (colour & 0xff);
			int green = (colour & 0xff00) >> 8;
			int blue = (colour & 0xff0000) >> 16;
			// Uses Parallel.For directly rather than RunRowTasks, so the licence state does not
			// limit it. Each iteration writes only its own row.
			Parallel.For(yStart, yStart + height, n => {
				int ind = PixelIndex(xStart, n);
				for (int i = 0; i < width; i++) {
					int pind = ind + i * 3;
					GetPixels()[pind++] = (byte)red;
					GetPixels()[pind++] = (byte)green;
					GetPixels()[pind] = (byte)blue;
				}
			});
		}
		public void GRectFill(int xStart, int yStart, int width, int height, int colour) {
			if (xStart < 0 || width < 0 || xStart + width > Width || yStart < 0 || height < 0 || yStart + height > Height)
				throw new ArgumentException(StringTable.GetString102());
			ClearPaddedCache();
			int red = (colour & 0xff);
			int green = (colour & 0xff00) >> 8;
			int blue = (colour & 0xff0000) >> 16;
			Parallel.For(yStart, yStart + height, n => {
				int ind = GreyPixelIndex(xStart, n);
				for (int i = 0; i < width; i++) {
					int pind = ind + i * 3;
					GetPixels()[pind++] = (byte)red;
					GetPixels()[pind++] = (byte)green;
					GetPixels()[pind] = (byte)blue;
				}
			});
		}

		public (int x, int y) GPlotLine(int xStart, int yStart, float angle, int radius, int colour) {
			// The angle is in radians and 0 points along +y: radius 10 at angle 0 ends at (xStart,
			// yStart + 10), and at π/2 at (xStart + 10, yStart). The casts truncate toward zero.
			int x = xStart + (int)(Math.Sin(angle) * radius);
			int y = yStart + (int)(Math.Cos(angle) * radius);
			(int x, int y) endPoint = (x, y);
			GPlotLine(xStart, yStart, x, y, colour);
			return endPoint;
		}
		public void GPlotLine(int xStart, int yStart, int xEnd, int yEnd, int colour) {
			DrawLine(xStart, yStart, xEnd, yEnd, colour, GPlot);
		}

		public void PlotLine(int xStart, int yStart, int xEnd, int yEnd, int colour) {
			DrawLine(xStart, yStart, xEnd, yEnd, colour, Plot);
		}
		public (int x, int y) PlotLine(int xStart, int yStart, float angle, int radius, int colour) {
			int x = xStart + (int)(Math.Sin(angle) * radius);
			int y = yStart + (int)(Math.Cos(angle) * radius);
			(int x, int y) endPoint = (x, y);
			PlotLine(xStart, yStart, x, y, colour);
			return endPoint;
		}

		private void DrawLine(int xStart, int yStart, int xEnd, int yEnd, int colour, Action<int, int, int> plotMethod) {
			if (xStart < 0 || xEnd < 0 || xStart >= Width || xEnd >= Width || yStart < 0 || yEnd < 0 || yStart >= Height || yEnd >= Height) {
				throw new ArgumentException(StringTable.GetString103());
			}
			// Swaps the ends so x always increases; the loops below rely on it.
			if (xEnd < xStart) {
				int xtemp = xEnd; xEnd = xStart; xStart = xtemp;
				int ytemp = yEnd; yEnd = yStart; yStart = ytemp;
			}

			// A vertical line plots every y between the two ends, inclusive.
			if (xEnd - xStart == 0) {
				//Special case vertical: dx/dy == 0
				int startp = yStart;
				int endp = yEnd;
				if (yEnd < yStart) {
					startp = yEnd;
					endp = yStart;
				}
				for (int n = startp; n <= endp; n++) {
					plotMethod(xStart, n, colour);
				}
			} else {
				float m = (yEnd - yStart) / (float)(xEnd - xStart); //Solved as m = (y1-y0)/(x1-x0), the slope of the line between the two points.
				// For slopes within ±1, one point is plotted per x and y is rounded: from (0, 0)
				// to (10, 3) the slope is 0.3, and x = 5 gives y = 2.
				if (m >= -1f && m <= 1f) {
					for (float x = xStart; x <= xEnd; x++) { //Y = m(x - x1) + y1
						int y = (int)(m * (x - xStart) + yStart + 0.5f);
						plotMethod((int)x, y, colour);
					}
				} else {
					float mInvert = (xEnd - xStart) / (float)(yEnd - yStart);
					// For steep lines the loop steps through y so the line has no gaps. After the
					// swap, a negative slope means yStart > yEnd, so that loop counts down.
					if (m > 0) {
						for (int y = yStart; y <= yEnd; y++) {
							int x = (int)(mInvert * (y - yStart) + xStart + 0.5f);
							plotMethod(x, y, colour);
						}
					} else {
						for (int y = yStart; y >= yEnd; y--) {
							int x = (int)(mInvert * (y - yStart) + xStart + 0.5f);
							plotMethod(x, y, colour);
						}
					}
				}
			}
		}
		#endregion

		#region " Intensity and Colour Info "
		/// <summary>
		/// Uses a weighting approach to biasing colour channels, in order to determine grey-scale intensity: (7*B + 38*G + 19*R + 32) >> 6.
		/// </summary>
		public int IntensityAt(int x, int y) {
			// The weights 7 + 38 + 19 add up to 64, so >> 6 divides by 64 and the +32 rounds.
			// White gives (16320 + 32) >> 6 = 255 and black gives 0.
			int n = PixelIndex(x, y);
			int blue = GetPixels()[n++];
			int green = GetPixels()[n++];
			int red = GetPixels()[n];
			return (7 * blue + 38 * green + 19 * red + 32) >> 6;
		}
		public int ColourCodeAt(int x, int y) {
			int n = PixelIndex(x, y);
			// The first byte ends up in the low bits and the third in bits 16–23, so this packing
			// matches Plot's int colour and has ColourAt's red in the top byte.
			return GetPixels()[n++] | GetPixels()[n++] << 8 | GetPixels()[n] << 16;
		}
		public (int r, int g, int b) ColourAt(int x, int y) {
			int n = PixelIndex(x, y);
			int blue = GetPixels()[n++];
			int green = GetPixels()[n++];
			int red = GetPixels()[n];
			return (red, green, blue);
		}
		#endregion

		public IBlobInfo ExtractBlobs(PerformancePriority perfPriority) {
			switch (perfPriority) {
				case PerformancePriority.Range:
					return ExtractBlobsRange(false);
				case PerformancePriority.Speed:
					return ExtractBlobsSpeed(false);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		/// <summary>
		/// CountBlobs skips the final relabelling of pixels.
		/// </summary>
		public int CountBlobs(PerformancePriority perfPriority) {
			switch (perfPriority) {
				case PerformancePriority.Range:
					return ExtractBlobsRange(true).BlobCount;
				case PerformancePriority.Speed:
					return ExtractBlobsSpeed(true).BlobCount;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private IBlobInfo ExtractBlobsRange(bool logicalOnly) {
			// The image is split into horizontal bands, one labelling job per band. With fewer
			// rows than threads a single band is used, so no band is ever empty. Band i covers
			// rows round(i·h/n) to round((i+1)·h/n)−1; for 10 rows and 4 bands that gives rows
			// 0–2, 3–4, 5–7 and 8–9.
			int threadCount = BatchImagePro.MaxThreads;
			if (Height < threadCount) threadCount = 1;
			double rowsPerThread = (double)Height / threadCount;
			// Each band hands out labels from its own range, i·4194304+1 up to (i+1)·4194304, so
			// labels written by different bands into the shared ids array never collide before the
			// seams are joined.
			int maxBlobsPerThread = 4194304;
			int[] ids = new int[Width * Height];

			List<IRunnable> t = new List<IRunnable>(threadCount);
			for (int i = 0; i < threadCount; i++) {
				ComponentLabeler labeller = new ComponentLabeler();
				labeller.SetWidth(Width);
				int ystart = (int)(i * rowsPerThread + 0.5);
				int yend = (int)((i + 1) * rowsPerThread + 0.5);
				// Each band is copied with a one-pixel border of value 0, so the band's top and
				// bottom edges look like background to its labeller. Blobs that cross a band edge
				// are split here and joined again at the seams below.
				short[] pixelData = GetPaddedShortIntensityRows(ystart, yend - 1, out int offset, 0);
				labeller.SetFirstRow(0);
				labeller.SetLastRow(yend - ystart);
				labeller.SetMask(pixelData);
				labeller.SetStride(offset);
				labeller.SetLabels(ids);
				// The label offset is the band's first image row, so each band writes its labels
				// into the right rows of ids.
				labeller.SetLabelOffset((int)(i * rowsPerThread + 0.5));
				labeller.SetSets(new DictionaryDisjointSet());
				labeller.SetNextLabel(i * maxBlobsPerThread + 1);
				labeller.SetMaxLabels((i + 1) * maxBlobsPerThread);
				t.Add(labeller);
			}
			RunRowTasks(t);

			//Remove partial IDs by reassigning them on neighbouring blobs from edge of threads. 
			DictionaryDisjointSet mergedSets = ((ComponentLabeler)t[0]).GetSets() as DictionaryDisjointSet;
			for (int i = 1; i < threadCount; i++) {
				DictionaryDisjointSet bandSets = ((ComponentLabeler)t[i]).GetSets() as DictionaryDisjointSet;
				mergedSets.AddNodes(bandSets.Nodes());
			}
			// For each seam, every labelled pixel in the first row of the lower band is joined
			// with every labelled pixel above it, up-left or up-right of it in the last row of the
			// band above. Neighbour columns are clamped at the image edges. row1 uses the same
			// rounding as yend, so it is exactly the last row of band i.
			for (int i = 0; i < threadCount - 1; i++) {
				//Rejoin line
				int row1 = (int)((i + 1) * rowsPerThread + 0.5) - 1;
				int row2 = row1 + 1;
				List<int> foundIds = new List<int>();
				for (int j = 0; j < Width; j++) {
					int id1 = ids[j + row2 * Width];
					if (id1 != 0) {
						int jFrom = j - 1 < 0 ? 0 : j - 1;
						int jTo = j + 1 >= Width ? Width - 1 : j + 1;
						foundIds.Clear();
						for (int k = jFrom; k <= jTo; k++) {
							int id2 = ids[k + row1 * Width];
							if (id2 > 0) foundIds.Add(id2);
						}
						if (foundIds.Count == 0) continue;
						foreach (var foundId in foundIds) {
							mergedSets.Store(id1, foundId);
						}
					}
				}
			}
			// The count is read only after every seam union, so a blob that crosses several bands
			// counts once.
			int finalBlobCount = mergedSets.GetValue();
			//Return via performing the id substitution across all pixels
			if (!logicalOnly) {
				// Each pixel's band label is replaced by its set's representative. Rows are
				// independent, so they run in parallel. CountBlobs skips this pass and leaves the
				// raw band labels in ids.
				var opts = new ParallelOptions();
				opts.MaxDegreeOfParallelism = BatchImagePro.MaxThreads;
				Parallel.For(0, Height, opts, (i) => {
					for (int j = 0; j < Width; j++) {
						int id = ids[j + i * Width];
						if (id > 0) ids[j + i * Width] = mergedSets.Lookup(id);
					}
				});
			}
			return new BlobMap(ids, Width, Height, finalBlobCount);
		}

		private IBlobInfo ExtractBlobsSpeed(bool logicalOnly) {
			int threadCount = BatchImagePro.MaxThreads;
			if (Height < threadCount) threadCount = 1;
			double rowsPerThread = (double)Height / threadCount;
			// Unlike the Range variant, each band gets only 4096 labels, and one ArrayDisjointSet
			// sized 4096 × bands + 1 (labels start at 1) is handed to every band job. The per-band
			// sets therefore need no merge step afterwards.
			const int maxBlobsPerThread = 4096;
			ArrayDisjointSet mergedSets = new ArrayDisjointSet(maxBlobsPerThread * threadCount + 1);
			int[] ids = new int[Width * Height];

			List<IRunnable> t = new List<IRunnable>(threadCount);
			for (int i = 0; i < threadCount; i++) {
				ComponentLabeler labeller = new ComponentLabeler();
				labeller.SetWidth(Width);
				int ystart = (int)(i * rowsPerThread + 0.5);
				int yend = (int)((i + 1) * rowsPerThread + 0.5);
				short[] pixelData = GetPaddedShortIntensityRows(ystart, yend - 1, out int offset, 0);
				labeller.SetFirstRow(0);
				labeller.SetLastRow(yend - ystart);
				labeller.SetMask(pixelData);
				labeller.SetStride(offset);
				labeller.SetLabels(ids);
				labeller.SetLabelOffset((int)(i * rowsPerThread + 0.5));
				labeller.SetSets(mergedSets); //Shared store across all threads.
				labeller.SetNextLabel(i * maxBlobsPerThread + 1);
				labeller.SetMaxLabels((i + 1) * maxBlobsPerThread);
				t.Add(labeller);
			}
			RunRowTasks(t);

			//Remove partial IDs by reassigning them on neighbouring blobs from edge of threads. 
			for (int i = 0; i < threadCount - 1; i++) {
				//Rejoin line
				int row1 = (int)((i + 1) * rowsPerThread + 0.5) - 1;
				int row2 = row1 + 1;
				List<int> foundIds = new List<int>();
				for (int j = 0; j < Width; j++) {
					int id1 = ids[j + row2 * Width];
					if (id1 != 0) {
						int jFrom = j - 1 < 0 ? 0 : j - 1;
						int jTo = j + 1 >= Width ? Width - 1 : j + 1;
						foundIds.Clear();
						for (int k = jFrom; k <= jTo; k++) {
							int id2 = ids[k + row1 * Width];
							if (id2 > 0) foundIds.Add(id2);
						}
						if (foundIds.Count == 0) continue;
						foreach (var foundId in foundIds) {
							mergedSets.Store(id1, foundId);
						}
					}
				}
			}
			var opts = new ParallelOptions();
			opts.MaxDegreeOfParallelism = BatchImagePro.MaxThreads;
			int finalBlobCount = mergedSets.GetValue();
			if (!logicalOnly) Parallel.For(0, Height, opts, (i) => {
				for (int j = 0; j < Width; j++) {
					int id = ids[j + i * Width];
					if (id > 0) ids[j + i * Width] = mergedSets.Lookup(id);
				}
			});

			return new BlobMap(ids, Width, Height, finalBlobCount);
		}
		#region " Filters "

		#region " noise reduce/smooth etc "
		/// <summary>
		/// Smooths an image by blurring the edges to reduce noise. Uses a blend of methods.
		/// </summary>
		public IBitmapImage ReduceNoiseAdaptive() {
			int halfSize = 3;
			// Local Adaptive Noise Reduction (LANR)
			ImageSource newImg = null;
			// Images under three rows or columns are returned as an unchanged copy.
			if ((Height < 3) || (Width < 3)) {
				newImg = (ImageSource)Copy();
			} else {
				// A row of zeros, Stride bytes long, stands in for the row above the first and the
				// row below the last.
				byte[] left = new byte[Stride];
				List<IRunnable> t = new List<IRunnable>(Height);
				newImg = CreateBlankFrom(this);
				AnisotropicSmoother t0 = new AnisotropicSmoother();
				t0.Shift = halfSize;
				t0.RowAbove = left;
				t0.RowCentre = GetPixels();
				t0.RowBelow = GetPixels();
				t0.Output = newImg.GetPixels();
				t0.RowAboveOffset = 0;
				t0.RowCentreOffset = PixelIndex(0, 0);
				t0.RowBelowOffset = PixelIndex(0, 1);
				t0.OffsetOut = newImg.PixelIndex(0, 0);
				t0.Clamp = true;
				t0.Length = Width;
				t.Add(t0);
				// Middle jobs read rows i, i + 1 and i + 2 and write row i + 1. Together with the
				// first and last jobs, there is exactly one job per output row.
				for (int i = 0; i <= Height - 3; i++) {
					t0 = new AnisotropicSmoother();
					t0.Shift = halfSize;
					t0.RowAbove = GetPixels();
					t0.RowCentre = GetPixels();
					t0.RowBelow = GetPixels();
					t0.Output = newImg.GetPixels();
					t0.RowAboveOffset = PixelIndex(0, i);
					t0.RowCentreOffset = PixelIndex(0, i + 1);
					t0.RowBelowOffset = PixelIndex(0, i + 2);
					t0.OffsetOut = newImg.PixelIndex(0, i + 1);
					t0.Clamp = false;
					t0.Length = Width;
					t.Add(t0);
				}
				t0 = new AnisotropicSmoother();
				t0.Shift = halfSize;
				t0.RowAbove = GetPixels();
				t0.RowCentre = GetPixels();
				t0.RowBelow = left;
				t0.Output = newImg.GetPixels();
				t0.RowAboveOffset = PixelIndex(0, Height - 2);
				t0.RowCentreOffset = PixelIndex(0, Height - 1);
				t0.RowBelowOffset = 0;
				t0.OffsetOut = newImg.PixelIndex(0, Height - 1);
				t0.Clamp = true;
				t0.Length = Width;
				t.Add(t0);
				RunRowTasks(t);
				t.Clear();
			}
			return newImg;
		}
		/// <summary>
		/// Smooths an image by blurring the edges to reduce noise.
		/// </summary>
		public IBitmapImage Smooth() {
			// The weights add up to 24, with 12 at the centre.
			return Smooth(KernelType.Size3x3, new int[] { 1, 2, 1, 2, 12, 2, 1, 2, 1 });
		}
		/// <summary>
		/// Smooths the image by blurring the edges of the bitmaps using the specified convolution kernel.
		/// </summary>
		public IBitmapImage Smooth(KernelType kernelType, int[] kernel) {
			if (kernel == null) throw new ArgumentNullException(StringTable.GetString104());
			int kernelSize = (int)kernelType;
			// The kernel must be square and match kernelType's size.
			if (kernel.Length != kernelSize * kernelSize) throw new ArgumentException(StringTable.GetString105(), StringTable.GetString104());
			ValidateKernel(kernel, 0, 255, StringTable.GetString104());
			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(Height);
			// All jobs share this table. It is filled in the same loop that creates them, and the
			// jobs only start afterwards, so every entry is set before any job reads it.
			int[] offsets = new int[Height];

			for (int r = 0; r < Height; r++) {
				offsets[r] = PixelIndex(0, r);
				KernelBlurFilter j = new KernelBlurFilter();
				j.SourcePixels = GetPixels();
				j.Width = Width;
				j.CenterRow = r;
				j.Height = Height;
				j.Reporter = this;
				j.RowOffsets = offsets;
				j.DestPixels = newImg.GetPixels();
				j.DestOffset = newImg.PixelIndex(0, r);
				j.Kernel = kernel;
				j.KernelSize = kernelSize;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}

		/// <summary>
		/// Smooths an image by blurring the edges to reduce noise. Uses a median filter.
		/// </summary>
		public IBitmapImage ReduceNoiseMedian() {
			ImageSource newImg = null;
			if ((Height < 3) || (Width < 3)) {
				newImg = (ImageSource)Copy();
			} else {
				newImg = CreateBlankFrom(this);
				// Width × 3 zero bytes make one black row that stands in for the neighbours above
				// the first row and below the last.
				byte[] pad = new byte[Width * 3];

				List<IRunnable> t = new List<IRunnable>(Height);
				MedianFilter t0 = new MedianFilter();
				t0.ArrayA = pad;
				t0.ArrayB = GetPixels();
				t0.ArrayC = GetPixels();
				t0.OutputArray = newImg.GetPixels();
				t0.OffsetA = 0;
				t0.OffsetB = PixelIndex(0, 0);
				t0.OffsetC = PixelIndex(0, 1);
				t0.OutputOffset = newImg.PixelIndex(0, 0);
				t0.Height = Width;
				t.Add(t0);
				for (int i = 0; i <= Height - 3; i++) {
					t0 = new MedianFilter();
					t0.ArrayA = GetPixels();
					t0.ArrayB = GetPixels();
					t0.ArrayC = GetPixels();
					t0.OutputArray = newImg.GetPixels();
					t0.OffsetA = PixelIndex(0, i);
					t0.OffsetB = PixelIndex(0, i + 1);
					t0.OffsetC = PixelIndex(0, i + 2);
					t0.OutputOffset = newImg.PixelIndex(0, i + 1);
					t0.Height = Width;
					t.Add(t0);
				}
				t0 = new MedianFilter();
				t0.ArrayA = GetPixels();
				t0.ArrayB = GetPixels();
				t0.ArrayC = pad;
				t0.OutputArray = newImg.GetPixels();
				t0.OffsetA = PixelIndex(0, Height - 2);
				t0.OffsetB = PixelIndex(0, Height - 1);
				t0.OffsetC = 0;
				t0.OutputOffset = newImg.PixelIndex(0, Height - 1);
				t0.Height = Width;
				t.Add(t0);
				RunRowTasks(t);
			}
			return newImg;
		}
		#endregion region

		#region " Convolutions "
		/// <summary>
		/// Sharpens the pixels of this image by applying a 3x3 pixel convolution.
		/// </summary>
		public IBitmapImage Sharpen() {
			return Sharpen(0);
		}
		/// <summary>
		/// Sharpens the pixels of this image by applying a 3x3 pixel convolution.
		/// </summary>
		/// <param name="strength">Values from 0 (soft sharpen; default) to 3 (intense sharpen).</param>
		public IBitmapImage Sharpen(int strength) {
			if (strength < 0 || strength > 3) throw new ArgumentOutOfRangeException(StringTable.GetString106());
			// Inverts strength into a shift: 0 becomes 3 for the softest result, and 3 becomes 0.
			strength = 3 - strength;
			ImageSource newImg = null;
			if ((Height < 3) || (Width < 3)) {
				newImg = (ImageSource)Copy();
			} else {
				newImg = CreateBlankFrom(this);
				int s3;
				// Padded by one pixel with repeated edges. The +1 skips the left border column,
				// and padded rows r, r + 1 and r + 2 are the rows above, at and below image row r.
				byte[] pixData = GetPaddedIntensity(out s3);
				List<IRunnable> t = new List<IRunnable>(Height);
				for (int r = 0; r < Height; r++) {
					SharpenFilter j = new SharpenFilter();
					j.SourcePixels = GetPixels();
					j.SourceOffset = PixelIndex(0, r);
					j.PixelCount = Width;
					j.DestPixels = newImg.GetPixels();
					j.DestOffset = newImg.PixelIndex(0, r);
					j.Luminance = pixData;
					j.TopRowOffset = r * s3 + 1;
					j.MiddleRowOffset = (r + 1) * s3 + 1;
					j.BottomRowOffset = (r + 2) * s3 + 1;
					j.Shift = strength;
					t.Add(j);
				}
				RunRowTasks(t);
			}
			return newImg;
		}

		/// <summary>
		/// Creates a new image with edges detected and highlighted using the Laplacian 3x3 convolution kernel.
		/// </summary>
		public IBitmapImage FindEdgesLaplacian() {
			return FindEdges2AsImage(EdgeKernelType.Size3x3, new int[] { 1, 1, 1, 1, -8, 1, 1, 1, 1 });
		}
		/// <summary>
		/// Creates a new image with edges detected and highlighted (from both vertical and horizontal edges) using the Sobel 3x3 convolution kernel.
		/// </summary>
		public IBitmapImage FindEdgesSobel() {
			//get horizontal and vertical edges, then combine them to get the sobel edges
			IBitmapImage edgesH = FindEdges1AsImage(EdgeKernelType.Size3x3, new int[] { 1, 2, 1, 0, 0, 0, -1, -2, -1 });
			IBitmapImage edgesV = FindEdges1AsImage(EdgeKernelType.Size3x3, new int[] { 1, 0, -1, 2, 0, -2, 1, 0, -1 });

			return edgesH.ForEachGsPixel((h, x, y) => {
				int v = edgesV.IntensityAt(x, y);
				// The factor of about 1/√2 keeps the combined value within 0..255: two responses
				// of 255 give about 255.
				return (int)(Math.Sqrt(h * h + v * v) * 0.7069586515426636);
			});
		}

		public IBitmapImage FindEdges1AsImage(EdgeKernelType kernelType, int[] kernel) {
			return FindEdgesAsImage(kernelType, kernel, false);
		}
		public IBitmapImage FindEdges2AsImage(EdgeKernelType kernelType, int[] kernel) {
			return FindEdgesAsImage(kernelType, kernel, true);
		}

		/// <summary>
		/// asImage is the only difference between FindEdges1AsImage (false) and FindEdges2AsImage
		/// (true); it is passed to SetInverted.
		/// </summary>
		private IBitmapImage FindEdgesAsImage(EdgeKernelType kernelType, int[] kernel, bool asImage) {
			if (kernel == null) throw new ArgumentNullException(StringTable.GetString104());
			int kernelTypeX = (int)kernelType;
			int kernelWidth = kernelTypeX;
			int widthOffset = kernelTypeX / 2;
			//Special cases X/Y Line segment detectors
			if (kernelType == EdgeKernelType.Size1x3) {
				// Size1x3 is one column by three rows and Size3x1 is three columns by one row.
				// Both need a one-pixel border.
				kernelTypeX = 1;
				kernelWidth = 3;
				widthOffset = 1;
			} else if (kernelType == EdgeKernelType.Size3x1) {
				kernelTypeX = 3;
				kernelWidth = 1;
				widthOffset = 1;
			}
			if (kernel.Length != kernelTypeX * kernelWidth) throw new ArgumentException(StringTable.GetString105(), StringTable.GetString104());
			// Entries must be in −128..127, and at least one must be positive.
			ValidateKernel(kernel, -128, 127, StringTable.GetString104());

			// The border is half the kernel wide and repeats the edge pixels, so kernels at the
			// image edge see repeated edge values rather than zeros.
			var buffer = GetPaddedIntensity(out int newStride, widthOffset);

			List<IRunnable> threadJobList = new List<IRunnable>(Height);
			ImageSource newImg = CreateBlankFrom(this);
			for (int r = 0; r < Height; r++) {
				ConvolutionFilter j = new ConvolutionFilter();
				j.SetInputPixels(buffer);
				j.SetInputStride(newStride);
				j.SetRowCount(Width);
				j.SetKernelCenterY(r + widthOffset);
				j.SetBias(Height);
				j.SetOutputPixels(newImg.GetPixels());
				j.SetOutputOffset(newImg.PixelIndex(0, r));
				j.SetKernel(kernel);
				j.SetKernelWidth(kernelTypeX);
				j.SetKernelHeight(kernelWidth);
				j.SetInverted(asImage);
				threadJobList.Add(j);
			}
			RunRowTasks(threadJobList);
			return newImg;
		}
		public int[] FindEdges(EdgeKernelType kernelType, int[] kernel) {
			if (kernel == null) throw new ArgumentNullException(StringTable.GetString104());

			int kernelTypeX = (int)kernelType;
			int kernelWidth = kernelTypeX;
			int widthOffset = kernelTypeX / 2;
			//Special cases X/Y Line segment detectors
			if (kernelType == EdgeKernelType.Size1x3) {
				kernelTypeX = 1;
				kernelWidth = 3;
				widthOffset = 1;
			} else if (kernelType == EdgeKernelType.Size3x1) {
				kernelTypeX = 3;
				kernelWidth = 1;
				widthOffset = 1;
			}
			if (kernel.Length != kernelTypeX * kernelWidth) throw new ArgumentException(StringTable.GetString105(), StringTable.GetString104());
			ValidateKernel(kernel, -128, 127, StringTable.GetString104());

			var buffer = GetPaddedIntensity(out int newStride, widthOffset);

			List<IRunnable> threadJobList = new List<IRunnable>(Height);
			// The raw signed response, one int per pixel, top row first.
			int[] pixelDataOut = new int[Width * Height];
			for (int r = 0; r < Height; r++) {
				ConvolutionFilter j = new ConvolutionFilter();
				j.SetInputPixels(buffer);
				j.SetInputStride(newStride);
				j.SetRowCount(Width);
				j.SetKernelCenterY(r + widthOffset);
				j.SetBias(Height);
				j.SetOutputPixels(null);
				j.SetOutputValues(pixelDataOut);
				j.SetOutputOffset(r * Width);
				j.SetKernel(kernel);
				j.SetKernelWidth(kernelTypeX);
				j.SetKernelHeight(kernelWidth);
				threadJobList.Add(j);
			}
			RunRowTasks(threadJobList);
			return pixelDataOut;
		}
		#endregion

		#region " Int Pixel Values "
		/// <summary>
		/// Creates a new image with the same dimensions and pixel X & Y positions via applying the specified function to the pixel intensity for each pixel.
		/// </summary>
		public IBitmapImage ForEachIPixel(Func<int, int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());

			// func runs once for each of the 256 levels, not once per pixel. Results are clamped
			// to 0..255.
			uint[] lut = new uint[256];
			for (int i = 0; i < lut.Length; i++) {
				int newVal = func(i);
				if (newVal < 0) lut[i] = 0;
				else if (newVal > 255) lut[i] = 255;
				else lut[i] = (uint)newVal;
			}
			return ApplyLut(lut);
		}
		public IBitmapImage ForEachIPixel(Func<int, float> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());

			uint[] lut = new uint[256];
			for (int i = 0; i < lut.Length; i++) {
				// The float result is truncated toward zero before clamping: 2.9 gives 2 and −0.5
				// gives 0.
				int newVal = (int)func(i);
				if (newVal < 0) lut[i] = 0;
				else if (newVal > 255) lut[i] = 255;
				else lut[i] = (uint)newVal;
			}
			return ApplyLut(lut);
		}
		public void ForEachIPixel(Action<int, int, int> action) {
			if (action == null) throw new ArgumentNullException(StringTable.GetString108());

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				RowPixelOperatorTask j = new RowPixelOperatorTask();
				j.SetRow(r);
				j.SetSource(GetPixels());
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetAction(action);
				t.Add(j);
			}
			RunRowTasks(t);
		}
		/// <summary>
		/// Creates a new image with the same dimensions and pixel X & Y positions via applying the specified function to each pixel.
		/// </summary>
		public IBitmapImage ForEachIPixel(Func<int, int, int, int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());

			ImageSource newImg = CreateBlankFrom(this);
			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				RowPixelOperatorTask j = new RowPixelOperatorTask();
				j.SetRow(r);
				j.SetSource(GetPixels());
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetDest(newImg.GetPixels());
				j.SetDestOffset(newImg.PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetFunc(func);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		/// <summary>
		/// Creates a new image via applying the specified function to the intensity of each pixel and the intensities of its 3x3 neighbourhood.
		/// </summary>
		public IBitmapImage ForEachIPixel(Func<int, int[], int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachNeighbourhoodPixel(func, null, 0);
		}
		/// <summary>
		/// Creates a new image via applying the specified function to the intensity of each pixel and the intensities of its 3x3 neighbourhood.
		/// </summary>
		/// <param name="nonPixelValue">value to use when border pixel is out of bounds of image</param>
		public IBitmapImage ForEachIPixel(Func<int, int[], int> func, int nonPixelValue) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			// The value is stored in a short buffer, hence the short range.
			if (nonPixelValue < short.MinValue || nonPixelValue > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString109());
			return ForEachNeighbourhoodPixel(func, null, nonPixelValue);
		}
		/// <summary>
		/// Creates a new image via applying the specified function to the intensity, position and 3x3 neighbourhood of each pixel.
		/// </summary>
		/// <param name="nonPixelValue">value to use when border pixel is out of bounds of image</param>
		public IBitmapImage ForEachIPixel(Func<int, int, int, int[], int> func, int nonPixelValue) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			if (nonPixelValue < short.MinValue || nonPixelValue > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString109());
			return ForEachNeighbourhoodPixel(null, func, nonPixelValue);
		}

		private ImageSource ForEachNeighbourhoodPixel(Func<int, int[], int> func0, Func<int, int, int, int[], int> func1, int nonPixelValue) {
			short[] buffer = GetPaddedShortIntensity(out int newStride, nonPixelValue);
			List<IRunnable> t = new List<IRunnable>(Height);
			ImageSource newImg = CreateBlankFrom(this);
			for (int r = 0; r < Height; r++) {
				NeighborhoodFilter j = new NeighborhoodFilter();
				j.SetWidth(r);
				j.SetLuma(buffer);
				// (r + 1)·stride + 1 is where pixel (0, r) sits inside the one-pixel border.
				j.SetStride(newStride * (r + 1) + 1);
				j.SetRowSpan(newStride);
				j.SetSource(GetPixels());
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetDest(newImg.GetPixels());
				j.SetDestOffset(newImg.PixelIndex(0, r));
				j.SetHeight(Width);
				j.SetMapper(func0);
				j.SetIndexedMapper(func1);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " Greyscale Int Pixel values "
		/// <summary>
		/// Makes a new image in which the intensity of each pixel is the result of the specified function.
		/// </summary>
		/// <param name="func">function inputs and outputs int</param>
		public IBitmapImage ForEachGsPixel(Func<int, int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachGsPixelCore(func, null, null, null, 0);
		}

		/// <summary>
		/// Makes a new image with the same dimensions and pixel X & Y positions via applying the specified function on each pixel.
		/// </summary>
		/// <param name="func">function that accepts int intensity, x, y</param>
		public IBitmapImage ForEachGsPixel(Func<int, int, int, int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachGsPixelCore(null, null, func, null, 0);
		}
		/// <summary>
		/// Makes a new image in which the intensity of each pixel is the result of the specified function applied to the pixel and its 3x3 neighbourhood.
		/// </summary>
		/// <param name="func">function that accepts int array containing intensity values of pixels in a 3x3 region around the center pixel</param>
		/// <param name="nonPixelValue">value to use when border pixel is out of bounds of image</param>
		public IBitmapImage ForEachGsPixel(Func<int, int[], int> func, int nonPixelValue) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			if (nonPixelValue < short.MinValue || nonPixelValue > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString109());

			return ForEachGsPixelCore(null, func, null, null, nonPixelValue);
		}

		/// <summary>
		/// Makes a new image with the same dimensions and pixel X & Y positions via applying the specified function against the intensity of each pixel in a 3x3 region around the center pixel.
		/// </summary>
		/// <param name="func">function that accepts int array containing intensity values of pixels in a 3x3 region around the center pixel, x, y</param>
		/// <param name="nonPixelValue">value to use when border pixel is out of bounds of image</param>
		public IBitmapImage ForEachGsPixel(Func<int, int, int, int[], int> func, int nonPixelValue) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			if (nonPixelValue < short.MinValue || nonPixelValue > short.MaxValue) throw new ArgumentOutOfRangeException(StringTable.GetString109());

			return ForEachGsPixelCore(null, null, null, func, nonPixelValue);
		}

		/// <summary>
		/// Applies the specified function to the intensity of each pixel without creating a new image.
		/// </summary>
		/// <param name="func"></param>
		public void ForEachGsPixel(Func<int, int, int> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			ClearPaddedCache();

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				RowGreyOperatorTask j = new RowGreyOperatorTask();
				j.SetRow(i);
				j.SetSource(GetPixels());
				j.SetSourceOffset(PixelIndex(0, i));
				j.SetPixelCount(Width);
				j.SetFunc(func);
				l.Add(j);
			}
			RunRowTasks(l);
		}

		private ImageSource ForEachGsPixelCore(Func<int, int> func0, Func<int, int[], int> func1, Func<int, int, int, int> func2, Func<int, int, int, int[], int> func3, int nonImmPixelValue) {
			int newStride = 0;
			short[] buffer = null;
			// The padded buffer is built only for the neighbourhood functions; otherwise it stays
			// null and the stride 0.
			if (func1 != null || func3 != null) buffer = GetPaddedShortIntensity(out newStride, nonImmPixelValue);

			List<IRunnable> t = new List<IRunnable>(Height);
			var newImg = CreateBlankFrom(this);
			for (int i = 0; i < Height; i++) {
				RowGreyOperatorTask j = new RowGreyOperatorTask();
				j.SetRow(i);
				j.SetPadded(buffer);
				// Same rule: the position of pixel (0, i) inside the border.
				j.SetPaddedOffset(newStride * (i + 1) + 1);
				j.SetPaddedStride(newStride);
				j.SetSource(GetPixels());
				j.SetSourceOffset(PixelIndex(0, i));
				j.SetDest(newImg.GetPixels());
				j.SetDestOffset(newImg.PixelIndex(0, i));
				j.SetPixelCount(Width);
				j.SetFunc(func0);
				j.SetFunc(func1);
				j.SetFunc(func2);
				j.SetFunc(func3);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " RGB Pixel Values "
		/// <summary>
		/// Creates a new image with the same dimensions and pixel X & Y positions via applying the specified function to the red, green and blue pixel channels.
		/// </summary>
		public IBitmapImage ForEachRgbPixel(Func<int, int, int, (int r, int g, int b)> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachRgbPixelCore(func, null, null);
		}
		/// <summary>
		/// Creates a new image with the same dimensions and pixel X & Y positions via applying the specified function to the red, green and blue pixel channels and position of each pixel.
		/// </summary>
		public IBitmapImage ForEachRgbPixel(Func<int, int, int, int, int, (int r, int g, int b)> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachRgbPixelCore(null, func, null);
		}
		public IBitmapImage ForEachRgbPixel(Func<int, int, int, (float r, float g, float b)> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			return ForEachRgbPixelCore(null, null, func);
		}

		/// <summary>
		/// Applies the specified action to the red, green and blue channels of each pixel without creating a new image.
		/// </summary>
		/// <param name="action"></param>
		public void ForEachRgbPixel(Action<int, int, int, int, int> action) {
			if (action == null) throw new ArgumentNullException(StringTable.GetString108());

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				ChannelMapper j = new ChannelMapper();
				j.SetSourceOffset(r);
				j.SetSource(GetPixels());
				j.SetDestOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetSink(action);
				t.Add(j);
			}
			RunRowTasks(t);
		}
		public void ForEachRgbPixel(Func<int, int, (int r, int g, int b)> func) {
			if (func == null) throw new ArgumentNullException(StringTable.GetString107());
			ClearPaddedCache();

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				ChannelMapper j = new ChannelMapper();
				j.SetSourceOffset(r);
				j.SetSource(GetPixels());
				j.SetDestOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetIndexMapper(func);
				t.Add(j);
			}
			RunRowTasks(t);
		}

		private ImageSource ForEachRgbPixelCore(Func<int, int, int, (int r, int g, int b)> func0, Func<int, int, int, int, int, (int r, int g, int b)> func1, Func<int, int, int, (float r, float g, float b)> func2) {
			var newImg = CreateBlankFrom(this);
			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				ChannelMapper j = new ChannelMapper();
				j.SetSourceOffset(r);
				j.SetSource(GetPixels());
				j.SetDestOffset(PixelIndex(0, r));
				j.SetDest(newImg.GetPixels());
				j.SetStride(newImg.PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetRgbMapper(func0);
				j.SetContextMapper(func1);
				j.SetFloatMapper(func2);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " "
		public IBitmapImage HistogramStretch() {
			return StretchHistogramByPercent(100);
		}
		/// <summary>
		/// Performs histogram equalization to better take advantage of the full dynamic range of available intensities in the image. Works by creating a new image with a Lookup Table adjusment performed on each channel.
		/// </summary>
		/// <param name="strength">Value between 0 and 100 (inclusive) representing how strongly the equalization is applied.</param>
		public IBitmapImage StretchHistogramByPercent(uint strength) {
			if (strength > 100)
				throw new ArgumentOutOfRangeException(StringTable.GetString110(), StringTable.GetString111());
			ImageSource newImg = CreateBlankFrom(this);
			uint[] histR = new uint[256];
			uint[] histG = new uint[256];
			uint[] histB = new uint[256];

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				RowHistogramTask j = new RowHistogramTask();
				j.SetRgb(true);
				j.SetSource(GetPixels()); //Src
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetRedHistogram(histR);
				j.SetGreenHistogram(histG);
				j.SetBlueHistogram(histB);
				t.Add(j);
			}
			RunRowTasks(t);
			t.Clear();
			uint[] lutHr = new uint[256];
			uint[] lutHg = new uint[256];
			uint[] lutHb = new uint[256];
			// Each channel is equalized from its own histogram, so the balance between channels
			// can change.
			BuildEqualizationLut(lutHr, histR, strength);
			BuildEqualizationLut(lutHg, histG, strength);
			BuildEqualizationLut(lutHb, histB, strength);
			ApplyRgbLut(newImg, lutHr, lutHg, lutHb);
			return newImg;
		}

		/// <summary>
		/// Performs histogram equalization to make better use of the greysale intensity dynamic range by creating a new image with a LookupTable adjustment applied to each channel. Lower strengths can be used to avoid equalizing background noise.
		/// </summary>
		public IBitmapImage HEqualize() {
			return HEqualize(1f);
		}
		/// <summary>
		/// Performs histogram equalization to make better use of the greysale intensity dynamic range by creating a new image with a LookupTable adjustment applied to each channel. Lower strengths can be used to avoid equalizing background noise.
		/// </summary>
		/// <param name="strength">Value between 0.0 and 1.0 (inclusive) representing how strongly the equalization should be applied.</param>
		public IBitmapImage HEqualize(float strength) {
			if (strength < 0 || strength > 1) throw new ArgumentOutOfRangeException(StringTable.GetString106(), StringTable.GetString112());
			ImageSource newImg = CreateBlankFrom(this);
			uint[] hist = new uint[256];

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				RowHistogramTask j = new RowHistogramTask();
				j.SetSource(GetPixels()); //Src
				j.SetSourceOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetIntensityHistogram(hist);
				t.Add(j);
			}
			RunRowTasks(t);
			t.Clear();
			uint[] lutH = new uint[256];
			// The float strength becomes a whole percent by truncation: 0.5 gives 50, 0.999 gives
			// 99.
			BuildEqualizationLut(lutH, hist, (uint)(strength * 100));

			ApplyIntensityLut(newImg, lutH);
			return newImg;
		}
		/// <summary>
		/// n receives the lookup table and o is the histogram. For each level, the cumulative share
		/// of pixels is scaled to 0..255 with rounding, lowered by one, then blended with the
		/// identity by strength percent. Example: at strength 100, with half the pixels at or below
		/// level 64, d = (255·t + t)/(2t) = 128, which becomes 127, so 64 maps to 127. At strength
		/// 50 the same level maps to 64 + 63·50/100 = 95. A histogram with no pixels leaves
		/// totalVal at zero, and the integer division then throws DivideByZeroException.
		/// </summary>
		private static void BuildEqualizationLut(uint[] n, uint[] o, uint strength) {
			uint totalVal = 0;
			for (long i = 0; i < 256; i++) {
				// A uint total is enough because ValidateDimensions caps the pixel count at
				// 32767², about 1.07 billion.
				totalVal += o[i];
			}
			uint halfTotal = totalVal / 2;
			ulong t = 0UL;
			for (uint i = 0; i < 256u; i++) {
				t += o[i];
				uint d = (uint)((255UL * t + halfTotal) / totalVal);
				if (d >= 256) d = 255;

				d = (d > 0 ? d - 1 : 0);
				// d and i are unsigned, so d − i wraps when d < i, but the int cast recovers the
				// signed difference. The long multiply keeps the product from overflowing.
				n[i] = (uint)(i + (int)(d - i) * strength / 100);
			}
		}
		#endregion

		#region " localized histogram equalization "
		/// <summary>
		/// Performs specialised equalization on the image which attempts to correct contrast locally, focusing on individual pixels. Useful for correcting unevenly lit or low-contrast images.
		/// </summary>
		public IBitmapImage HEqualizeLocal() {
			var newImg = CreateBlankFrom(this);
			// Under three rows or columns the zero-filled blank image is returned, not a copy.
			if (Height < 3 || Width < 3) return newImg;

			var buffer = GetPaddedIntensity(out int newStride, 1);
			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				LocalEqualizationFilter j = new LocalEqualizationFilter();
				j.SetInputPixels(GetPixels());
				j.SetInputOffset(PixelIndex(0, r));
				j.SetPixelCount(Width);
				j.SetOutputPixels(newImg.GetPixels());
				j.SetOutputOffset(newImg.PixelIndex(0, r));
				j.SetNeighborhoodPixels(buffer);
				j.SetRowAbove(r * newStride + 1);
				j.SetRowCurrent((r + 1) * newStride + 1);
				j.SetRowBelow((r + 2) * newStride + 1);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " HOG "
		/// <summary>
		/// Calculates a normalized histogram of gradients (HOG) and returns float data as a 1D array, along with row and column counts (corresponding to its 2D equivalent).
		/// </summary>
		public (float[] normalizedHogData, int displayCellRows, int displayCellCols) BuildNormalizedHog() {
			// The default cells are 8 pixels square, and regularization 3 zeroes weak gradients;
			// see BuildHog.
			int blockConst = 8;
			float regularization = 3f;
			CellGrid normalizedData = BuildHog(null, blockConst, regularization);
			normalizedData.GetDimensions(out int displayBlockRows, out int displayBlockCols, out int displayCellRows, out int displayCellCols);
			return (normalizedData.ComputeFloats(), displayCellCols, displayCellRows);
		}
		/// <summary>
		/// Returns the dominant orientations for a Histogram. (Research/Debug purposes)
		/// </summary>
		public ((float orientation, float gradient)[] dominantGradients, int displayCellRows, int displayCellCols) GetHogDominantGradients() {
			int blockConst = 8;
			GridResult cells = BuildHog(null, blockConst, 3f).BuildResult();
			return (cells.Points, cells.GetColumns(), cells.GetRows());
		}
		private CellGrid BuildHog(CellGrid blockArray, int blockConst, float regularization) {
			if (blockConst < 4 || blockConst > 32) throw new ArgumentOutOfRangeException(StringTable.GetString113());
			if (regularization < 0 || regularization > 100) throw new ArgumentOutOfRangeException(StringTable.GetString114());

			int blockColumns, blockRows;
			GridNode[] blocks;
			if (blockArray == null) {
				blockColumns = Width / blockConst;
				blockRows = Height / blockConst;
				blocks = new GridNode[blockColumns * blockRows];
			} else {
				// When a grid is reused, its block size is used, and its dimensions must match
				// this image.
				blockConst = blockArray.GetDepth();
				blockColumns = Width / blockConst;
				blockRows = Height / blockConst;
				blocks = blockArray.GetNodes();

				if (blockColumns != blockArray.GetColumns() || blockRows != blockArray.GetRows())
					throw new InvalidOperationException(StringTable.GetString115());
			}

			// The image must hold at least one whole block.
			if (Width < blockConst || Height < blockConst) throw new InvalidOperationException(StringTable.GetString116());

			byte[] cellMagnitudes = new byte[Width * Height];
			byte[] angles = new byte[Width * Height];
			// The 1×3 kernel is one column by three rows and gives the vertical difference; the
			// 3×1 kernel gives the horizontal one.
			int[] gradientY = FindEdges(EdgeKernelType.Size1x3, new int[] { -1, 0, 1 });
			int[] gradientX = FindEdges(EdgeKernelType.Size3x1, new int[] { -1, 0, 1 });

			var opts = new ParallelOptions();
			opts.MaxDegreeOfParallelism = BatchImagePro.MaxThreads;
			// 360 × 3 / 100 + 0.5 = 11.3, so with the default regularization, magnitudes below 11
			// are zeroed.
			int saturateMag = (int)(360f * regularization / 100f + 0.5f);
			Parallel.For(0, Height, opts, (y) => {
				for (int x = 0; x < Width; x++) {
					int pind = y * Width + x;
					int gx = gradientX[pind];
					int gy = gradientY[pind];
					// 57.29578 is 180/π. Adding 180 to negative angles folds them into 0..180: −30
					// becomes 150, which fits in a byte.
					int atan2Deg = (int)(Math.Atan2(gx, gy) * 57.295780181884766);
					int angle = atan2Deg < 0 ? atan2Deg + 180 : atan2Deg;
					// The 0.70696 factor is about 1/√2, so two gradients of 255 give
					// √(2·255²)·0.707 ≈ 255. Anything larger is clamped to 255.
					int magnitude = (int)(Math.Sqrt(gy * gy + gx * gx) * 0.7069586515426636);
					if (magnitude < saturateMag) magnitude = 0;
					else if (magnitude > 255) magnitude = 255;
					cellMagnitudes[pind] = (byte)magnitude;
					angles[pind] = (byte)angle;
				}
			});

			// Leftover pixels are split evenly so the block grid is centred: width 100 with block
			// 8 gives 12 columns, 4 left over, and an offset of 2.
			int xoffset = Width % blockConst / 2;
			int yoffset = Height % blockConst / 2;

			List<IRunnable> t = new List<IRunnable>(blockColumns);
			// One job per block row; each job owns only its own row of nodes.
			for (int y = 0; y < blockRows; y++) {
				GridNode[] cid = new GridNode[blockColumns];
				for (int x = 0; x < blockColumns; x++) {
					GridNode block;
					if (blockArray == null) {
						block = new GridNode(x, y);
						blocks[blockColumns * y + x] = block;
					} else {
						block = blockArray.GetNodes()[blockColumns * y + x];
					}
					cid[x] = block;
				}
				CellVoteAccumulator a = new CellVoteAccumulator();
				a.Cells(cid);
				a.Values(angles);
				a.Weights(cellMagnitudes);
				a.BlockSize(blockConst);
				a.Stride(Width);
				// Offset is the top-left pixel of block row y, counted from the top.
				a.Offset(xoffset + (yoffset + y * blockConst) * Width);
				t.Add(a);
			}
			RunRowTasks(t);
			if (blockArray == null) blockArray = new CellGrid(blockColumns, blockRows, blockConst, blocks);
			return blockArray;
		}
		#endregion
		#endregion
		#region " Logical "

		#region " And, Xor, Difference "
		/// <summary>
		/// Creates a new image with the resulting logical AND of the two bitmaps.
		/// </summary>
		/// <param name="boolMask">Must be of same dimensions and colour depth as original, greyscale</param>
		public IBitmapImage LogicalAnd(IBitmapImage boolMask) {
			if (boolMask == null) throw new ArgumentNullException(StringTable.GetString117());
			ImageSource other = boolMask as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString118());
			if (Width != other.Width || Height != other.Height) throw new ArgumentException(StringTable.GetString093(), StringTable.GetString117());

			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				MaskedBlend j = new MaskedBlend();
				j.SourcePixels = GetPixels();
				j.MaskPixels = other.GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.DestOffset = newImg.PixelIndex(0, i);
				j.SourceOffset = PixelIndex(0, i);
				j.MaskOffset = other.PixelIndex(0, i);
				j.PixelCount = Width;
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}
		/// <summary>
		/// Logical XOR of each pixel in both images.
		/// </summary>
		/// <param name="boolMask">image combined with this image</param>
		public IBitmapImage LogicalXor(IBitmapImage boolMask) {
			if (boolMask == null) throw new ArgumentNullException(StringTable.GetString117());
			ImageSource other = boolMask as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString118());
			if (Width != other.Width || Height != other.Height) throw new ArgumentException(StringTable.GetString093(), StringTable.GetString117());

			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				InvertedMaskedBlend j = new InvertedMaskedBlend();
				j.SourcePixels = GetPixels();
				j.MaskPixels = other.GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.DestOffset = newImg.PixelIndex(0, i);
				j.SourceOffset = PixelIndex(0, i);
				j.MaskOffset = other.PixelIndex(0, i);
				j.PixelCount = Width;
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}
		/// <summary>
		/// Creates a new image, performing a logical operation using the two images, only adding matching values.
		/// Defaults to 95% (.95f) accuracy. Only indentical images should rely on 100% accuracy.
		/// </summary>
		public IBitmapImage LogicalDifference(IBitmapImage diffImage) {
			return LogicalDifference(diffImage, .95f, 0);
		}
		/// <summary>
		/// Creates a new image, performing a logical operation using the two images, only adding matching values.
		/// </summary>
		/// <param name="matchAccuracy">Value between 0.0 and 1.0, representing the weighted allowance in difference as a percentage of the total possible difference.</param>
		/// <param name="intersectColour">Colour to set pixels to where intersections ocur</param>
		public IBitmapImage LogicalDifference(IBitmapImage diffImage, float matchAccuracy, int intersectColour) {
			if (diffImage == null) throw new ArgumentNullException(StringTable.GetString095());
			ImageSource other = diffImage as ImageSource;
			if (other == null) throw new NotSupportedException(StringTable.GetString096());
			if (Width != other.Width || Height != other.Height) throw new InvalidOperationException(StringTable.GetString119());
			if (matchAccuracy < 0f || matchAccuracy > 1f) throw new ArgumentOutOfRangeException(StringTable.GetString120());
			// Only 24-bit colours are allowed.
			if (intersectColour < 0 || intersectColour > 16777215) throw new ArgumentOutOfRangeException(StringTable.GetString121(), StringTable.GetString122());

			ImageSource newImg = CreateBlankFrom(this);
			// An accuracy of 0.95 gives 12.75 + 0.5, so 13; an accuracy of 1.0 gives 0, an exact
			// match.
			int diffR = (int)((1f - matchAccuracy) * 255f + 0.5f);

			List<IRunnable> l = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				ColorKeyer j = new ColorKeyer();
				j.SourcePixels = GetPixels();
				j.MaskPixels = other.GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.SourceOffset = PixelIndex(0, i);
				j.MaskOffset = other.PixelIndex(0, i);
				j.DestOffset = newImg.PixelIndex(0, i);
				j.PixelCount = Width;
				j.Threshold = diffR;
				j.FillColor = intersectColour;
				l.Add(j);
			}
			RunRowTasks(l);
			return newImg;
		}
		#endregion

		#region " Dilate, Erode "
		/// <summary>
		/// Expands the area of each distinct region (blob) in the image one pixel in all directions.
		/// </summary>
		public IBitmapImage Dilate() {
			return Dilate(MorphologyKernelType.Size3x3, new int[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 });
		}
		/// <summary>
		/// Expands (or "bloats") the image using the provided kernel.
		/// </summary>
		public IBitmapImage Dilate(MorphologyKernelType kernelType, int[] kernel) {
			if (kernel == null) throw new ArgumentNullException(StringTable.GetString104());
			// Size1x3 is one column by three rows and Size3x1 is three columns by one row.
			int kernelX = (int)kernelType, kernelY = kernelX;
			if (kernelType == MorphologyKernelType.Size1x3) {
				kernelX = 1;
				kernelY = 3;
			} else if (kernelType == MorphologyKernelType.Size3x1) {
				kernelX = 3;
				kernelY = 1;
			}
			if (kernel.Length != kernelX * kernelY) throw new ArgumentException(StringTable.GetString105(), StringTable.GetString104());
			ValidateKernel(kernel, 0, 255, StringTable.GetString104());

			// Padding 0 gives a plain intensity copy with stride equal to Width.
			var buffer = GetPaddedIntensity(out int newStride, 0);
			List<IRunnable> threadJobList = new List<IRunnable>(Height);
			ImageSource newImg = CreateBlankFrom(this);
			// Filled within the loop, before RunRowTasks starts any job.
			int[] indices = new int[Height];
			for (int r = 0; r < Height; r++) {
				indices[r] = PixelIndex(0, r);
				RowDilateTask j = new RowDilateTask();
				j.SetSourcePixels(GetPixels()); //Src
				j.SetInput(this);
				j.SetIntensities(buffer);
				j.SetStride(newStride);
				j.SetWidth(Width);
				j.SetCenterY(r);
				j.SetRowOffsets(indices);
				j.SetHeight(Height);
				j.SetOutputPixels(newImg.GetPixels());
				j.SetOutputOffset(newImg.PixelIndex(0, r));
				j.SetMask(kernel);
				j.SetMaskWidth(kernelX);
				j.SetMaskHeight(kernelY);
				threadJobList.Add(j);
			}
			RunRowTasks(threadJobList);
			return newImg;
		}

		/// <summary>
		/// Shrinks the borders of the image using the 3x3 kernel.
		/// </summary>
		public IBitmapImage Erode() {
			return Erode(MorphologyKernelType.Size3x3, new int[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 });
		}

		/// <summary>
		/// Shrinks the borders of the image using the available kernel sizes.
		/// </summary>
		public IBitmapImage Erode(MorphologyKernelType kernelType, int[] kernel) {
			if (kernel == null) throw new ArgumentNullException(StringTable.GetString104());
			int kernelX = (int)kernelType, kernelY = kernelX;
			if (kernelType == MorphologyKernelType.Size1x3) {
				kernelX = 1;
				kernelY = 3;
			} else if (kernelType == MorphologyKernelType.Size3x1) {
				kernelX = 3;
				kernelY = 1;
			}
			if (kernel.Length != kernelX * kernelY) throw new ArgumentException(StringTable.GetString105(), StringTable.GetString104());
			ValidateKernel(kernel, 0, 255, StringTable.GetString104());

			var buffer = GetPaddedIntensity(out int newStride, 0);
			List<IRunnable> threadJobList = new List<IRunnable>(Height);
			ImageSource newImg = CreateBlankFrom(this);
			int[] indices = new int[Height];
			for (int r = 0; r < Height; r++) {
				indices[r] = PixelIndex(0, r);
				MaskedNearestFill j = new MaskedNearestFill();
				j.SetSourcePixels(GetPixels()); //Src
				j.SetInput(this);
				j.SetIntensities(buffer);
				j.SetStride(newStride);
				j.SetWidth(Width);
				j.SetCenterY(r);
				j.SetRowOffsets(indices);
				j.SetHeight(Height);
				j.SetOutputPixels(newImg.GetPixels());
				j.SetOutputOffset(newImg.PixelIndex(0, r));
				j.SetMask(kernel);
				j.SetMaskWidth(kernelX);
				j.SetMaskHeight(kernelY);
				threadJobList.Add(j);
			}
			RunRowTasks(threadJobList);
			return newImg;
		}
		#endregion

		#endregion
		public void Paste(IBitmapImage pasteSourceImg, int destX, int destY) { Paste(pasteSourceImg, destX, destY, 1.0f, false); }
		public void Paste(IBitmapImage pasteSourceImg, int destX, int destY, float opacity, bool blackIsTransparent) {
			PasteCore(pasteSourceImg, 0, 0, pasteSourceImg.Width, pasteSourceImg.Height, destX, destY, opacity, blackIsTransparent, 0, 1f);
		}

		public void Paste(IBitmapImage pasteSourceImg, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, float opacity) {
			PasteCore(pasteSourceImg, sourceX, sourceY, sourceWidth, sourceHeight, destX, destY, opacity, false, 0, 1f);
		}
		public void Paste(IBitmapImage pasteSourceImg, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, float opacity, int transparentColour, float matchAccuracy) {
			PasteCore(pasteSourceImg, sourceX, sourceY, sourceWidth, sourceHeight, destX, destY, opacity, true, transparentColour, matchAccuracy);
		}

		private void PasteCore(IBitmapImage pasteSourceImg, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int destX, int destY, float opacity, bool blackIsTransparent, int transparentColour, float matchAccuracy) {
			//Ensure the accuracy and opacity values are valid, and make sure the values for the overlap region are also valid
			if (pasteSourceImg == null) throw new ArgumentNullException(StringTable.GetString123());
			if (!(pasteSourceImg is ImageSource pastePix)) throw new NotSupportedException(StringTable.GetString124());
			if (opacity < 0f || opacity > 1f) throw new ArgumentOutOfRangeException(StringTable.GetString125());
			// Opacity is scaled to AlphaCompositor's 0..256, where 256 copies the source: 0.5 gives 128.
			var intensityForOpacity = (int)(opacity * 256 + 0.5);
			if (sourceX >= pastePix.Width || sourceX + sourceWidth < 0) throw new ArgumentOutOfRangeException(StringTable.GetString126());
			if (sourceY >= pastePix.Height || sourceY + sourceHeight < 0) throw new ArgumentOutOfRangeException(StringTable.GetString127());
			if (matchAccuracy < 0f || matchAccuracy > 1f) throw new ArgumentOutOfRangeException(StringTable.GetString120());

			//Reduce values based on negatives
			if (sourceX + sourceWidth >= pastePix.Width) sourceWidth = pastePix.Width - sourceX;
			// A negative start shortens the width by the overhang, then the start is clamped to 0:
			// sourceX −5 with width 20 gives width 15 from column 0.
			if (sourceX < 0) sourceWidth = sourceX + sourceWidth;
			if (sourceY + sourceHeight >= pastePix.Height) sourceHeight = pastePix.Height - sourceY;
			if (sourceY < 0) sourceHeight = sourceY + sourceHeight;
			sourceX = MathUtil.Clamp(sourceX, 0, pastePix.Width);
			sourceY = MathUtil.Clamp(sourceY, 0, pastePix.Height);

			if (destX >= Width || destX + sourceWidth < 0) throw new ArgumentOutOfRangeException(StringTable.GetString128());
			if (destY >= Height || destY + sourceHeight < 0) throw new ArgumentOutOfRangeException(StringTable.GetString129());

			// The destination is clipped the same way: destX 90 with width 20 in a 100-wide image
			// leaves width 10. A negative start also moves the source start past the overhang.
			if (destX + sourceWidth >= Width) sourceWidth = Width - destX;
			if (destX < 0) { sourceWidth = destX + sourceWidth; sourceX -= destX; }
			if (destY + sourceHeight >= Height) sourceHeight = Height - destY;
			if (destY < 0) { sourceHeight = destY + sourceHeight; sourceY -= destY; }
			destX = MathUtil.Clamp(destX, 0, Width);
			destY = MathUtil.Clamp(destY, 0, Height);

			// This image is written below, so the padded cache has to go.
			ClearPaddedCache();

			// The tolerance factors are 1/(2 − a) and 2 − a. An accuracy of 1 gives 1 and 1, an
			// exact colour; 0 gives 0.5 and 2. Example: colour (100, 50, 0) at accuracy 0.5 gives
			// a lower colour of (67, 33, 0) and an upper colour of (150, 75, 0).
			float accuracyAffect = 1f / (2f - matchAccuracy);
			float erodeAccuracyAffect = 2f - matchAccuracy;

			// transparentColour is read as 0xRRGGBB, with red taken from bits 16–23.
			int transparentR = (transparentColour & 0xff0000) >> 16;
			int transparentG = (transparentColour & 0xff00) >> 8;
			int transparentB = transparentColour & 0xff;

			var transparent = ScaleColour((transparentR, transparentG, transparentB), accuracyAffect);
			var transparent2 = ScaleColour((transparentR, transparentG, transparentB), erodeAccuracyAffect);

			List<IRunnable> t = new List<IRunnable>(sourceHeight);
			for (int n = 0; n < sourceHeight; n++) {
				AlphaCompositor j = new AlphaCompositor();
				j.SourcePixels = pastePix.GetPixels();
				j.DestPixels = GetPixels();
				// Each job blends source row n + sourceY into destination row n + destY.
				j.SourceOffset = pastePix.PixelIndex(sourceX, n + sourceY);
				j.DestOffset = PixelIndex(destX, n + destY);
				j.PixelCount = sourceWidth;
				j.Alpha = intensityForOpacity;
				j.UseBounds = blackIsTransparent;
				j.Channel3Min = transparent.r;
				j.Channel2Min = transparent.g;
				j.Channel1Min = transparent.b;
				j.Channel3Max = transparent2.r;
				j.Channel2Max = transparent2.g;
				j.Channel1Max = transparent2.b;
				t.Add(j);
			}
			RunRowTasks(t);
		}
		#region " Simple Manipulations: Copy, Crop, Rotate, Scale, Skew "
		/// <summary>
		/// Create a copy of this image.
		/// </summary>
		public IBitmapImage Copy() {
			IBitmapImage ci = Crop(0, 0, Width, Height);
			if (MetaData != null) ci.MetaData = new Dictionary<int, ImgPropertyItem>(MetaData); //keep old metadata
			return ci;
		}
		public IBitmapImage Crop(int startX, int startY, int width, int height) {
			if (startX < 0 || startX >= Width) throw new ArgumentOutOfRangeException(StringTable.GetString068());
			if (startY < 0 || startY >= Height) throw new ArgumentOutOfRangeException(StringTable.GetString069());
			if (startX + width > Width) throw new ArgumentOutOfRangeException(StringTable.GetString079());
			if (startY + height > Height) throw new ArgumentOutOfRangeException(StringTable.GetString080());

			// The new image keeps the row order and Dpi. The constructor rejects negative sizes;
			// zero is allowed.
			ImageSource newImg = new ImageSource(width, height, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(height);
			for (int r = 0; r < height; r++) {
				RowCropTask j = new RowCropTask();
				j.SetSource(GetPixels());
				j.SetDest(newImg.GetPixels());
				j.SetSourceOffset(PixelIndex(startX, r + startY));
				j.SetDestOffset(newImg.PixelIndex(0, r));
				j.SetPixelCount(width);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}

		public IImageStatistics GetHistograms(ColourChannel colourChannel) {
			return GetHistograms(colourChannel, 0, 0, Width, Height);
		}
		public IImageStatistics GetHistograms(ColourChannel colourChannel, int startX, int startY, int width, int height) {
			if (startX < 0 || startX >= Width) throw new ArgumentOutOfRangeException(StringTable.GetString068());
			if (startY < 0 || startY >= Height) throw new ArgumentOutOfRangeException(StringTable.GetString069());
			if (startX + width > Width) throw new ArgumentOutOfRangeException(StringTable.GetString079());
			if (startY + height > Height) throw new ArgumentOutOfRangeException(StringTable.GetString080());

			var stats = new ImageStatistics();
			List<IRunnable> t = new List<IRunnable>(height * 2);
			// Colour and intensity jobs go into the same batch, each writing to its own arrays.
			if (colourChannel == ColourChannel.RGB || colourChannel == ColourChannel.IntensityAndRGB) {
				for (int r = 0; r < height; r++) {
					RowHistogramTask j = new RowHistogramTask();
					j.SetRgb(true);
					j.SetSource(GetPixels());
					j.SetSourceOffset(PixelIndex(startX, r + startY));
					j.SetPixelCount(width);
					j.SetRedHistogram(stats.HistogramR.Data);
					j.SetGreenHistogram(stats.HistogramG.Data);
					j.SetBlueHistogram(stats.HistogramB.Data);
					t.Add(j);
				}
			}
			if (colourChannel == ColourChannel.Intensity || colourChannel == ColourChannel.IntensityAndRGB) {
				for (int r = 0; r < height; r++) {
					RowHistogramTask j = new RowHistogramTask();
					j.SetSource(GetPixels());
					j.SetSourceOffset(PixelIndex(startX, r + startY));
					j.SetPixelCount(width);
					j.SetIntensityHistogram(stats.HistogramI.Data);
					t.Add(j);
				}
			}
			RunRowTasks(t);
			return stats;
		}
		public double FindDeSkewAngle() {
			return FindDeSkewAngle(Dpi);
		}
		/// <summary>
		/// Uses the image DPI to reduce noise and estimate the angle the image is skewed by, aided by morphological functions.
		/// </summary>
		/// <param name="dpi">Image dots per inch</param>
		/// <returns>The angle that the image needs to be adjusted to in order to de-skew the image</returns>
		public double FindDeSkewAngle(int dpi) {
			if (dpi < 50 || dpi > 1200) throw new ArgumentOutOfRangeException(StringTable.GetString130());

			// The scale is 200/dpi × 0.2: 200 dpi gives 0.2, 300 dpi gives 0.133 and 1200 dpi
			// gives 0.033.
			var tempImg = (ImageSource)Resize(200f / dpi * .2f, ResizeInterpolation.BoxSample);
			var excessBlobBitmap = BlobLogoTransform(tempImg);
			int mean1 = excessBlobBitmap.GetHorizontalMean();

			// The same transform is run on a copy turned by 90°, so the two orientations can be
			// compared.
			var excessBlobBitmap2 = BlobLogoTransform(tempImg.RotateRight90());
			int mean2 = excessBlobBitmap2.GetHorizontalMean();

			var fullCount = (mean2 + mean1) / 2;

			// Measurement goes ahead only when the two means differ by more than 20% of their
			// average: 40 and 52 give 1200/46 = 26. Otherwise the result is 0. The fullCount > 0
			// test keeps the division from dividing by zero.
			if (fullCount > 0 && Math.Abs((mean2 - mean1) * 100) / fullCount > 20) {
				if (mean2 > mean1) {
					excessBlobBitmap = excessBlobBitmap2;
				}

				byte[] fullBuffer = excessBlobBitmap.GetPaddedIntensity(out int stride);

				// 42 buckets, so bucket 21 is the centre.
				const int featCount = 42;
				var buckets = new uint[featCount];

				List<IRunnable> t = new List<IRunnable>(excessBlobBitmap.Height);
				for (int i = 0; i < excessBlobBitmap.Height; i++) {
					RowProjectionTask j = new RowProjectionTask();
					j.SetRow(i); //Row
					j.SetBuffer(fullBuffer); //Buffer
					j.SetStride(stride); //Stride
					j.SetWidth(excessBlobBitmap.Width);
					j.SetHeight(excessBlobBitmap.Height);
					j.SetBuckets(buckets); //Histogram buckets
					t.Add(j);
				}
				RunRowTasks(t);

				//When we have all histogram data, find the first peak: a crude approximation for the skewed angle
				uint maxBucket = 0;
				int lastMaxBucket = 0;
				for (int i = 0; i < buckets.Length; i++) {
					// Only buckets holding more than 20 count. The strict comparison keeps the
					// first of two equal peaks.
					if (buckets[i] > 20 && buckets[i] > maxBucket) {
						maxBucket = buckets[i];
						lastMaxBucket = i;
					}
				}

				// A peak in the outer two buckets at either end gives 0. Otherwise the result is
				// (bucket − 21)/3: bucket 27 gives 2.0 and bucket 15 gives −2.0.
				return (lastMaxBucket <= 1 || lastMaxBucket >= buckets.Length - 2) ? 0d : (lastMaxBucket - (double)(buckets.Length / 2)) / 3d;
			}
			return 0d;

		}
		/// <summary>
		/// Returns an image based upon the blob logo transform algorithm.
		/// </summary>
		private static ImageSource BlobLogoTransform(IBitmapImage img) {
			//Preliminary erode: Trying to restore a little closer to the input so erode and then dialate
			var horizontalErosionSize = new int[] { 1, 1, 1 };
			// The order is three horizontal erosions, one vertical dilation, Laplacian edges, a
			// 30% binary threshold and a last horizontal erosion; each step returns a new image.
			img = img.Erode(MorphologyKernelType.Size3x1, horizontalErosionSize);
			img = img.Erode(MorphologyKernelType.Size3x1, horizontalErosionSize);
			img = img.Erode(MorphologyKernelType.Size3x1, horizontalErosionSize);
			img = img.Dilate(MorphologyKernelType.Size1x3, new int[] { 1, 1, 1 });
			img = img.FindEdgesLaplacian();
			img = img.ThresholdBinary(30f);
			img = img.Erode(MorphologyKernelType.Size3x1, horizontalErosionSize);
			return (ImageSource)img;
		}
		/// <summary>
		/// Sums the pixel intensities of each column and returns the intensity-weighted mean column, used by the deskew algorithm.
		/// </summary>
		private int GetHorizontalMean() {
			int[] hist = new int[Width + 1];
			List<IRunnable> t = new List<IRunnable>(Height);
			for (int r = 0; r < Height; r++) {
				RunLengthHistogram j = new RunLengthHistogram();
				j.SetInputOffset(PixelIndex(0, r));
				j.SetInputPixels(GetPixels());
				j.SetPixelCount(Width);
				j.SetHistogram(hist);
				t.Add(j);
			}
			RunRowTasks(t);
			var buckets = hist;
			int bigsum = 0;
			int sum = 0;
			for (int i = 0; i < buckets.Length; i++) {
				bigsum += buckets[i] * i;
				sum += buckets[i];
			}
			int mean = 0;
			// An image with no intensity returns 0 instead of dividing by zero; otherwise the mean
			// is an integer division.
			if (sum > 0) mean = bigsum / sum;
			return mean;
		}
		#endregion
		public (int x, int y, int width, int height) GetBlocksRegion(int blockSize) {
			// The same centring as BuildHog: width 100 with block size 8 gives x 2 and width 96.
			int blocksNorm = Width / blockSize;
			int rowsNorm = Height / blockSize;
			int xOffset = (Width % blockSize) / 2;
			int yOffset = (Height % blockSize) / 2;
			return (xOffset, yOffset, blocksNorm * blockSize, rowsNorm * blockSize);
		}
		public byte[] CreateEuclideanDistanceMap(int radius) {
			// A radius of 4..16 gives a matrix 9 to 33 pixels wide.
			if (radius < 4 || radius > 16) throw new ArgumentOutOfRangeException(StringTable.GetString131());
			BuildRadiusMatrix(radius, out int matrixWidth, out int[] radii);

			var buffer = GetPaddedIntensity(out int newStride, 0);
			byte[] distMapBytes = new byte[Width * Height];

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				RowDistanceTask e = new RowDistanceTask();
				e.SetIntensities(buffer);
				e.SetStride(newStride);
				e.SetHeight(Height);
				e.SetWidth(Width);
				e.SetRow(i);
				e.SetOutput(distMapBytes);
				e.SetOutputOffset(i * Width);
				e.SetRadii(radii);
				e.SetMatrixWidth(matrixWidth);
				t.Add(e);
			}
			RunRowTasks(t);
			return distMapBytes;
		}
		public IBitmapImage CreateEuclideanDistanceMapImage(int radius) {
			if (radius < 4 || radius > 16) throw new ArgumentOutOfRangeException(StringTable.GetString131());
			BuildRadiusMatrix(radius, out int matrixWidth, out int[] radii);

			var buffer = GetPaddedIntensity(out int newStride, 0);
			var img = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				RowDistanceTask e = new RowDistanceTask();
				e.SetAsImage(true);
				e.SetImagePixels(img.GetPixels());
				e.SetImageOffset(img.PixelIndex(0, i));
				e.SetIntensities(buffer);
				e.SetStride(newStride);
				e.SetHeight(Height);
				e.SetWidth(Width);
				e.SetRow(i);
				e.SetRadii(radii);
				e.SetMatrixWidth(matrixWidth);
				t.Add(e);
			}
			RunRowTasks(t);
			return img;
		}
		private static void BuildRadiusMatrix(int radius, out int radiusMatrixWidth, out int[] radii) {
			// Distances are stored × 1000 and rounded: offset (1, 1) gives 1414 and (3, 4) gives
			// 5000.
			radiusMatrixWidth = radius * 2 + 1;
			int matrixMid = radiusMatrixWidth / 2;
			radii = new int[radiusMatrixWidth * radiusMatrixWidth];
			for (int x = 0; x < radiusMatrixWidth; x++) {
				for (int y = 0; y < radiusMatrixWidth; y++) {
					int dx = x - matrixMid;
					int dy = y - matrixMid;
					radii[y * radiusMatrixWidth + x] = (int)(Math.Sqrt(dx * dx + dy * dy) * 1000 + 0.5);
				}
			}
		}
		/// <summary>
		/// Converts the greyscale image to a 2-colour black and white image based on the provided pixel intensity threshold percentage.
		/// </summary>
		public IBitmapImage ThresholdFloor(float thresholdPc) {
			if (thresholdPc > 100f || thresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString132());

			return Threshold(thresholdPc, 0f, 100f, 100f);
		}

		public IBitmapImage ThresholdCeiling(float thresholdPc) {
			//Represents lower threshold - everything lighter than this threshold gets passed
			if (thresholdPc > 100f || thresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString132());

			return Threshold(0f, 0f, thresholdPc, 100f);
		}
		/// <summary>
		/// Converts the greyscale image to a 2-colour black and white image based on the provided pixel intensity threshold percentage.
		/// </summary>
		/// <param name="thresholdPc">A value between 0 and 100 representing the percentage of the brightest intensity level that a pixel must reach to turn white.</param>
		public IBitmapImage ThresholdBinary(float thresholdPc) {
			if (thresholdPc > 100f || thresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString132());

			return Threshold(thresholdPc, 0f, thresholdPc, 100f);
		}
		public IBitmapImage ThresholdBinary(float thresholdPc, bool toInverse) {
			if (thresholdPc > 100f || thresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString132());
			return !toInverse ? ThresholdBinary(thresholdPc) : Threshold(thresholdPc, 100f, thresholdPc, 0f);
		}

		public IBitmapImage Threshold(float lowerThresholdPc, float lowerThresholdPassPc, float upperThresholdPc, float upperThresholdPassPc) {
			if (upperThresholdPc > 100f || upperThresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString133());
			if (lowerThresholdPc > 100f || lowerThresholdPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString134());
			if (upperThresholdPassPc > 100f || upperThresholdPassPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString135());
			if (lowerThresholdPassPc > 100f || lowerThresholdPassPc < 0) throw new ArgumentOutOfRangeException(StringTable.GetString136());
			// The lower threshold must not exceed the upper one.
			if (lowerThresholdPc > upperThresholdPc) throw new ArgumentException(StringTable.GetString137());

			// The cast happens before the integer division, so 50% gives 12750/100 = 127 and 100%
			// gives 255.
			uint threshold = (uint)(255f * upperThresholdPc) / 100;
			uint threshold2 = (uint)(255f * lowerThresholdPc) / 100;

			uint upperThresholdModifier = (uint)(255f * upperThresholdPassPc) / 100;
			uint lowerThresholdModifier = (uint)(255f * lowerThresholdPassPc) / 100;

			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(Height);
			for (int i = 0; i < Height; i++) {
				ThresholdEffect j = new ThresholdEffect();
				j.SetSource(GetPixels());
				j.SetDest(newImg.GetPixels());
				j.SetSourceOffset(PixelIndex(0, i));
				j.SetDestOffset(newImg.PixelIndex(0, i));
				j.SetPixelCount(Width);
				j.SetHighThreshold(threshold);
				j.SetLowThreshold(threshold2);
				j.SetHighValue(upperThresholdModifier);
				j.SetLowValue(lowerThresholdModifier);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}

		/// <summary>
		/// Changes the colour of each pixel replacing the closest match colour from a list of colours.
		/// <para>Restriction: The colours list cannot contain more than 32 colours.</para>
		/// </summary>
		/// <param name="colours"></param>
		/// <returns></returns>
		public IBitmapImage ThresholdColour(int[] colours) {
			// Between 2 and 32 colours. These int colours are 0xRRGGBB, as ColourCodeAt gives them.
			if (colours.Length < 2 || colours.Length > 32) throw new ArgumentException(StringTable.GetString138());

			var clrList = new (int red, int green, int blue)[colours.Length];
			for (int i = 0; i < colours.Length; i++) {
				clrList[i].red = (colours[i] & 0xff0000) >> 16;
				clrList[i].green = (colours[i] & 0xff00) >> 8;
				clrList[i].blue = colours[i] & 0xff;
			}
			return ThresholdColour(clrList);
		}
		/// <summary>
		/// Changes the colour of each pixel replacing the closest match colour from a list of colours.
		/// <para>Restriction: The colours list cannot contain more than 32 colours.</para>
		/// </summary>
		/// <param name="rgbcols"></param>
		/// <returns></returns>
		public IBitmapImage ThresholdColour((int r, int g, int b)[] rgbcols) {
			if (rgbcols.Length < 2 || rgbcols.Length > 32) throw new ArgumentException(StringTable.GetString139());

			return ForEachRgbPixel((r, g, b) => {
				// Picks the closest palette colour. The strict comparison keeps the earliest entry
				// on a tie.
				var minVal = rgbcols[0];
				var minDifference = float.MaxValue;
				for (int i = 0; i < rgbcols.Length; i++) {
					var difference = ColourDistance(r, g, b, rgbcols[i].r, rgbcols[i].g, rgbcols[i].b);
					if (difference < minDifference) {
						minDifference = difference;
						minVal = rgbcols[i];
					}
				}
				return minVal;
			});
		}

		/// <summary>
		/// Changes the colour of each pixel replacing the closest match colour from a list of colours if the match falls within the matchAccuracy range; pixels that are above matchAccuracy are assigned the defaultColour.
		/// <para>Restriction: The colours list cannot contain more than 31 colours.</para>
		/// </summary>
		/// <param name="rgbcols"></param>
		/// <returns></returns>
		public IBitmapImage ThresholdColour((int r, int g, int b)[] rgbcols, float matchAccuracy, (int r, int g, int b) defaultColour) {
			// Between 1 and 31 colours.
			if (rgbcols.Length < 1 || rgbcols.Length > 31) throw new ArgumentException(StringTable.GetString139());

			if (matchAccuracy < 0 || matchAccuracy > 1) throw new ArgumentOutOfRangeException(StringTable.GetString120());
			float accuracyAffect = 1f / (2f - matchAccuracy);
			float erodeAccuracyAffect = 2f - matchAccuracy;

			int[] intensities = new int[rgbcols.Length];
			for (int i = 0; i < intensities.Length; i++) {
				// Uses the same intensity weights as IntensityAt.
				intensities[i] = (7 * rgbcols[i].b + 38 * rgbcols[i].g + 19 * rgbcols[i].r + 32) >> 6;
			}
			return ForEachRgbPixel((r, g, b) => {
				int bestFit = -1;

				(int r, int g, int b) current = ScaleColour((r, g, b), accuracyAffect);
				(int r, int g, int b) current2 = ScaleColour((r, g, b), erodeAccuracyAffect);

				int intensityPx = (7 * b + 38 * g + 19 * r + 32) >> 6;
				for (int i = 0; i < rgbcols.Length; i++) {
					float difference = ColourDistance(r, g, b, rgbcols[i].r, rgbcols[i].g, rgbcols[i].b);
					float outContract = ColourDistance(r, g, b, current.r, current.g, current.b);
					float outExpand = ColourDistance(r, g, b, current2.r, current2.g, current2.b);

					// Each colour is tested on its own, and bestFit keeps the last index that
					// passes, not the closest one. Pixels at least as bright as the palette colour
					// are judged with the expanded tolerance, darker ones with the contracted
					// tolerance.
					if (intensityPx >= intensities[i] && difference <= outExpand || intensityPx <= intensities[i] && difference <= outContract) bestFit = i;
				}

				if (bestFit == -1) return defaultColour;
				return rgbcols[bestFit];
			});
		}
		/// <summary>
		/// Changes the colour of each pixel replacing the closest match colour from a list of colours if the match falls within the matchAccuracy range; pixels that are above matchAccuracy are assigned the defaultColour.
		/// <para>Restriction: The colours list cannot contain more than 31 colours.</para>
		/// </summary>
		/// <param name="colours"></param>
		/// <returns></returns>
		public IBitmapImage ThresholdColour(int[] colours, float matchAccuracy, int defaultColour) {
			var rgbcols = new (int r, int g, int b)[colours.Length];
			for (int i = 0; i < colours.Length; i++) {
				rgbcols[i].r = (colours[i] & 0xff0000) >> 16;
				rgbcols[i].g = (colours[i] & 0xff00) >> 8;
				rgbcols[i].b = colours[i] & 0xff;
			}
			var defaultColourRgb = ((defaultColour & 0xff0000) >> 16, (defaultColour & 0xff00) >> 8, defaultColour & 0xff);
			return ThresholdColour(rgbcols, matchAccuracy, defaultColourRgb);
		}

		//Defaults to a prebuilt list of 20 colours
		public IBitmapImage ThresholdColour() {
			var colours = new int[]{
				0x000000, 0x7f7f7f, 0x880015, 0xed1c24, 0xff7f27, 0xfff200, 0x22b14c, 0x00a2e8, 0x3f48cc, 0xa349a4,
				0xffffff, 0xc3c3c3, 0xb97a57, 0xb97a57, 0xffc90e, 0xefe4b0, 0xb5e61d, 0x99d9ea, 0x7092be, 0xc8bfe7
			};
			return ThresholdColour(colours);
		}

		#region " Convert / ForEachPixel Threadjob arrangement function replicators"
		internal ImageSource RotateRight90() {
			// Width and height swap; row order and Dpi are kept.
			ImageSource newImg = new ImageSource(Height, Width, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			for (int i = 0; i < newImg.Height; i++) {
				RowExtractor j = new RowExtractor();
				j.DestPixels = newImg.GetPixels();
				j.DestOffset = newImg.PixelIndex(0, i);
				j.PixelCount = newImg.Width;
				j.RowIndex = i;
				j.Source = this;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		internal ImageSource Rotate180() {
			ImageSource newImg = new ImageSource(Width, Height, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			for (int i = 0; i < newImg.Height; i++) {
				HorizontalFlipper j = new HorizontalFlipper();
				j.SourcePixels = GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.SourceOffset = PixelIndex(0, i);
				// Each row is reversed into the mirrored row position.
				j.DestOffset = newImg.PixelIndex(0, newImg.Height - 1 - i);
				j.PixelCount = Width;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		internal ImageSource RotateLeft90() {
			ImageSource newImg = new ImageSource(Height, Width, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			for (int i = 0; i < newImg.Height; i++) {
				ColumnExtractor j = new ColumnExtractor();
				j.DestPixels = newImg.GetPixels();
				j.DestOffset = newImg.PixelIndex(0, i);
				j.PixelCount = newImg.Width;
				j.ColumnIndex = i;
				j.Source = this;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		public IBitmapImage Reflect(Axis axis) {
			if (axis == Axis.Vertical) return ReflectVertical();
			else if (axis == Axis.Horizontal) return ReflectHorizontal();
			throw new ArgumentOutOfRangeException(StringTable.GetString140());
		}

		private IBitmapImage ReflectHorizontal() {
			ImageSource newImg = new ImageSource(Width, Height, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			for (int i = 0; i < newImg.Height; i++) {
				PixelCopyFilter j = new PixelCopyFilter();
				j.SetInputPixels(GetPixels());
				j.SetOutputPixels(newImg.GetPixels());
				j.SetInputOffset(PixelIndex(0, i));
				// Row i goes to row Height − 1 − i.
				j.SetOutputOffset(newImg.PixelIndex(0, newImg.Height - 1 - i));
				j.SetPixelCount(Width);
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}

		private IBitmapImage ReflectVertical() {
			ImageSource newImg = new ImageSource(Width, Height, IsTopDown, Dpi);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			for (int i = 0; i < newImg.Height; i++) {
				ReverseFilter j = new ReverseFilter();
				j.SourcePixels = GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.SourceOffset = PixelIndex(0, i);
				j.DestOffset = newImg.PixelIndex(0, i);
				j.PixelCount = Width;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " Distortion & Perspective "

		#region " Resize "

		/// <summary>
		/// Resize the bitmap with the specified resize interpolation
		/// </summary>
		/// <param name="scaleFactor" >the scale factor</param>
		/// <param name="interpolation" >the interpolation to use</param>
		public IBitmapImage Resize(float scaleFactor, ResizeInterpolation interpolation) {
			// Sizes are truncated: 1001 × 0.2 gives 200.
			return Resize((int)(Width * scaleFactor), (int)(Height * scaleFactor), interpolation);
		}
		/// <summary>
		/// Resize the bitmap with the specified resize interpolation
		/// </summary>
		/// <param name="newWidth" >the new width</param>
		/// <param name="newHeight" >the new height</param>
		/// <param name="interpolation" >the interpolation to use</param>
		public IBitmapImage Resize(int newWidth, int newHeight, ResizeInterpolation interpolation) {
			// The same size returns a plain copy, and the interpolation is ignored.
			if (newWidth == Width && newHeight == Height) return Crop(0, 0, Width, Height);
			// Values up to 65535 pass this check, but the constructor below still throws above
			// 32767.
			if (newWidth < 0 || newWidth > 65535) throw new ArgumentOutOfRangeException(StringTable.GetString141());
			if (newHeight < 0 || newHeight > 65535) throw new ArgumentOutOfRangeException(StringTable.GetString142());
			// The output is capped at 268435456 pixels, which is 2^28.
			if (newWidth * newHeight > 268435456) throw new InvalidOperationException(StringTable.GetString143());

			ImageSource newImg = new ImageSource(newWidth, newHeight, IsTopDown, Dpi);
			float factorY = (float)Height / newHeight;
			float factorX = (float)Width / newWidth;

			float[] ctl = new float[newWidth];
			float[] scr = new float[newWidth];
			// For each destination column, the fractional part of its source x and the complement
			// are stored as the two horizontal weights. Example: shrinking 100 to 40 columns gives
			// a factor of 2.5; column 3 maps to 7.5, weighted 0.5 and 0.5.
			for (int i = 0; i < newWidth; i++) {
				scr[i] = factorX * i - (float)Math.Truncate(factorX * i);
				ctl[i] = 1f - scr[i];
			}

			int[] boxSamplingKernel = null;
			int sampleRange = 0;
			// Box sampling uses a 5×5 kernel of ones, 25 entries.
			if (interpolation == ResizeInterpolation.BoxSample) {
				sampleRange = 5;
				boxSamplingKernel = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
			}

			int[] prepassRows = new int[Height];
			for (int i = 0; i < prepassRows.Length; i++) prepassRows[i] = PixelIndex(0, i);

			List<IRunnable> t = new List<IRunnable>(newHeight);
			for (int r = 0; r < newHeight; r++) {
				int toRow;
				// Nearest-neighbour and box sampling round to the closest source row and clamp it;
				// other modes take the row below by flooring.
				if (interpolation == ResizeInterpolation.NearestNeighbour || interpolation == ResizeInterpolation.BoxSample) toRow = MathUtil.Clamp((int)(r * factorY + 0.5f), 0, Height - 1);
				else toRow = (int)(r * factorY);
				ImageResizer j = new ImageResizer();
				j.SourcePixels = GetPixels();
				j.DestPixels = newImg.GetPixels();
				j.SourceOffset = PixelIndex(0, toRow);
				j.RowIndices = prepassRows;
				// The second row is clamped at the last row, so bilinear sampling on the bottom
				// row blends that row with itself.
				j.SecondOffset = PixelIndex(0, toRow + (toRow < Height - 1 ? 1 : 0));
				j.SourceWidth = Width;
				j.DestOffset = newImg.PixelIndex(0, r);
				j.TargetWidth = newWidth;
				j.Scale = factorX;
				j.WeightsX = ctl;
				j.WeightsY = scr;
				// FractionY is the fractional part of the source y, and FractionX is its
				// complement.
				j.FractionY = factorY * r - (float)Math.Truncate(factorY * r);
				j.FractionX = 1f - j.FractionY;
				j.Mode = interpolation;
				j.KernelWeights = boxSamplingKernel;
				j.KernelSize = sampleRange;
				j.CenterY = toRow;
				j.SourceHeight = Height;
				j.Source = this;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		#region " Rotate "
		/// <summary>
		/// Rotates the image by the given angle in degrees, filling uncovered areas with white. Angles of 90, 180 and 270 use dedicated fast paths.
		/// <para>Negative angles are the same as the positive angle's compliment, e.g. -30 = 360 -30 = 330.</para>
		/// </summary>
		public IBitmapImage Rotate(Double angle, Interpolation interpolation) {
			return Rotate(angle, 0xffffff, interpolation);
		}
		/// <summary>
		/// Normal angles are between 0 and +-360. Angles of 90, 180 and 270 use dedicated fast paths; uncovered areas are filled with edgeColour.
		/// <para>Negative angles are the same as the positive angle's compliment, e.g. -30 = 360 -30 = 330.</para>
		/// </summary>
		public IBitmapImage Rotate(Double angle, Int32 edgeColour, Interpolation interpolation) {
			if (angle < -360.0 || angle > 360.0) throw new ArgumentOutOfRangeException(StringTable.GetString060());
			// Negative angles are turned into their positive equivalent: −30 becomes 330.
			if (angle < 0.0) angle = 360.0 + angle;
			// These are exact comparisons, so an angle such as 90.0000001 takes the general path
			// below.
			if (angle == 0.0 || angle == 360.0) return (ImageSource)Copy();
			if (angle == 90.0) return RotateRight90();
			else if (angle == 180.0) return Rotate180();
			else if (angle == 270.0) return RotateLeft90(); //Cardinals individual optimised methods

			// height is the image diagonal, and beta is the angle between that diagonal and the
			// vertical side.
			double height = Math.Sqrt(Width * Width + Height * Height);
			double beta = Math.Acos(Height / height);
			const double rad = System.Math.PI;
			double alpha = 2 * rad * angle / 360.0;

			int xStart, xEnd, yStart, yEnd;
			// Each quadrant derives its bounding box from the corner positions. Example: a 100×100
			// image rotated by 30° has a diagonal of 141.4 and beta of 45°. xEnd = 141.4·sin 75° ≈
			// 136.6, giving 137. yStart = 100·cos 120° = −50, which becomes −49 because the cast
			// truncates toward zero after adding 0.5. yEnd = 86.6, giving 87. The result is
			// 137×136.
			if (angle > 0.0 && angle <= 90.0) {
				xStart = 0;
				xEnd = (int)(height * Math.Sin(beta + alpha) + 0.5);
				yStart = (int)(Width * Math.Cos(alpha + (.5 * rad)) + 0.5);
				yEnd = (int)(Height * Math.Cos(alpha) + 0.5);
			} else if (angle > 90.0 && angle <= 180.0) {
				xStart = (int)(Width * Math.Sin(alpha + (.5 * rad)) + 0.5);
				xEnd = (int)(Height * Math.Sin(alpha) + 0.5);
				yStart = (int)(height * Math.Cos(beta + alpha) + 0.5);
				yEnd = 0;
			} else if (angle > 180.0 && angle <= 270.0) {
				xStart = (int)(height * Math.Sin(beta + alpha) + 0.5);
				xEnd = 0;
				yStart = (int)(Height * Math.Cos(alpha) + 0.5);
				yEnd = (int)(Width * Math.Cos(alpha + (.5 * rad)) + 0.5);
			} else {
				// this should deduce to 360 > angle > 270
				xStart = (int)(Height * Math.Sin(alpha) + 0.5);
				xEnd = (int)(Width * Math.Sin(alpha + (.5 * rad)) + 0.5);
				yStart = 0;
				yEnd = (int)(height * Math.Cos(beta + alpha) + 0.5);
			}

			var refLut = new int[Height];
			for (int i = 0; i < refLut.Length; i++) {
				refLut[i] = GreyPixelIndex(0, i);
			}
			int newWidth = xEnd - xStart;
			int newHeight = yEnd - yStart;
			ImageSource newImg = new ImageSource(newWidth, newHeight, IsTopDown, Dpi);


			List<IRunnable> t = new List<IRunnable>(newHeight);
			for (int i = 0; i < newHeight; i++) {
				ImageRotator j = new ImageRotator();
				j.RowOffsets = refLut;
				j.Mode = interpolation;
				j.Angle = angle;
				j.Source = this;
				j.SourceWidth = Width;
				j.SourceHeight = Height;
				j.DestPixels = newImg.GetPixels();
				j.CenterX = xStart;
				// CenterY is the destination row shifted by yStart into the rotated frame; xStart
				// is passed the same way as CenterX.
				j.CenterY = i + yStart;
				j.DestOffset = newImg.GreyPixelIndex(0, i);
				j.TargetWidth = newImg.Width;
				// Pixels with no source in the original image get edgeColour.
				j.FillColor = edgeColour;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#endregion

		/// <summary>
		/// Reduce lens distortions from the image without changing the position of the centre of the image, which is assumed to be at the optical centre of the lens.
		/// </summary>
		/// <param name="correction" >value between -1 and 1 inclusive that reduces lens distortion.</param>
		/// <param name="interpolation" >the interpolation to use</param>
		public IBitmapImage ReduceDistortion(float correction, Interpolation interpolation) {
			return WarpWithInterpolation(0f, correction, 0f, interpolation);
		}
		/// <summary>
		/// Undistorts an image using a bilinear or nearest neighbour interpolation.
		/// </summary>
		/// <param name="radialFactor" >strength of radial (barrel and pincushion) distortion</param>
		/// <param name="horizontalSkew" >value between -1 and 1 inclusive representing the strength of the correction</param>
		/// <param name="verticalSkew" >strength of the vertical skew</param>
		public IBitmapImage WarpWithInterpolation(float radialFactor, float horizontalSkew, float verticalSkew, Interpolation interpolation) {
			if (interpolation == Interpolation.Bilinear) {
				return CorrectDistortionBilinear(radialFactor, horizontalSkew, verticalSkew);
			} else if (interpolation == Interpolation.NearestNeighbour) {
				return CorrectDistortionNearest(radialFactor, horizontalSkew, verticalSkew);
			} else throw new ArgumentOutOfRangeException(StringTable.GetString144());
		}

		/// <summary>
		/// Undistorts an image using bilinear interpolation, assuming the centre of the image is the optical centre of the lens.
		/// </summary>
		/// <param name="v" >value between -1 and 1 inclusive</param>
		private IBitmapImage CorrectDistortionBilinear(float r, float v, float h) {
			// Only v is range-checked.
			if (v < -1 || v > 1) throw new ArgumentOutOfRangeException(StringTable.GetString145());

			var newImg = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			var rowLut = new int[Height];
			for (int i = 0; i < newImg.Height; i++) {
				rowLut[i] = PixelIndex(0, i);
				RadialWarpFilter j = new RadialWarpFilter();
				j.SetSource(this);
				j.SetSourcePixels(GetPixels());
				j.SetTargetPixels(newImg.GetPixels());
				j.SetRow(i);
				// Offsets come from this image's PixelIndex. newImg comes from CreateBlankFrom, so
				// it shares this image's row order and stride.
				j.SetOutputOffset(PixelIndex(0, i));
				j.SetRowOffsets(rowLut);
				j.SetPixelCount(Width);
				j.SetSampler(Interpolation.Bilinear);
				j.Amount = r;
				j.Cubic = v;
				j.Offset = h;
				// The four coefficients add up to 1: r = 0.1 with v and h at 0 gives 0.9.
				j.Linear = 1f - r - v - h;
				j.Width = Width;
				j.Height = Height;
				// Half the shorter side, by integer division: 101×60 gives 30.
				j.Scale = System.Math.Min(Width, Height) / 2;
				// The centre between the middle pixels: width 100 gives 49.5.
				j.CenterX = (Width - 1) / 2f;
				j.CenterY = (Height - 1) / 2f;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		/// <summary>
		/// Undistorts an image using nearest neighbour sampling, assuming the centre of the image is the optical centre of the lens.
		/// </summary>
		/// <param name="v" >value between -1 and 1 inclusive</param>
		private IBitmapImage CorrectDistortionNearest(float r, float v, float h) {
			if (v < -1 || v > 1) throw new ArgumentOutOfRangeException(StringTable.GetString145());

			ImageSource newImg = CreateBlankFrom(this);

			List<IRunnable> t = new List<IRunnable>(newImg.Height);
			int[] rowLut = new int[Height];
			for (int i = 0; i < newImg.Height; i++) {
				rowLut[i] = PixelIndex(0, i);
				RadialWarpFilter j = new RadialWarpFilter();
				j.SetSource(this);
				j.SetSourcePixels(GetPixels());
				j.SetTargetPixels(newImg.GetPixels());
				j.SetRow(i);
				j.SetOutputOffset(PixelIndex(0, i));
				j.SetRowOffsets(rowLut);
				j.SetPixelCount(Width);
				j.SetSampler(Interpolation.NearestNeighbour);
				j.Amount = r;
				j.Cubic = v;
				j.Offset = h;
				j.Linear = 1f - r - v - h;
				j.Width = Width;
				j.Height = Height;
				j.Scale = System.Math.Min(Width, Height) / 2;
				j.CenterX = (Width - 1) / 2f;
				j.CenterY = (Height - 1) / 2f;
				t.Add(j);
			}
			RunRowTasks(t);
			return newImg;
		}
		#region " Perspective "
		/// <summary>
		/// Uses the scaling rows/columns approach to change the perspective of the image along the given axis.
		/// </summary>
		/// <param name="axis"></param>
		/// <param name="amount">Amount to scale up or down the image at the given axis.</param>
		/// <returns>A new image based upon the specified scaling at the specified axis.</returns>
		public IBitmapImage ChangePerspective(Axis axis, float amount) {
			if (axis == Axis.Vertical) return ChangePerspectiveVertical(amount);
			else if (axis == Axis.Horizontal) { return ChangePerspectiveHorizontal(amount); }
			throw new ArgumentOutOfRangeException(StringTable.GetString140());
		}
		private IBitmapImage ChangePerspectiveHorizontal(float amount) {
			var lut = new float[Height];
			// diff equals |amount|/Height: amount 0.5 and height 100 give 0.005, so row 0 gets 1
			// and row 99 gets 1.495. A negative amount reverses this, so row 0 gets the largest
			// divisor.
			float diff = Math.Abs((Math.Abs(amount) + 1f) - 1f) / Height;
			if (amount >= 0) {
				for (int i = 0; i < lut.Length; i++) {
					lut[i] = 1f + i * diff;
				}
			} else {
				for (int i = 0; i < lut.Length; i++) {
					lut[i] = 1f + (lut.Length - 1 - i) * diff;
				}
			}

			IBitmapImage newImg = CreateBlankImage();
			// newImg is filled in place by the (x, y) overload, which reads source colours from
			// this image.
			newImg.ForEachRgbPixel((x, y) => {
				float div = lut[y];
				// Samples symmetrically about the row's centre: a divisor of 2 in a 100-wide image
				// gives fromX = 25 + x/2, covering the middle half of the source row, and a
				// divisor of 1 is the identity.
				float fromX = (Width - (Width / div)) / 2f + (x / div);
				int xd = (int)fromX;
				// The last column has no right neighbour, so it blends with itself.
				int cornerOffset = (xd < Width - 1 ? 1 : 0);

				float t_ = fromX - (float)Math.Truncate(fromX);
				float s_ = 1.0f - t_;

				var pixelA = ColourAt(xd, y);
				var pixelB = ColourAt(xd + cornerOffset, y);

				return ((int)(pixelA.r * s_ + pixelB.r * t_), (int)(pixelA.g * s_ + pixelB.g * t_), (int)(pixelA.b * s_ + pixelB.b * t_));
			});
			return newImg;
		}
		private IBitmapImage ChangePerspectiveVertical(float amount) {
			var lut = new float[Width];
			float diff = Math.Abs((Math.Abs(amount) + 1f) - 1f) / Width;
			if (amount >= 0) {
				for (int i = 0; i < lut.Length; i++) {
					lut[i] = 1f + i * diff;
				}
			} else {
				for (int i = 0; i < lut.Length; i++) {
					lut[i] = 1f + (lut.Length - 1 - i) * diff;
				}
			}

			IBitmapImage newImg = CreateBlankImage();
			newImg.ForEachRgbPixel((x, y) => {
				float div = lut[x];
				float fromY = (Height - (Height / div)) / 2f + (y / div);
				int yd = (int)fromY;
				int cornerOffset = (yd < Height - 1 ? 1 : 0);

				float t_ = fromY - (float)Math.Truncate(fromY);
				float s_ = 1.0f - t_;

				var pixelA = ColourAt(x, yd);
				var pixelB = ColourAt(x, yd + cornerOffset);

				return ((int)(pixelA.r * s_ + pixelB.r * t_), (int)(pixelA.g * s_ + pixelB.g * t_), (int)(pixelA.b * s_ + pixelB.b * t_));
			});
			return newImg;
		}
		#endregion
		#endregion
		#region " Pixel Helpers "
		private int TopDownIndex(int pixX, int pixY) {
			return GetInfoHeader().GetStride() * pixY + 3 * pixX;
		}
		private int BottomUpIndex(int pixX, int pixY) {
			// In bottom-up order, row y from the top is stored at (Height − 1 − y)·Stride: with
			// height 10, y = 0 is stored as row 9.
			return GetInfoHeader().GetStride() * (Height - 1 - pixY) + 3 * pixX;
		}
		private int GreyTopDownIndex(int pixX, int pixY) {
			return GetInfoHeader().GetStride() * pixY + 3 * pixX;
		}
		private int GreyBottomUpIndex(int pixX, int pixY) {
			return GetInfoHeader().GetStride() * (Height - 1 - pixY) + 3 * pixX;
		}
		#endregion
	}
}
