/*
 * Drives the main window and its image-preprocessing step end to end through xUnit. App writes
 * three small images to a temp folder and starts the main window on them once, and the collection
 * fixture hands that one instance to every test class in "app", so jobs, added steps and the
 * output log pile up across tests. Each test adds a fresh step to a job with NewStep, fills its
 * operation list directly or through the editor, runs it with ExeModule, and reads the published
 * image with Px and Size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Garretor.Avision;
using HalconDotNet;
using ViewWindow.Model;
using Xunit;
using ZenviNo;

/// <summary>
/// The main window as Program starts it, with three jobs: 流程1 a gray PNG (20 x 10: 50 left of
/// column 10, 200 from it, 250 at row 2 column 3), 流程2 a colour PNG (4 x 4: red at 0,0, else
/// 10/100/200), 流程3 a 16-bit PGM (8 x 4: 100 + 200 * column).
/// </summary>
public class App
{
    /// <summary>
    /// Shared by all tests; each NewStep call adds one more tool to one of its jobs.
    /// </summary>
    public readonly UI_Tool Main;
    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvino-tests")).FullName;

    public App()
    {
        Save("gray.png", 20, 10, (r, c) => r == 2 && c == 3 ? Color.FromArgb(250, 250, 250) : c < 10 ? Color.FromArgb(50, 50, 50) : Color.FromArgb(200, 200, 200));
        Save("color.png", 4, 4, (r, c) => r == 0 && c == 0 ? Color.FromArgb(255, 0, 0) : Color.FromArgb(10, 100, 200));
        // Binary gray PGM header: 8 wide, 4 high, maximum 65535, so each sample takes two bytes,
        // high byte first.
        byte[] header = System.Text.Encoding.ASCII.GetBytes("P5\n8 4\n65535\n");
        // Sample i lies in column i % 8 of the 32 samples: for example, column 1 holds 300,
        // written as bytes 1 and 44, and column 7 holds 1500.
        byte[] depth = Enumerable.Range(0, 32).SelectMany(i => new[] { (byte)((100 + 200 * (i % 8)) >> 8), (byte)(100 + 200 * (i % 8)) }).ToArray();
        File.WriteAllBytes(Path.Combine(Dir, "depth.pgm"), header.Concat(depth).ToArray());
        // The order of these files sets the order of the jobs, which the Gray, Colour and Depth
        // indices rely on.
        Main = new UI_Tool(new[] { "gray.png", "color.png", "depth.pgm" }.Select(f => Path.Combine(Dir, f)).ToArray());
    }

    private void Save(string name, int width, int height, Func<int, int, Color> color)
    {
        using (var bmp = new Bitmap(width, height))
        {
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    bmp.SetPixel(c, r, color(r, c));
            bmp.Save(Path.Combine(Dir, name), System.Drawing.Imaging.ImageFormat.Png);
        }
    }
}

/// <summary>
/// Ties ImagePropreTests to the App fixture, so the window is built once rather than once per test.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<App>
{
}

[Collection("app")]
public class ImagePropreTests
{
    /// <summary>
    /// Indices of the jobs in the job tree, in the order the files were passed to UI_Tool.
    /// </summary>
    private const int Gray = 0, Colour = 1, Depth = 2;
    private readonly App app;
    private UI_ImagePropre Editor => UI_ImagePropre.Instance;

    public ImagePropreTests(App app)
    {
        this.app = app;
    }

    /// <summary>
    /// The job node is selected first so that AddTool puts the new step into that job.
    /// </summary>
    private ImagePropre NewStep(int job)
    {
        app.Main.jobView.SelectedNode = app.Main.jobView.Nodes[job];
        return app.Main.AddTool();
    }

    /// <summary>
    /// Gives null when the step has published no image, as after a failed run.
    /// </summary>
    private static HImage Result(ImagePropre step)
    {
        return step.D_outPut.TryGetValue("图像", out var output) ? (HImage)output.Item2 : null;
    }

    /// <summary>Runs a new step of the job with the given operations and returns its image.</summary>
    private HImage Run(int job, params (string type, object settings)[] items)
    {
        ImagePropre step = NewStep(job);
        // Item names are the type plus the current item count, so the first item added to an empty
        // list gets the suffix 0.
        foreach (var item in items)
            step.L_item.Add(new ItemType { type = item.type, itemName = item.type + step.L_item.Count, item = item.settings });
        Assert.True(step.ExeModule());
        return Result(step);
    }

    /// <summary>
    /// A one-pixel rectangle makes the minimum gray value equal to that pixel's value.
    /// </summary>
    private static double Px(HImage image, int row, int col)
    {
        var region = new HRegion();
        region.GenRectangle1(row, col, row, col);
        image.MinMaxGray(region, 0, out double min, out _, out _);
        return min;
    }

    /// <summary>
    /// Width comes first, then height, so the gray image gives {20, 10}.
    /// </summary>
    private static int[] Size(HImage image)
    {
        image.GetImageSize(out int width, out int height);
        return new[] { width, height };
    }

    [Fact]
    public void AddingAStepLinksAndLoadsTheJobsImage()
    {
        ImagePropre step = NewStep(Gray);
        // A new step links to the image output of the job's source tool and loads that image at
        // once.
        Assert.Equal("图像源.图像", step.Linkstring);
        Assert.Equal(new[] { 20, 10 }, Size(step.inputImage));
        Assert.Contains(step.toolName, app.Main.toolView.Items.Cast<string>());
    }

    [Fact]
    public void PickingALinkLoadsItAndANonImageLinkOnlyLogs()
    {
        ImagePropre first = NewStep(Colour);
        first.ExeModule();
        ImagePropre step = NewStep(Colour);
        Editor.Open(step);
        // Setting the selection in the editor updates the step's link and input immediately.
        Editor.linkControls1.SelectedItem = first.toolName + ".图像";
        Assert.Equal(first.toolName + ".图像", step.Linkstring);
        Assert.Same(Result(first), step.inputImage);
        Assert.True(step.ExeModule());
        // A link to the status output is not an image: the input becomes null, the log ends with
        // 获取对象失败, and a later run fails with 无图像输入.
        Editor.linkControls1.SelectedItem = first.toolName + ".模块运行状态";
        Assert.Null(step.inputImage);
        Assert.EndsWith("获取对象失败", UI_Out.M_instance.Lines.Last(line => line != ""));
        Assert.False(step.ExeModule());
        Assert.EndsWith("无图像输入", UI_Out.M_instance.Lines.Last(line => line != ""));
    }

    [Fact]
    public void SearchRegionShapesAndCropping()
    {
        ImagePropre step = NewStep(Gray);
        Editor.Open(step);
        Editor.radioButton1.Checked = true;
        // Checking the rectangle shape creates exactly one rectangle ROI.
        var rect = Assert.IsType<ROIRectangle1>(Assert.Single(step.L_regions));
        rect.Row1 = 2; rect.Column1 = 3; rect.Row2 = 5; rect.Column2 = 12;
        // Redrawing with the same shape keeps the existing ROI object instead of making a new one.
        step.DrawSearchRegion(Editor.radioButton1);
        Assert.Same(rect, Assert.Single(step.L_regions));
        Assert.True(step.ExeModule());
        // Without cropping, the region leaves the output size unchanged.
        Assert.Equal(new[] { 20, 10 }, Size(Result(step)));
        Editor.cCheckBox1.Checked = true;
        Assert.True(step.ExeModule());
        // Rows 2..5 and columns 3..12 give a 10 x 4 crop, and its pixel 0,0 is source pixel 2,3,
        // the 250 spot.
        Assert.Equal(new[] { 10, 4 }, Size(Result(step)));
        Assert.Equal(250, Px(Result(step), 0, 0));

        // Each other shape replaces the single ROI. The fourth button clears it, and the output is
        // then the full image again.
        Editor.radioButton2.Checked = true;
        Assert.IsType<ROIEllipse>(Assert.Single(step.L_regions));
        Assert.Equal(RegionType.Ellipse, step.searchRegionType);
        Editor.radioButton3.Checked = true;
        Assert.IsType<ROICircle>(Assert.Single(step.L_regions));
        Editor.radioButton4.Checked = true;
        Assert.Empty(step.L_regions);
        Assert.True(step.ExeModule());
        Assert.Equal(new[] { 20, 10 }, Size(Result(step)));
    }

    [Fact]
    public void TheEditorBuildsTheChainAndShowsItAgain()
    {
        ImagePropre step = NewStep(Gray);
        Editor.Open(step);
        // Adds one item of every type in dictionary order, so row 1 holds the Varthreshold item.
        foreach (string type in UI_ImagePropre.D_itemType.Keys)
        {
            Editor.typeBox.SelectedItem = type;
            Editor.addButton.PerformClick();
        }
        Assert.Equal(UI_ImagePropre.D_itemType.Count, Editor.dataGridView1.Rows.Count);
        Editor.dataGridView1.Rows[1].Selected = true;
        Assert.IsType<Varthreshold>(Editor.propertyGrid1.SelectedObject);
        // Removing the selected row deletes its item from the step.
        Editor.removeButton.PerformClick();
        Assert.Null(step.FindItemByName("均值二值化1"));
        // Unticking the first cell switches the item off but keeps it in the list.
        Editor.dataGridView1.Rows[0].Cells[0].Value = false;
        Assert.False(step.FindItemByName("二值化1").enable);
        Editor.typeBox.SelectedItem = "反色";
        Editor.addButton.PerformClick();
        Assert.NotNull(step.FindItemByName("反色2"));

        // Opening another step and then this one again rebuilds the grid from the step, with its
        // switched-off flag and item names intact.
        Editor.Open(NewStep(Gray));
        Editor.Open(step);
        Assert.Equal(step.L_item.Count, Editor.dataGridView1.Rows.Count);
        Assert.Equal(false, Editor.dataGridView1.Rows[0].Cells[0].Value);
        Assert.Equal("中值滤波1", Editor.dataGridView1.Rows[3].Cells[2].Value);
    }

    [Fact]
    public void RunningPublishesTheImageAndStatusSkippingSwitchedOffItems()
    {
        ImagePropre step = NewStep(Gray);
        // Only "a" runs, so the gray 50 at 5,5 becomes 255 - 50 = 205; if "b" inverted as well,
        // the pixel would be 50 again.
        step.L_item.Add(new ItemType { type = "反色", itemName = "a", item = new internerimage() });
        step.L_item.Add(new ItemType { type = "反色", itemName = "b", item = new internerimage(), enable = false });
        Editor.Open(step);
        Editor.runButton.PerformClick();
        // The published image is an HImageEX tagged as a plain image.
        var image = Assert.IsType<HImageEX>(Result(step));
        Assert.Equal(205, Px(image, 5, 5));
        Assert.Equal(Format.Image, image.Format);
        Assert.Equal(true, step.D_outPut["模块运行状态"].Item2);
        Assert.EndsWith(step.toolName + " 运行成功", UI_Out.M_instance.Lines.Last(line => line != ""));

        // After the outputs are cleared, running the whole job fills them again.
        step.D_outPut.Clear();
        step.GetJob().Run();
        Assert.Equal(205, Px(Result(step), 5, 5));
    }

    [Fact]
    public void TheWindowShowsInputAndOutput()
    {
        ImagePropre step = NewStep(Gray);
        step.L_item.Add(new ItemType { type = "反色", itemName = "a", item = new internerimage() });
        Editor.Open(step);
        step.ExeModule();
        // Samples the drawn control near its top-left corner, inside the 50 half of the scaled
        // image, using the width for both coordinates.
        Func<Color> shown = () =>
        {
            using (var bmp = new Bitmap(Editor.hWindow_Final1.Width, Editor.hWindow_Final1.Height))
            {
                Editor.hWindow_Final1.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                return bmp.GetPixel(bmp.Width / 40, bmp.Width / 40);
            }
        };
        step.Dispobjimage();
        // The input shows gray 50 and the output shows the inverted 205; each range allows a few
        // levels of slack.
        Assert.InRange(shown().R, 45, 55);
        step.Dispoutimage();
        Assert.InRange(shown().R, 200, 210);
    }

    [Fact]
    public void ASavedJobOpensAndRunsAgain()
    {
        ImagePropre step = NewStep(Gray);
        step.L_item.Add(new ItemType { type = "亮度调整", itemName = "a", item = new ZenviNo.ScaleImage { Mult = 2 } });
        Editor.Open(step);
        Editor.radioButton1.Checked = true;
        var rect = (ROIRectangle1)step.L_regions[0];
        // Rows 0..3 and columns 0..4 make a crop 5 wide and 4 high.
        rect.Row1 = rect.Column1 = 0; rect.Row2 = 3; rect.Column2 = 4;
        Editor.cCheckBox1.Checked = true;
        string file = Path.Combine(app.Dir, "job.job");
        app.Main.SaveJob(step.GetJob(), file);

        Cthread job = app.Main.OpenJob(file);
        // The opened job is added under a new name rather than replacing 流程1.
        Assert.NotEqual("流程1", job.jobName);
        var copy = (ImagePropre)job.L_tool.Last();
        Assert.Equal(RegionType.Reactangle, copy.searchRegionType);
        Assert.Equal(2, ((ZenviNo.ScaleImage)copy.FindItemByName("a").item).Mult);
        Assert.True(copy.ExeModule());
        // The reopened copy keeps its region, crop and Mult = 2, giving a 5 x 4 image and 50 * 2 =
        // 100 at 0,0.
        Assert.Equal(new[] { 5, 4 }, Size(Result(copy)));
        Assert.Equal(100, Px(Result(copy), 0, 0));
    }

    [Fact]
    public void ThresholdsGiveZeroInsideTheRegion()
    {
        // The default Binary selects the 200 half, which becomes 0, while the 50 half becomes 255.
        HImage binary = Run(Gray, ("二值化", new Binary()));
        Assert.Equal(new[] { 0.0, 255 }, new[] { Px(binary, 5, 15), Px(binary, 5, 5) });
        // With 3 x 3 masks and an offset of 20, light mode picks the 250 spot at 2,3, and dark
        // mode picks column 9, the 50 column next to the 200 edge.
        HImage light = Run(Gray, ("均值二值化", new Varthreshold { maskWidth = 3, maskHeight = 3, absThreshold = 20, lightDark = "light" }));
        Assert.Equal(new[] { 0.0, 255 }, new[] { Px(light, 2, 3), Px(light, 5, 5) });
        HImage dark = Run(Gray, ("均值二值化", new Varthreshold { maskWidth = 3, maskHeight = 3, absThreshold = 20 }));
        Assert.Equal(new[] { 0.0, 255 }, new[] { Px(dark, 5, 9), Px(dark, 5, 5) });
    }

    [Fact]
    public void SmoothingFilters()
    {
        // The 3 x 3 mean at 2,3 is (8 * 50 + 250) / 9 = 72.2, read as 72, while the median drops
        // the lone 250.
        Assert.Equal(72, Px(Run(Gray, ("均值滤波", new MeanImage())), 2, 3));
        Assert.Equal(50, Px(Run(Gray, ("中值滤波", new Medianrect())), 2, 3));
        HImage gauss = Run(Gray, ("高斯滤波", new GaussImage()));
        // Gauss spreads the spot, so 2,3 lies strictly between 50 and 250, while 7,3 is far from
        // both the spot and the edge.
        Assert.InRange(Px(gauss, 2, 3), 51, 249);
        Assert.Equal(50, Px(gauss, 7, 3));
    }

    [Fact]
    public void GrayMorphologyTakesWidthAndHeightApart()
    {
        // Width 3 and height 1 spread the 250 spot sideways to 2,4 but not down to 3,3.
        HImage dilation = Run(Gray, ("灰度膨胀", new Graydilation { Width = 3, Heght = 1 }));
        Assert.Equal(new[] { 250.0, 50 }, new[] { Px(dilation, 2, 4), Px(dilation, 3, 3) });
        // Erosion and opening remove the one-pixel spot; closing keeps it without widening it.
        Assert.Equal(50, Px(Run(Gray, ("灰度腐蚀", new GrayErosion())), 2, 3));
        Assert.Equal(50, Px(Run(Gray, ("灰度开运算", new GrayOpenIm())), 2, 3));
        HImage closing = Run(Gray, ("灰度闭运算", new GrayCloseIm()));
        Assert.Equal(new[] { 250.0, 50 }, new[] { Px(closing, 2, 3), Px(closing, 2, 4) });
    }

    [Fact]
    public void BrightnessSharpenContrastInvert()
    {
        // 50 * 2 - 50 = 50, and 200 * 2 - 50 = 350, which is clipped to 255.
        HImage bright = Run(Gray, ("亮度调整", new ZenviNo.ScaleImage { Mult = 2, Add = -50 }));
        Assert.Equal(new[] { 50.0, 255 }, new[] { Px(bright, 5, 5), Px(bright, 5, 15) });
        Assert.Equal(28, Px(Run(Gray, ("锐化", new Emphasize { Width = 3, Heght = 3 })), 2, 4));
        Assert.Equal(127, Px(Run(Gray, ("对比度", new Illnuma { Width = 3, Heght = 3, factor = 1 })), 5, 5));
        // Inversion gives 255 - 50 = 205.
        Assert.Equal(205, Px(Run(Gray, ("反色", new internerimage())), 5, 5));
    }

    [Fact]
    public void ColourToGrayInEveryMode()
    {
        Func<string, string, int, int, double> channel = (mode, name, row, col) =>
            Px(Run(Colour, ("彩色转灰", new ColorTran { Colortranl = mode, Colortrannum = name })), row, col);
        // Pixel 1,1 is (10, 100, 200), and 0.299 * 10 + 0.587 * 100 + 0.114 * 200 = 84.5, read as
        // 84; the HSI intensity is 310 / 3 = 103.
        Assert.Equal(84, channel("通用转换比例", "", 1, 1));
        Assert.Equal(new[] { 10.0, 100, 200 }, new[] { "R", "G", "B" }.Select(n => channel("RGB", n, 1, 1)));
        // Pure red at 0,0 gives hue 0 with full saturation and value.
        Assert.Equal(new[] { 0.0, 255, 255 }, new[] { "H", "S", "V" }.Select(n => channel("HSV", n, 0, 0)));
        // The hue of (10, 100, 200) is about 211.6 degrees, which is 150 on a 0..255 scale.
        Assert.Equal(150, channel("HSV", "H", 1, 1));
        Assert.Equal(103, channel("hsi", "i", 1, 1));
        Assert.Equal(84, channel("yuv", "y", 1, 1));
        // A one-channel image still passes, and its B channel is the gray value itself.
        HImage gray = Run(Gray, ("彩色转灰", new ColorTran { Colortranl = "RGB", Colortrannum = "B" }));
        Assert.Equal(250, Px(gray, 2, 3));
    }

    [Fact]
    public void MirrorRotateResize()
    {
        // The default mirror swaps columns, so column 0 takes the 200 of column 19; the vertical
        // mirror moves row 2 to row 7, and both together move 2,3 to 7,16.
        Assert.Equal(200, Px(Run(Gray, ("镜像", new Mirrorimage())), 5, 0));
        Assert.Equal(250, Px(Run(Gray, ("镜像", new Mirrorimage { mirrortype = mirrortype.vermirror })), 7, 3));
        HImage both = Run(Gray, ("镜像", new Mirrorimage { mirrortype = mirrortype.hvmirror }));
        Assert.Equal(new[] { 20, 10 }, Size(both));
        Assert.Equal(250, Px(both, 7, 16));
        // Rotation swaps width and height and moves 2,3 to 16,2, that is, row = 19 - column and
        // column = row.
        HImage rotated = Run(Gray, ("旋转", new Rotate()));
        Assert.Equal(new[] { 10, 20 }, Size(rotated));
        Assert.Equal(250, Px(rotated, 16, 2));
        HImage resized = Run(Gray, ("修改图像尺寸", new Changeforma { Width = 40, Heght = 20 }));
        Assert.Equal(new[] { 40, 20 }, Size(resized));
        // Doubling the size maps column 5 to about 2.5 and column 35 to about 17.5, which lie in
        // the 50 and 200 halves.
        Assert.Equal(new[] { 50.0, 200 }, new[] { Px(resized, 10, 5), Px(resized, 10, 35) });
    }

    [Fact]
    public void SobelAndLaplaceEdges()
    {
        HImage sobel = Run(Gray, ("Sobel", new Sobelt()));
        // At the edge between columns 9 and 10 the step is 200 - 50 = 150, and flat areas give 0.
        Assert.Equal(new[] { 150.0, 0 }, new[] { Px(sobel, 7, 9), Px(sobel, 7, 5) });
        HImage clipped = Run(Gray, ("Laplace", new ZenviNo.Laplace()));
        // The signed Laplace clips the negative side at column 10 to 0, absolute mode keeps 150
        // there, and the n_8 mask reaches 255 at column 9.
        Assert.Equal(new[] { 150.0, 0 }, new[] { Px(clipped, 7, 9), Px(clipped, 7, 10) });
        Assert.Equal(150, Px(Run(Gray, ("Laplace", new ZenviNo.Laplace { FilterType = "absolute" })), 7, 10));
        Assert.Equal(255, Px(Run(Gray, ("Laplace", new ZenviNo.Laplace { Mask = "n_8" })), 7, 9));
    }

    [Fact]
    public void DepthImagesToGrayColourAndScale()
    {
        // Maps 100..1100 onto 0..255: column 1 (300) gives 200 / 1000 * 255 = 51, column 5 (1100)
        // gives 255, and column 7 (1500) is clipped to 255.
        var range = new Deeptogray { lowdate = 100, hightdate = 1100 };
        HImage gray = Run(Depth, ("深度转灰度", range));
        Assert.Equal("byte", gray.GetImageType());
        Assert.Equal(new[] { 0.0, 51, 255, 255 }, new[] { 0, 1, 5, 7 }.Select(c => Px(gray, 0, c)));
        // A second conversion on top of the first still leaves 51 at column 1.
        Assert.Equal(51, Px(Run(Depth, ("深度转灰度", range), ("深度转灰度", range)), 0, 1));

        HImage colour = Run(Depth, ("深度转彩色", new DeeptoRGB { lowdate = 100, hightdate = 1100 }));
        HImage red = colour.Decompose3(out HImage green, out HImage blue);
        // Column 2 holds 500, and column 0 holds 100, the bottom of the range.
        Assert.Equal(new[] { 0.0, 255, 103 }, new[] { red, green, blue }.Select(c => Px(c, 0, 2)));
        Assert.Equal(new[] { 0.0, 0, 255 }, new[] { red, green, blue }.Select(c => Px(c, 0, 0)));

        // Halves the 8 x 4 depth image to 4 x 2 and marks it RGB, while the gray image passes
        // through at full size.
        var scaled = (HImageEX)Run(Depth, ("深度图标定", new ScaleWH()));
        Assert.Equal(new[] { 4, 2 }, Size(scaled));
        Assert.Equal(Format.RGB, scaled.Format);
        Assert.Equal(new[] { 20, 10 }, Size(Run(Gray, ("深度图标定", new ScaleWH()))));
    }

    [Fact]
    public void ErrorPaths()
    {
        ImagePropre step = NewStep(Gray);
        // An output name the source does not have leaves the step with no input.
        step.Linkstring = "图像源.无";
        Assert.False(step.ExeModule());
        Assert.EndsWith("无图像输入", UI_Out.M_instance.Lines.Last(line => line != ""));

        ToolBase source = step.GetJob().L_tool[0];
        // An empty HImage is reported as 输入图像异常, and an image built from an empty object also
        // fails.
        source.AddOutPutParam("坏图像", DataType.HImage.ToString(), new HImage());
        step.Linkstring = "图像源.坏图像";
        Assert.False(step.ExeModule());
        Assert.EndsWith("输入图像异常", UI_Out.M_instance.Lines.Last(line => line != ""));
        HOperatorSet.GenEmptyObj(out HObject empty);
        source.AddOutPutParam("坏图像", DataType.HImage.ToString(), new HImage(empty));
        Assert.False(step.ExeModule());

        step.Linkstring = "图像源.图像";
        // A Gausize of 4 makes the run fail, so the status output is set to false and no image is
        // published.
        step.L_item.Add(new ItemType { type = "高斯滤波", itemName = "a", item = new GaussImage { Gausize = 4 } });
        Assert.False(step.ExeModule());
        Assert.Equal(false, step.D_outPut["模块运行状态"].Item2);
        Assert.Null(Result(step));
    }
}
