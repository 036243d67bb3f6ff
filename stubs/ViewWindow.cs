// Stand-in for the HALCON display window control (HWindow_Final) and its ROI model: it shows an
// image scaled into the control with the outlines of the shown ROIs. ROIs are not edited with the
// mouse here; that belongs to the real control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;
using ViewWindow.Model;

namespace ViewWindow.Model
{
    [Serializable]
    public abstract class ROI
    {
        public abstract HRegion getRegion();
    }

    [Serializable]
    public class ROIRectangle1 : ROI
    {
        public double Row1, Column1, Row2, Column2;

        public override HRegion getRegion()
        {
            var region = new HRegion();
            region.GenRectangle1(Row1, Column1, Row2, Column2);
            return region;
        }
    }

    [Serializable]
    public class ROIEllipse : ROI
    {
        public double Row, Column, Phi, Radius1, Radius2;

        public override HRegion getRegion()
        {
            var region = new HRegion();
            region.GenEllipse(Row, Column, Phi, Radius1, Radius2);
            return region;
        }
    }

    [Serializable]
    public class ROICircle : ROI
    {
        public double Row, Column, Radius;

        public override HRegion getRegion()
        {
            var region = new HRegion();
            region.GenCircle(Row, Column, Radius);
            return region;
        }
    }

    /// <summary>Creates ROIs and keeps the list that the window shows.</summary>
    public class ViewROI
    {
        private readonly Control window;
        internal List<ROI> shown = new List<ROI>();

        internal ViewROI(Control window)
        {
            this.window = window;
        }

        public void genRect1(double row1, double col1, double row2, double col2, ref List<ROI> rois)
        {
            rois.Add(new ROIRectangle1 { Row1 = row1, Column1 = col1, Row2 = row2, Column2 = col2 });
            displayROI(rois);
        }

        public void genEllipse(double row, double col, double phi, double radius1, double radius2, ref List<ROI> rois)
        {
            rois.Add(new ROIEllipse { Row = row, Column = col, Phi = phi, Radius1 = radius1, Radius2 = radius2 });
            displayROI(rois);
        }

        public void genCircle(double row, double col, double radius, ref List<ROI> rois)
        {
            rois.Add(new ROICircle { Row = row, Column = col, Radius = radius });
            displayROI(rois);
        }

        public void displayROI(List<ROI> rois)
        {
            shown = rois;
            window.Invalidate();
        }
    }
}

namespace ViewWindow
{
    public class HWindow_Final : UserControl
    {
        public bool DrawModel;
        public ViewROI viewWindow;
        private HalconDotNet.Icon image;

        public HWindow_Final()
        {
            viewWindow = new ViewROI(this);
            DoubleBuffered = true;
            BackColor = Color.DimGray;
        }

        /// <summary>Shows the first image of obj; null, an empty object or a region clears the window.</summary>
        public void HobjectToHimage(HObject obj)
        {
            image = obj != null && obj.I != null && obj.I.Count > 0 ? obj.I[0] : null;
            if (image != null && image.Ch == null)
                image = null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (image == null)
                return;
            // Non-byte images are stretched from their minimum to their maximum.
            double[] all = image.Ch.SelectMany(p => p).ToArray();
            double lo = image.T == "byte" ? 0 : all.Min(), span = image.T == "byte" ? 255 : Math.Max(1e-9, all.Max() - lo);
            var outlines = (viewWindow.shown ?? new List<ROI>()).Select(roi => roi.getRegion().I[0].D).ToList();
            int n = image.Ch.Length;
            Func<int, int, int, int> px = (k, r, c) => (int)Math.Max(0, Math.Min(255, (image.G(Math.Min(k, n - 1), r, c) - lo) * 255 / span));
            float scale = Math.Min((float)Width / image.W, (float)Height / image.H);
            using (var bmp = new Bitmap(image.W, image.H))
            {
                for (int r = 0; r < image.H; r++)
                    for (int c = 0; c < image.W; c++)
                        bmp.SetPixel(c, r, Color.FromArgb(px(0, r, c), px(1, r, c), px(2, r, c)));
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                e.Graphics.DrawImage(bmp, 0, 0, image.W * scale, image.H * scale);
            }
            // Outline pixels are drawn at least one screen pixel wide so that they survive scaling.
            foreach (var g in outlines)
                for (int r = g.R0; r < g.R0 + g.H; r++)
                    for (int c = g.C0; c < g.C0 + g.W; c++)
                        if (g.Has(r, c) && !(g.Has(r - 1, c) && g.Has(r + 1, c) && g.Has(r, c - 1) && g.Has(r, c + 1)))
                            e.Graphics.FillRectangle(Brushes.Lime, c * scale, r * scale, Math.Max(1, scale), Math.Max(1, scale));
        }
    }
}
