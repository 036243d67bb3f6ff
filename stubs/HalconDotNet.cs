// Stand-in for HALCON's HalconDotNet library: a small managed replacement of only the members
// that the program calls, computing what HALCON's reference manual documents for each operator.
// Images keep their pixels as doubles per channel with a pixel type ("byte", "uint2", "int2",
// "real") and a domain; integer results are rounded and clipped to their type. Filters work
// inside the domain and mirror the image at its border. HImage(fileName) reads PNG/BMP/JPEG
// (one channel when every pixel is gray, else three) and binary PGM (byte or uint2).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    [Serializable]
    public class HalconException : Exception
    {
        public HalconException(string message) : base(message) { }
    }

    [Serializable]
    public class HDevDisposeHelper : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub. HALCON's helper disposes the objects registered with it.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>A set of pixels: its bounding box and a mask over it.</summary>
    [Serializable]
    internal class Rgn
    {
        internal int R0, C0, H, W;
        internal bool[] M;

        internal bool Has(int r, int c)
        {
            return r >= R0 && c >= C0 && r < R0 + H && c < C0 + W && M[(r - R0) * W + c - C0];
        }

        /// <summary>The pixels of rows r0..r1 and columns c0..c1 for which inside is true.</summary>
        internal static Rgn Of(int r0, int c0, int r1, int c1, Func<int, int, bool> inside)
        {
            var g = new Rgn { R0 = r0, C0 = c0, H = Math.Max(0, r1 - r0 + 1), W = Math.Max(0, c1 - c0 + 1) };
            g.M = new bool[g.H * g.W];
            for (int r = 0; r < g.H; r++)
                for (int c = 0; c < g.W; c++)
                    g.M[r * g.W + c] = inside(r + r0, c + c0);
            return g;
        }

        /// <summary>Row and column limits of the set pixels, or null when the set is empty.</summary>
        internal int[] Box()
        {
            int[] b = null;
            for (int i = 0; i < M.Length; i++)
                if (M[i])
                {
                    int r = R0 + i / W, c = C0 + i % W;
                    b = b == null ? new[] { r, c, r, c } : new[] { Math.Min(b[0], r), Math.Min(b[1], c), Math.Max(b[2], r), Math.Max(b[3], c) };
                }
            return b;
        }
    }

    /// <summary>One iconic object: an image (channels and domain D) or, with Ch null, the region D.</summary>
    [Serializable]
    internal class Icon
    {
        internal int W, H;
        internal string T;
        internal double[][] Ch;
        internal Rgn D;

        internal static double Fit(string t, double v)
        {
            switch (t)
            {
                case "byte": return Math.Max(0, Math.Min(255, Math.Round(v, MidpointRounding.AwayFromZero)));
                case "uint2": return Math.Max(0, Math.Min(65535, Math.Round(v, MidpointRounding.AwayFromZero)));
                case "int2": return Math.Max(-32768, Math.Min(32767, Math.Round(v, MidpointRounding.AwayFromZero)));
                case "real": return v;
            }
            throw new HalconException("不支持的图像类型 " + t);
        }

        internal static Icon New(int w, int h, string t, int channels)
        {
            var a = new Icon { W = w, H = h, T = t, Ch = new double[channels][] };
            for (int k = 0; k < channels; k++)
                a.Ch[k] = new double[w * h];
            a.D = Rgn.Of(0, 0, h - 1, w - 1, (r, c) => true);
            return a;
        }

        internal Icon Image()
        {
            if (Ch == null)
                throw new HalconException("对象不是图像");
            return this;
        }

        internal double G(int k, int r, int c)
        {
            return Ch[k][r * W + c];
        }

        /// <summary>Same size and domain, type t; f gives each domain pixel from channel, row and column.</summary>
        internal Icon Map(string t, Func<int, int, int, double> f, int channels = -1)
        {
            var a = New(W, H, t, channels < 0 ? Ch.Length : channels);
            a.D = D;
            for (int k = 0; k < a.Ch.Length; k++)
                for (int r = 0; r < H; r++)
                    for (int c = 0; c < W; c++)
                        a.Ch[k][r * W + c] = D.Has(r, c) ? Fit(t, f(k, r, c)) : 0;
            return a;
        }

        /// <summary>The gray value at (r, c), mirrored at the image border.</summary>
        internal double At(double[] p, int r, int c)
        {
            r = r < 0 ? -r - 1 : r >= H ? 2 * H - r - 1 : r;
            c = c < 0 ? -c - 1 : c >= W ? 2 * W - c - 1 : c;
            return p[Math.Max(0, Math.Min(H - 1, r)) * W + Math.Max(0, Math.Min(W - 1, c))];
        }

        /// <summary>agg of the mw x mh neighbourhood of each pixel, read row by row.</summary>
        internal Icon Win(int mw, int mh, Func<double[], double> agg, string t = null)
        {
            if (mw < 1 || mh < 1)
                throw new HalconException("掩模尺寸错误");
            var n = new double[mw * mh];
            return Map(t ?? T, (k, r, c) =>
            {
                for (int i = 0; i < mh; i++)
                    for (int j = 0; j < mw; j++)
                        n[i * mw + j] = At(Ch[k], r + i - mh / 2, c + j - mw / 2);
                return agg(n);
            });
        }

        /// <summary>A separable filter: agg along rows over mw pixels, then along columns over mh.</summary>
        internal Icon Sep(int mw, int mh, Func<double[], double> agg, string t = null)
        {
            return Win(mw, 1, agg, "real").Win(1, mh, agg, t ?? T);
        }

        internal Icon Mean(int mw, int mh, string t = null)
        {
            return Sep(mw, mh, n => n.Average(), t);
        }

        /// <summary>A w x h image whose pixel (r, c) samples this image at src(r, c), outside it 0.</summary>
        internal Icon Warp(int w, int h, string interpolation, Func<int, int, double[]> src)
        {
            if (interpolation != "nearest_neighbor" && interpolation != "bilinear" && interpolation != "constant")
                throw new HalconException("不支持的插值方式 " + interpolation);
            var a = New(w, h, T, Ch.Length);
            var inside = new bool[w * h];
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    double[] s = src(r, c);
                    if (s[0] < -0.5 || s[1] < -0.5 || s[0] >= H - 0.5 || s[1] >= W - 0.5)
                        continue;
                    inside[r * w + c] = true;
                    for (int k = 0; k < Ch.Length; k++)
                    {
                        double[] p = Ch[k];
                        if (interpolation == "nearest_neighbor")
                        {
                            a.Ch[k][r * w + c] = At(p, (int)Math.Round(s[0]), (int)Math.Round(s[1]));
                            continue;
                        }
                        int r0 = (int)Math.Floor(s[0]), c0 = (int)Math.Floor(s[1]);
                        double fr = s[0] - r0, fc = s[1] - c0;
                        double v = (1 - fr) * ((1 - fc) * At(p, r0, c0) + fc * At(p, r0, c0 + 1))
                            + fr * ((1 - fc) * At(p, r0 + 1, c0) + fc * At(p, r0 + 1, c0 + 1));
                        a.Ch[k][r * w + c] = Fit(T, v);
                    }
                }
            a.D = Rgn.Of(0, 0, h - 1, w - 1, (r, c) => inside[r * w + c]);
            return a;
        }

        internal static Icon Read(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length > 2 && data[0] == 'P' && data[1] == '5')
            {
                // Binary PGM: four header fields, then 8-bit or big-endian 16-bit samples.
                var fields = new List<int>();
                int i = 2;
                while (fields.Count < 3)
                {
                    while (char.IsWhiteSpace((char)data[i]) || data[i] == '#')
                        if (data[i++] == '#')
                            while (data[i] != '\n') i++;
                    int v = 0;
                    while (char.IsDigit((char)data[i]))
                        v = v * 10 + data[i++] - '0';
                    fields.Add(v);
                }
                i++;
                bool wide = fields[2] > 255;
                var pgm = New(fields[0], fields[1], wide ? "uint2" : "byte", 1);
                for (int k = 0; k < fields[0] * fields[1]; k++)
                    pgm.Ch[0][k] = wide ? data[i + 2 * k] * 256 + data[i + 2 * k + 1] : data[i + k];
                return pgm;
            }
            using (var bmp = new Bitmap(new MemoryStream(data)))
            {
                BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var px = new int[bmp.Width * bmp.Height];
                for (int r = 0; r < bmp.Height; r++)
                    Marshal.Copy(bd.Scan0 + r * bd.Stride, px, r * bmp.Width, bmp.Width);
                bmp.UnlockBits(bd);
                bool gray = px.All(v => (v & 0xFF) == ((v >> 8) & 0xFF) && (v & 0xFF) == ((v >> 16) & 0xFF));
                var a = New(bmp.Width, bmp.Height, "byte", gray ? 1 : 3);
                for (int k = 0; k < a.Ch.Length; k++)
                    for (int j = 0; j < px.Length; j++)
                        a.Ch[k][j] = (px[j] >> (16 - 8 * k)) & 0xFF;
                return a;
            }
        }
    }

    [Serializable]
    public class HObject : IDisposable
    {
        internal List<Icon> I;

        public HObject() { }

        public HObject(HObject obj)
        {
            I = obj.I;
        }

        internal HObject(IEnumerable<Icon> icons)
        {
            I = icons.ToList();
        }

        internal Icon First
        {
            get
            {
                if (I == null || I.Count == 0)
                    throw new HalconException("对象未初始化或为空");
                return I[0];
            }
        }

        public bool IsInitialized()
        {
            return I != null;
        }

        public void Dispose()
        {
            I = null;
        }
    }

    [Serializable]
    public class HRegion : HObject
    {
        public HRegion() { }

        internal HRegion(Rgn region)
        {
            I = new List<Icon> { new Icon { D = region } };
        }

        private void Gen(double r0, double c0, double r1, double c1, Func<int, int, bool> inside)
        {
            I = new HRegion(Rgn.Of((int)Math.Floor(r0), (int)Math.Floor(c0), (int)Math.Ceiling(r1), (int)Math.Ceiling(c1), inside)).I;
        }

        public void GenRectangle1(double row1, double column1, double row2, double column2)
        {
            Gen(row1, column1, row2, column2, (r, c) => true);
        }

        /// <summary>phi is the angle of the first radius against the horizontal, counterclockwise.</summary>
        public void GenEllipse(double row, double column, double phi, double radius1, double radius2)
        {
            double m = Math.Max(radius1, radius2), cos = Math.Cos(phi), sin = Math.Sin(phi);
            Gen(row - m, column - m, row + m, column + m, (r, c) =>
            {
                double x = c - column, y = row - r, u = (x * cos + y * sin) / radius1, v = (y * cos - x * sin) / radius2;
                return u * u + v * v <= 1;
            });
        }

        public void GenCircle(double row, double column, double radius)
        {
            GenEllipse(row, column, 0, radius, radius);
        }

        /// <summary>A byte image of the given size: foregroundGray on the region, backgroundGray elsewhere.</summary>
        public HImage RegionToBin(int foregroundGray, int backgroundGray, int width, int height)
        {
            Rgn g = First.D;
            var a = Icon.New(width, height, "byte", 1);
            return new HImage(a.Map("byte", (k, r, c) => g.Has(r, c) ? foregroundGray : backgroundGray));
        }
    }

    [Serializable]
    public class HImage : HObject
    {
        public HImage() { }

        public HImage(HObject obj) : base(obj) { }

        public HImage(string fileName)
        {
            I = new List<Icon> { Icon.Read(fileName) };
        }

        internal HImage(Icon icon)
        {
            I = new List<Icon> { icon };
        }

        internal Icon A
        {
            get { return First.Image(); }
        }

        private HImage Map(Func<int, int, int, double> f, string t = null)
        {
            return new HImage(A.Map(t ?? A.T, f));
        }

        public void GetImageSize(out int width, out int height)
        {
            width = A.W;
            height = A.H;
        }

        public string GetImageType()
        {
            return A.T;
        }

        public int CountChannels()
        {
            return A.Ch.Length;
        }

        public HImage Clone()
        {
            return new HImage(A);
        }

        public HRegion GetDomain()
        {
            return new HRegion(A.D);
        }

        public HImage ReduceDomain(HRegion region)
        {
            Icon a = A;
            Rgn g = region.First.D;
            return new HImage(new Icon { W = a.W, H = a.H, T = a.T, Ch = a.Ch, D = Rgn.Of(0, 0, a.H - 1, a.W - 1, (r, c) => a.D.Has(r, c) && g.Has(r, c)) });
        }

        /// <summary>Cuts out the bounding box of the domain; the result's domain is the whole image.</summary>
        public HImage CropDomain()
        {
            int[] b = A.D.Box();
            if (b == null)
                throw new HalconException("图像区域为空");
            return new HImage(A.Warp(b[3] - b[1] + 1, b[2] - b[0] + 1, "nearest_neighbor", (r, c) => new double[] { r + b[0], c + b[1] }));
        }

        public HRegion Threshold(double minGray, double maxGray)
        {
            Icon a = A;
            return new HRegion(Rgn.Of(0, 0, a.H - 1, a.W - 1, (r, c) => a.D.Has(r, c) && a.G(0, r, c) >= minGray && a.G(0, r, c) <= maxGray));
        }

        /// <summary>Compares each pixel with the mean m and deviation d of its mask: v = max(stdDevScale * d, absThreshold).</summary>
        public HRegion VarThreshold(int maskWidth, int maskHeight, double stdDevScale, double absThreshold, string lightDark)
        {
            Icon a = A;
            Icon mean = a.Mean(maskWidth, maskHeight, "real");
            Icon square = a.Map("real", (k, r, c) => a.G(k, r, c) * a.G(k, r, c)).Mean(maskWidth, maskHeight, "real");
            Func<double, double, double, bool> test;
            switch (lightDark)
            {
                case "light": test = (g, m, v) => g >= m + v; break;
                case "dark": test = (g, m, v) => g <= m - v; break;
                case "equal": test = (g, m, v) => g >= m - v && g <= m + v; break;
                case "not_equal": test = (g, m, v) => g < m - v || g > m + v; break;
                default: throw new HalconException("不支持的 LightDark " + lightDark);
            }
            return new HRegion(Rgn.Of(0, 0, a.H - 1, a.W - 1, (r, c) =>
            {
                if (!a.D.Has(r, c))
                    return false;
                double m = mean.G(0, r, c), d = Math.Sqrt(Math.Max(0, square.G(0, r, c) - m * m));
                return test(a.G(0, r, c), m, Math.Max(stdDevScale * d, absThreshold));
            }));
        }

        public HImage MeanImage(int maskWidth, int maskHeight)
        {
            return new HImage(A.Mean(maskWidth, maskHeight));
        }

        public HImage MedianRect(int maskWidth, int maskHeight)
        {
            return new HImage(A.Win(maskWidth, maskHeight, n =>
            {
                double[] s = (double[])n.Clone();
                Array.Sort(s);
                return s[s.Length / 2];
            }));
        }

        /// <summary>Discrete Gaussian of the sigma that HALCON gives for each size.</summary>
        public HImage GaussFilter(int size)
        {
            double sigma;
            switch (size)
            {
                case 3: sigma = 0.6; break;
                case 5: sigma = 1.075; break;
                case 7: sigma = 1.55; break;
                case 9: sigma = 2.025; break;
                case 11: sigma = 2.55; break;
                default: throw new HalconException("不支持的高斯尺寸 " + size);
            }
            double[] k = Enumerable.Range(-size / 2, size).Select(i => Math.Exp(-i * i / (2 * sigma * sigma))).ToArray();
            double sum = k.Sum();
            return new HImage(A.Sep(size, size, n => n.Select((v, i) => v * k[i]).Sum() / sum));
        }

        public HImage GrayDilationRect(int maskHeight, int maskWidth)
        {
            return new HImage(A.Sep(maskWidth, maskHeight, n => n.Max()));
        }

        public HImage GrayErosionRect(int maskHeight, int maskWidth)
        {
            return new HImage(A.Sep(maskWidth, maskHeight, n => n.Min()));
        }

        public HImage GrayOpeningRect(int maskHeight, int maskWidth)
        {
            return GrayErosionRect(maskHeight, maskWidth).GrayDilationRect(maskHeight, maskWidth);
        }

        public HImage GrayClosingRect(int maskHeight, int maskWidth)
        {
            return GrayDilationRect(maskHeight, maskWidth).GrayErosionRect(maskHeight, maskWidth);
        }

        public HImage ScaleImage(double mult, double add)
        {
            return Map((k, r, c) => A.G(k, r, c) * mult + add);
        }

        /// <summary>(orig - mean) * factor + orig, rounded.</summary>
        public HImage Emphasize(int maskWidth, int maskHeight, double factor)
        {
            Icon mean = A.Mean(maskWidth, maskHeight, "real");
            return Map((k, r, c) => (A.G(k, r, c) - mean.G(k, r, c)) * factor + A.G(k, r, c));
        }

        /// <summary>(127 - mean) * factor + orig, rounded, for byte images.</summary>
        public HImage Illuminate(int maskWidth, int maskHeight, double factor)
        {
            Icon mean = A.Mean(maskWidth, maskHeight, "real");
            return Map((k, r, c) => (127 - mean.G(k, r, c)) * factor + A.G(k, r, c));
        }

        /// <summary>0.299 R + 0.587 G + 0.114 B; a one-channel image is copied.</summary>
        public HImage Rgb1ToGray()
        {
            Icon a = A;
            if (a.Ch.Length == 1)
                return Clone();
            return new HImage(a.Map(a.T, (k, r, c) => 0.299 * a.G(0, r, c) + 0.587 * a.G(1, r, c) + 0.114 * a.G(2, r, c), 1));
        }

        private HImage Channel(int k)
        {
            return new HImage(new Icon { W = A.W, H = A.H, T = A.T, Ch = new[] { A.Ch[k] }, D = A.D });
        }

        public HImage Decompose3(out HImage image2, out HImage image3)
        {
            if (A.Ch.Length < 3)
                throw new HalconException("图像少于三个通道");
            image2 = Channel(1);
            image3 = Channel(2);
            return Channel(0);
        }

        public HImage Compose3(HImage image2, HImage image3)
        {
            return new HImage(new Icon { W = A.W, H = A.H, T = A.T, Ch = new[] { A.Ch[0], image2.A.Ch[0], image3.A.Ch[0] }, D = A.D });
        }

        /// <summary>
        /// Called on the red image. For byte images each result is scaled to 0..255: hues from
        /// [0, 2pi[, S of "hsi" from [0, sqrt(2/3)], and U and V of "yuv" shifted by 128.
        /// </summary>
        public HImage TransFromRgb(HImage imageGreen, HImage imageBlue, out HImage imageResult2, out HImage imageResult3, string colorSpace)
        {
            // This stub accepts only the hsv, hsi and yuv color spaces and throws for every other
            // one. HALCON's trans_from_rgb offers many more, such as hls, yiq, cielab and ciexyz.
            if (A.T != "byte")
                throw new HalconException("只支持 byte 图像");
            Icon a = Compose3(imageGreen, imageBlue).A;
            Func<double, double, double, double[]> f;
            switch (colorSpace)
            {
                case "hsv":
                    f = (R, G, B) =>
                    {
                        double max = Math.Max(R, Math.Max(G, B)), d = max - Math.Min(R, Math.Min(G, B));
                        double h = d == 0 ? 0 : R == max ? (G - B) / d : G == max ? 2 + (B - R) / d : 4 + (R - G) / d;
                        return new[] { (h < 0 ? h + 6 : h) / 6, max == 0 ? 0 : d / max, max };
                    };
                    break;
                case "hsi":
                    f = (R, G, B) =>
                    {
                        double m1 = (2 * R - G - B) / Math.Sqrt(6), m2 = (G - B) / Math.Sqrt(2), h = Math.Atan2(m2, m1);
                        return new[] { (h < 0 ? h + 2 * Math.PI : h) / (2 * Math.PI), Math.Sqrt((m1 * m1 + m2 * m2) * 1.5), (R + G + B) / 3 };
                    };
                    break;
                case "yuv":
                    f = (R, G, B) => new[] { 0.299 * R + 0.587 * G + 0.114 * B, -0.14713 * R - 0.28886 * G + 0.436 * B + 128 / 255.0, 0.615 * R - 0.51499 * G - 0.10001 * B + 128 / 255.0 };
                    break;
                default:
                    throw new HalconException("不支持的颜色空间 " + colorSpace);
            }
            var res = new HImage[3];
            for (int k = 0; k < 3; k++)
            {
                int n = k;
                res[k] = new HImage(a.Map("byte", (j, r, c) => 255 * f(a.G(0, r, c) / 255, a.G(1, r, c) / 255, a.G(2, r, c) / 255)[n], 1));
            }
            imageResult2 = res[1];
            imageResult3 = res[2];
            return res[0];
        }

        /// <summary>byte: 255 - g, uint2: 65535 - g, signed types: -g.</summary>
        public HImage InvertImage()
        {
            double top = A.T == "byte" ? 255 : A.T == "uint2" ? 65535 : 0;
            return Map((k, r, c) => top - A.G(k, r, c));
        }

        /// <summary>"row" flips the rows (upside down), "column" the columns.</summary>
        public HImage MirrorImage(string mode)
        {
            // Only "row" and "column" are handled here. HALCON's mirror_image also accepts
            // "diagonal" and "anti_diagonal", which this stub rejects.
            Icon a = A;
            switch (mode)
            {
                case "row": return new HImage(a.Warp(a.W, a.H, "nearest_neighbor", (r, c) => new double[] { a.H - 1 - r, c }));
                case "column": return new HImage(a.Warp(a.W, a.H, "nearest_neighbor", (r, c) => new double[] { r, a.W - 1 - c }));
            }
            throw new HalconException("不支持的镜像方式 " + mode);
        }

        /// <summary>Counterclockwise by phi degrees about the centre; 90 and 270 swap width and height.</summary>
        public HImage RotateImage(double phi, string interpolation)
        {
            Icon a = A;
            double rad = phi * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
            double turn = ((phi % 360) + 360) % 360;
            bool swap = turn == 90 || turn == 270;
            int w = swap ? a.H : a.W, h = swap ? a.W : a.H;
            // Warp rejects "bicubic" and "weighted" and treats "constant" like bilinear. HALCON's
            // rotate_image accepts all of these interpolation modes.
            return new HImage(a.Warp(w, h, interpolation, (r, c) =>
            {
                double dr = r - (h - 1) / 2.0, dc = c - (w - 1) / 2.0;
                return new[] { (a.H - 1) / 2.0 + dc * sin + dr * cos, (a.W - 1) / 2.0 + dc * cos - dr * sin };
            }));
        }

        /// <summary>Sobel masks A (rows) and B (columns); "sum_abs" (|A| + |B|) / 4, "sum_sqrt" sqrt(A² + B²) / 4.</summary>
        public HImage SobelAmp(string filterType, int size)
        {
            // Only size 3 and the two sum filter types are accepted here. HALCON's sobel_amp also
            // takes larger odd sizes and further filter types, such as "x", "y" and the thin and
            // binomial variants.
            if (size != 3 || (filterType != "sum_abs" && filterType != "sum_sqrt"))
                throw new HalconException("不支持的 Sobel 参数");
            return new HImage(A.Win(3, 3, n =>
            {
                double x = n[0] + 2 * n[1] + n[2] - n[6] - 2 * n[7] - n[8], y = n[0] + 2 * n[3] + n[6] - n[2] - 2 * n[5] - n[8];
                return filterType == "sum_abs" ? (Math.Abs(x) + Math.Abs(y)) / 4 : Math.Sqrt(x * x + y * y) / 4;
            }));
        }

        /// <summary>
        /// Neighbours minus the centre ("n_4": 4 neighbours, "n_8": 8). "signed" gives int2,
        /// "signed_clipped" clips to the input type, "absolute" takes the magnitude.
        /// </summary>
        public HImage Laplace(string resultType, int maskSize, string filterMask)
        {
            // Only a 3 x 3 mask with "n_4" or "n_8" is accepted. HALCON's laplace also takes
            // larger odd sizes and the "n_8_isotropic" mask.
            if (maskSize != 3 || (filterMask != "n_4" && filterMask != "n_8")
                || (resultType != "signed" && resultType != "signed_clipped" && resultType != "absolute"))
                throw new HalconException("不支持的 Laplace 参数");
            return new HImage(A.Win(3, 3, n =>
            {
                double v = filterMask == "n_4" ? n[1] + n[3] + n[5] + n[7] - 4 * n[4] : n.Sum() - 9 * n[4];
                return resultType == "absolute" ? Math.Abs(v) : v;
            }, resultType == "signed" ? "int2" : A.T));
        }

        public HImage ZoomImageSize(int width, int height, string interpolation)
        {
            Icon a = A;
            return new HImage(a.Warp(width, height, interpolation, (r, c) => new[] { (r + 0.5) * a.H / height - 0.5, (c + 0.5) * a.W / width - 0.5 }));
        }

        public HImage ZoomImageFactor(double scaleWidth, double scaleHeight, string interpolation)
        {
            return ZoomImageSize((int)Math.Round(A.W * scaleWidth), (int)Math.Round(A.H * scaleHeight), interpolation);
        }

        public HImage ConvertImageType(string newType)
        {
            // Icon.Fit knows only byte, uint2, int2 and real, so other target types such as int4
            // throw here. HALCON converts to these types.
            return Map(A.G, newType);
        }

        /// <summary>Over the region within the domain; percent of the values is left out at each end.</summary>
        public void MinMaxGray(HRegion regions, double percent, out double min, out double max, out double range)
        {
            Icon a = A;
            Rgn g = regions.First.D;
            var v = new List<double>();
            for (int r = 0; r < a.H; r++)
                for (int c = 0; c < a.W; c++)
                    if (g.Has(r, c) && a.D.Has(r, c))
                        v.Add(a.G(0, r, c));
            if (v.Count == 0)
                throw new HalconException("区域为空");
            v.Sort();
            int skip = (int)(v.Count * percent / 100);
            min = v[Math.Min(skip, v.Count - 1)];
            max = v[Math.Max(v.Count - 1 - skip, 0)];
            range = max - min;
        }

        public HImage LutTrans(HTuple lut)
        {
            if (A.T != "byte" || lut.V.Count != 256)
                throw new HalconException("LUT 需要 byte 图像和 256 个值");
            return Map((k, r, c) => lut.V[(int)A.G(k, r, c)]);
        }
    }

    public class HOperatorSet
    {
        private static HObject Each(HObject obj, Func<HImage, HObject> f)
        {
            return new HObject(obj.I.SelectMany(i => f(new HImage(i)).I));
        }

        public static void GenEmptyObj(out HObject emptyObject)
        {
            emptyObject = new HObject(new Icon[0]);
        }

        public static void ScaleImage(HObject image, out HObject imageScaled, HTuple mult, HTuple add)
        {
            imageScaled = Each(image, i => i.ScaleImage(mult.V[0], add.V[0]));
        }

        public static void CountObj(HObject objects, out HTuple number)
        {
            number = objects.I.Count;
        }

        public static void SelectObj(HObject objects, out HObject objectSelected, HTuple index)
        {
            objectSelected = new HObject(new[] { objects.I[(int)index - 1] });
        }

        public static void CountChannels(HObject multiChannelImage, out HTuple channels)
        {
            channels = new HImage(multiChannelImage).CountChannels();
        }

        public static void AccessChannel(HObject multiChannelImage, out HObject image, HTuple channel)
        {
            Icon a = new HImage(multiChannelImage).A;
            image = new HImage(new Icon { W = a.W, H = a.H, T = a.T, Ch = new[] { a.Ch[(int)channel - 1] }, D = a.D });
        }

        /// <summary>regions may be an image: its domain counts.</summary>
        public static void MinMaxGray(HObject regions, HObject image, HTuple percent, out HTuple min, out HTuple max, out HTuple range)
        {
            new HImage(image).MinMaxGray(new HRegion(regions.First.D), percent.V[0], out double a, out double b, out double c);
            min = a;
            max = b;
            range = c;
        }

        public static void Threshold(HObject image, out HObject region, HTuple minGray, HTuple maxGray)
        {
            region = Each(image, i => i.Threshold(minGray.V[0], maxGray.V[0]));
        }

        public static void PaintRegion(HObject region, HObject image, out HObject imageResult, HTuple grayval, string type)
        {
            // Only "fill" is accepted, and only the first region and the first gray value are
            // used. HALCON's paint_region also supports "margin".
            if (type != "fill")
                throw new HalconException("不支持的填充方式 " + type);
            Rgn g = region.First.D;
            Icon a = new HImage(image).A;
            imageResult = new HImage(a.Map(a.T, (k, r, c) => g.Has(r, c) ? grayval.V[0] : a.G(k, r, c)));
        }

        public static void CopyObj(HObject objects, out HObject objectsSelected, HTuple index, HTuple numObj)
        {
            objectsSelected = new HObject(objects.I.Skip((int)index - 1).Take((int)numObj));
        }

        public static void AppendChannel(HObject multiChannelImage, HObject image, out HObject imageExtended)
        {
            Icon a = new HImage(multiChannelImage).A;
            imageExtended = new HImage(new Icon { W = a.W, H = a.H, T = a.T, Ch = a.Ch.Concat(new HImage(image).A.Ch).ToArray(), D = a.D });
        }

        public static void ConcatObj(HObject objects1, HObject objects2, out HObject objectsConcat)
        {
            objectsConcat = new HObject(objects1.I.Concat(objects2.I));
        }

        public static void ConvertImageType(HObject image, out HObject imageConverted, string newType)
        {
            imageConverted = Each(image, i => i.ConvertImageType(newType));
        }
    }

    /// <summary>A tuple of numbers; integer arithmetic stays integer (division truncates) until a real joins in.</summary>
    [Serializable]
    public class HTuple : IDisposable
    {
        internal List<double> V = new List<double>();
        internal bool Real;

        public HTuple() { }

        public HTuple(HTuple tuple)
        {
            V.AddRange(tuple.V);
            Real = tuple.Real;
        }

        private HTuple(bool real, IEnumerable<double> values)
        {
            Real = real;
            V.AddRange(values);
        }

        public static implicit operator HTuple(int value)
        {
            return new HTuple(false, new double[] { value });
        }

        public static implicit operator HTuple(double value)
        {
            return new HTuple(true, new[] { value });
        }

        public static explicit operator int(HTuple tuple)
        {
            return (int)tuple.V[0];
        }

        public HTuple this[HTuple index]
        {
            set
            {
                int k = (int)index;
                while (V.Count <= k)
                    V.Add(0);
                V[k] = value.V[0];
                Real |= value.Real;
            }
        }

        private static HTuple Op(HTuple a, HTuple b, Func<double, double, double> f)
        {
            int n = Math.Max(a.V.Count, b.V.Count);
            return new HTuple(a.Real || b.Real, Enumerable.Range(0, n).Select(i => f(a.V[a.V.Count == 1 ? 0 : i], b.V[b.V.Count == 1 ? 0 : i])));
        }

        public static HTuple operator +(HTuple a, HTuple b) { return Op(a, b, (x, y) => x + y); }
        public static HTuple operator -(HTuple a, HTuple b) { return Op(a, b, (x, y) => x - y); }
        public static HTuple operator *(HTuple a, HTuple b) { return Op(a, b, (x, y) => x * y); }
        public static HTuple operator -(HTuple a) { return Op(a, 0, (x, y) => -x); }

        public static HTuple operator /(HTuple a, HTuple b)
        {
            bool real = a.Real || b.Real;
            return Op(a, b, (x, y) => real ? x / y : Math.Truncate(x / y));
        }

        public HTuple TupleLength() { return V.Count; }
        public HTuple TupleEqual(HTuple t) { return V.SequenceEqual(t.V) ? 1 : 0; }
        public HTuple TupleSelect(HTuple index) { return new HTuple(Real, new[] { V[(int)index] }); }
        public HTuple TupleReal() { return new HTuple(true, V); }
        public HTuple TupleInt() { return new HTuple(false, V.Select(Math.Truncate)); }
        public HTuple TupleConcat(HTuple t) { return new HTuple(Real || t.Real, V.Concat(t.V)); }
        public HTuple TupleMin() { return new HTuple(Real, new[] { V.Min() }); }
        public HTuple TupleMax() { return new HTuple(Real, new[] { V.Max() }); }
        public HTuple TupleAdd(HTuple t) { return this + t; }

        /// <summary>Whether a for loop whose variable is this tuple goes on.</summary>
        public bool Continue(HTuple end, HTuple step)
        {
            return step.V[0] >= 0 ? V[0] <= end.V[0] : V[0] >= end.V[0];
        }

        public static HTuple TupleGenSequence(HTuple start, HTuple end, HTuple step)
        {
            var t = new HTuple(start.Real || step.Real, new double[0]);
            for (double v = start.V[0]; step.V[0] > 0 ? v <= end.V[0] : v >= end.V[0]; v += step.V[0])
                t.V.Add(v);
            return t;
        }

        public void Dispose() { }
    }
}
