/*
 * Runs a configurable chain of HALCON image operations on an image taken from another step's
 * output in the same job, and publishes the result as this step's image output. ExeModule fetches
 * the input through GetImage, optionally crops it to the first drawn search region, then walks
 * L_item in order, each enabled item replacing outputTemp with its result. The editor singleton
 * UI_ImagePropre shares L_regions with this object: DrawSearchRegion fills that list from
 * radio-button choices, and LoadFrom writes the saved step list, region type and ROI flag back
 * into the form. Two depth-map helpers turn non-byte images into byte images: scale_image_range
 * gives gray, and DeepValueImage uses the colour table from GenMyLut to give pseudo-colour.
 */
using System;
using System.Collections.Generic;
using HalconDotNet;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Garretor.Avision;
using OldControl;
using ViewWindow;
using ViewWindow.Model;
using VisionControls;

namespace ZenviNo
{
    /// <summary>
    /// The persisted state is the step list, link name, region type, ROI flag and ROIs; image and
    /// scratch fields are NonSerialized and come back null until OnDeserializedMethod rebuilds
    /// them.
    /// </summary>
    [Serializable]
    [Category("模块列表")]
    [DisplayName("预先处理")]
    public class ImagePropre : ToolBase
    {
        /// <summary>
        /// Ordered processing steps. The list order is the execution order in ExeModule, and each
        /// item's type string picks which operation runs.
        /// </summary>
        internal List<ItemType> L_item = new List<ItemType>();
        [NonSerialized]
        internal HImage inputImage;
        [NonSerialized]
        internal HImage outputTemp;
        [NonSerialized]
        internal HImageEX outputHImageEX;
        internal Binary binary;
        internal ColorTran colorTran;
        /// <summary>
        /// Default colour mode; it matches the case in ExeModule that calls Rgb1ToGray.
        /// </summary>
        internal string Colortranl = "通用转换比例";
        internal string Colortrannum = string.Empty;

        internal MeanImage meanImage;
        internal Medianrect medianrect;
        internal GaussImage gaussImage;
        internal Graydilation graydimage;
        internal GrayErosion grayErosion;
        internal GrayOpenIm OpenImgray;
        internal GrayCloseIm grayCloseIm;

        internal ScaleImage scaleImage;

        internal Emphasize emphasize;
        internal Varthreshold varthreshold;
        internal internerimage inver;

        internal Mirrorimage mirrorimage;
        internal Rotate rotate;

        internal Illnuma illnuma; //对比度
        internal Sobelt sobel;
        internal Laplace label;

        internal Changeforma forma;

        internal Deeptogray deeptogray;
        internal DeeptoRGB deeptorgb;
        internal ScaleWH ScaleWh;

        [NonSerialized]
        private HObject hObjectImage = new HObject();

        [NonSerialized]
        private Cthread job;

        /// <summary>
        /// Name of the upstream output that supplies the input image; GetImage passes it to the
        /// job's output lookup.
        /// </summary>
        internal string Linkstring = null;

        /// <summary>
        /// ROI switch: cropping happens only when this is true and a region type other than None is
        /// set.
        /// </summary>
        internal bool CheckRoi = false;
        [NonSerialized]
        private object linkedOutput = new object();

        /// <summary>
        /// 搜索区域类型
        /// </summary>
        internal RegionType searchRegionType = RegionType.None;
        /// <summary>
        /// ROIs shared by reference with the editor form. Only the first entry is used to build the
        /// search region.
        /// </summary>
        internal List<ROI> L_regions = new List<ROI>();

        /// <summary>
        /// Last computed or assigned search region, returned when L_regions is empty.
        /// </summary>
        private HObject _searchRegion;
        [NonSerialized]
        private HRegion hRegion = new HRegion();
        [NonSerialized]
        private HRegion h_region = new HRegion();
        [NonSerialized]
        private HImage InputImageOri = new HImage();
        [NonSerialized]
        private HImage h_imageR = new HImage();
        [NonSerialized]
        private HImage h_imageG = new HImage();
        [NonSerialized]
        private HImage h_imageB = new HImage();


        /// <summary>
        /// Requires a selected node in the job tree: the job named by that node supplies the
        /// default linked image name. The step then shows that name in the editor and fetches the
        /// image at once.
        /// </summary>
        public ImagePropre()
        {
            UI_ImagePropre.Instance.regions = L_regions;
            Linkstring = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).GetOneImage();
            UI_ImagePropre.Instance.linkControls1.Text = Linkstring;
            GetImage();
        }

        /// <summary>
        /// 查找工具
        /// </summary>
        /// <param name="itemName"></param>
        /// <returns></returns>
        internal ItemType FindItemByName(string itemName)
        {
            // Linear search that returns the first item with a matching name, so with duplicate
            // names later items are never found; null means no match.
            for (int i = 0; i < L_item.Count; i++)
            {
                if (L_item[i].itemName == itemName)
                    return L_item[i];
            }
            return null;
        }

        internal HObject SearchRegion
        {
            get
            {
                // Rebuilt from the first ROI on every read, so edits made in the editor take
                // effect on the next run; other ROIs in the list are ignored.
                if (L_regions != null && L_regions.Count > 0)
                    _searchRegion = L_regions[0].getRegion();
                return _searchRegion;
            }
            set
            {
                _searchRegion = value;
            }
        }

        /// <summary>
        /// Resolves the linked output from the owning job into inputImage. The image is shown only
        /// when the editor is visible and this step belongs to the selected job, so other jobs
        /// running in the background do not take over the preview. Any failure is only logged, and
        /// a link that does not resolve to an image leaves inputImage null.
        /// </summary>
        public void GetImage()
        {
            try
            {
                // The lookup runs only on the first call; the cached job is then used for every
                // later call.
                if (job == null)
                {
                    job = GetJob();
                }
                // With no link name the previous inputImage is kept as it is, not cleared.
                if (Linkstring != null)
                {
                    // Cleared before the lookup so that a failed lookup or a cast that throws
                    // leaves no stale image behind.
                    this.inputImage = null;
                    DataType dataType = UI_ImagePropre.Instance.linkControls1.DataType;
                    this.linkedOutput = job.GetOutPutParamByName(Linkstring, dataType);
                    // A direct cast: an output of another type throws InvalidCastException, which
                    // the catch below turns into a log message.
                    this.inputImage = (HImage)linkedOutput;

                }
                if (inputImage != null)
                {
                    if (UI_ImagePropre.Instance.Visible)
                    {
                        if (job.jobName == Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).jobName)
                        {
                            UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(inputImage);
                        }
                    }
                }
            }
            catch
            {
                UI_Out.M_instance.Output("获取对象失败", Color.Red);
            }
        }
        /// <summary>
        /// Called from the region radio buttons; sender must be a RadioButton, otherwise the cast
        /// throws and the error is only logged.
        /// </summary>
        internal void DrawSearchRegion(object sender)
        {
            try
            {
                if (L_regions == null)
                    L_regions = new List<ROI>();

                // The current input is shown first so that the ROI is drawn over it; with a null
                // input the window gets nothing to show.
                UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(inputImage);
                UI_ImagePropre.Instance.hWindow_Final1.DrawModel = true;
                // RadioButton 
                string buttonName = ((RadioButton)sender).Name;
                switch (buttonName)
                {
                    case "radioButton1":
                    case "Rectangle1":
                        // Choosing the shape that is already active redisplays the existing ROI
                        // and keeps the user's edits. Switching shape discards all ROIs and
                        // creates one default shape of the new kind.
                        if (searchRegionType != RegionType.Reactangle)
                        {
                            L_regions.Clear();
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.genRect1(200, 200, 600, 800, ref L_regions);
                        }
                        else
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.displayROI(L_regions);
                        searchRegionType = RegionType.Reactangle;
                        break;
                    case "radioButton2":
                    case "Ellipse":
                        if (searchRegionType != RegionType.Ellipse)
                        {
                            L_regions.Clear();
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.genEllipse(200, 200, 0, 200, 100, ref L_regions);
                        }
                        else
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.displayROI(L_regions);
                        searchRegionType = RegionType.Ellipse;
                        break;
                    case "radioButton3":
                    case "Circle":
                        if (searchRegionType != RegionType.Circle)
                        {
                            L_regions.Clear();
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.genCircle(400, 500, 200, ref L_regions);
                        }
                        else
                            UI_ImagePropre.Instance.hWindow_Final1.viewWindow.displayROI(L_regions);
                        searchRegionType = RegionType.Circle;
                        break;
                    // Any other button, such as the "none" choice, removes every ROI and turns
                    // region search off.
                    default:
                        L_regions.Clear();
                        searchRegionType = RegionType.None;
                        break;
                }

                // Hands the same list back to the form so both sides keep editing one shared
                // collection.
                UI_ImagePropre.Instance.regions = L_regions;
                UI_ImagePropre.Instance.hWindow_Final1.DrawModel = false;
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }
        }

        /// <summary>
        /// load信息
        /// </summary>
        internal void LoadFrom()
        {
            try
            {
                // Rebuilds the grid from L_item: column 0 holds the enable flag, column 1 the type
                // and column 2 the item name, in list order.
                UI_ImagePropre.Instance.dataGridView1.Rows.Clear();
                for (int j = 0; j < L_item.Count; j++)
                {
                    int count = UI_ImagePropre.Instance.dataGridView1.Rows.Add();
                    UI_ImagePropre.Instance.dataGridView1.Rows[count].Cells[0].Value = (L_item[j].enable);
                    UI_ImagePropre.Instance.dataGridView1.Rows[count].Cells[1].Value = (L_item[j].type);
                    UI_ImagePropre.Instance.dataGridView1.Rows[count].Cells[2].Value = (L_item[j].itemName);
                }
                // Selecting the first row gives the form a current item when steps exist.
                if (UI_ImagePropre.Instance.dataGridView1.Rows.Count > 0)
                    UI_ImagePropre.Instance.dataGridView1.Rows[0].Selected = true;
                // Maps the saved region type back to its radio button; None and any unmatched
                // value check radioButton4.
                switch (searchRegionType)
                {
                    case RegionType.Reactangle:
                        UI_ImagePropre.Instance.radioButton1.Checked = true;
                        break;
                    case RegionType.Circle:
                        UI_ImagePropre.Instance.radioButton3.Checked = true;
                        break;
                    case RegionType.Ellipse:
                        UI_ImagePropre.Instance.radioButton2.Checked = true;
                        break;
                    default:
                        UI_ImagePropre.Instance.radioButton4.Checked = true;
                        break;
                }
                // Any exception while filling the form is swallowed, so a partly filled form is
                // possible.
                if (this.CheckRoi)
                    UI_ImagePropre.Instance.cCheckBox1.Checked = true;
                else
                    UI_ImagePropre.Instance.cCheckBox1.Checked = false;
            }
            catch
            {

            }
        }


        /// <summary>
        /// Linearly maps gray values from [Min, Max] into a target range and clips to it. If Min or
        /// Max is a 2-element tuple, its second element is the lower or upper target limit;
        /// otherwise the range is 0 to 255. Example: Min 1000, Max 5000 give Mult = 255/4000 =
        /// 0.06375 and Add = -63.75, so a pixel at 3000 becomes 127.5; values above 5000 come out
        /// above 255 and are then painted to 255.
        /// </summary>
        private void scale_image_range(HObject ho_Image, out HObject ho_ImageScaled, HTuple hv_Min, HTuple hv_Max)
        {
            // Local iconic variables 
            HObject ho_SingleChannel = null, ho_ImageMapped = null;
            HObject ho_LowerRegion = null, ho_UpperRegion = null;
            HObject ho_NewChannel = null;
            HObject ho_Image_COPY_INP_TMP = new HObject(ho_Image);

            // Local control variables 

            HTuple hv_LowerLimit = new HTuple(), hv_UpperLimit = new HTuple();
            HTuple hv_Mult = new HTuple(), hv_Add = new HTuple();
            HTuple hv_Number = new HTuple(), hv_i = new HTuple();
            HTuple hv_NumChannels = new HTuple(), hv_j = new HTuple();
            HTuple hv_Min1 = new HTuple(), hv_Max1 = new HTuple();
            HTuple hv_Range = new HTuple();
            HTuple hv_Max_COPY_INP_TMP = new HTuple(hv_Max);
            HTuple hv_Min_COPY_INP_TMP = new HTuple(hv_Min);

            // Initialize local and output iconic variables 
            HOperatorSet.GenEmptyObj(out ho_ImageScaled);
            HOperatorSet.GenEmptyObj(out ho_SingleChannel);
            HOperatorSet.GenEmptyObj(out ho_ImageMapped);
            HOperatorSet.GenEmptyObj(out ho_LowerRegion);
            HOperatorSet.GenEmptyObj(out ho_UpperRegion);
            HOperatorSet.GenEmptyObj(out ho_NewChannel);

            //Determine the target range of the gray values
            if ((int)(new HTuple((new HTuple(hv_Min_COPY_INP_TMP.TupleLength())).TupleEqual(2))) != 0)
            {
                hv_LowerLimit.Dispose();
                using (new HDevDisposeHelper())
                {
                    hv_LowerLimit = hv_Min_COPY_INP_TMP.TupleSelect(1);
                }
                using (new HDevDisposeHelper())
                {
                    HTuple ExpTmpLocalVar_Min = hv_Min_COPY_INP_TMP.TupleSelect(0);
                    hv_Min_COPY_INP_TMP.Dispose();
                    hv_Min_COPY_INP_TMP = ExpTmpLocalVar_Min;
                }
            }
            else
            {
                hv_LowerLimit.Dispose();
                hv_LowerLimit = 0.0;
            }
            if ((int)(new HTuple((new HTuple(hv_Max_COPY_INP_TMP.TupleLength())).TupleEqual(2))) != 0)
            {
                hv_UpperLimit.Dispose();
                using (new HDevDisposeHelper())
                {
                    hv_UpperLimit = hv_Max_COPY_INP_TMP.TupleSelect(1);
                }
                using (new HDevDisposeHelper())
                {
                    HTuple ExpTmpLocalVar_Max = hv_Max_COPY_INP_TMP.TupleSelect(0);
                    hv_Max_COPY_INP_TMP.Dispose();
                    hv_Max_COPY_INP_TMP = ExpTmpLocalVar_Max;
                }
            }
            else
            {
                hv_UpperLimit.Dispose();
                hv_UpperLimit = 255.0;
            }

            //Calculate the multiplication and addition parameters
            hv_Mult.Dispose();
            using (new HDevDisposeHelper())
            {
                // Max equal to Min makes this a division by zero in HALCON, which raises an
                // exception for the caller to handle.
                hv_Mult = ((hv_UpperLimit - hv_LowerLimit)).TupleReal() / (hv_Max_COPY_INP_TMP - hv_Min_COPY_INP_TMP);
            }
            hv_Add.Dispose();
            using (new HDevDisposeHelper())
            {
                hv_Add = ((-hv_Mult) * hv_Min_COPY_INP_TMP) + hv_LowerLimit;
            }
            {
                HObject ExpTmpOutVar_0;
                HOperatorSet.ScaleImage(ho_Image_COPY_INP_TMP, out ExpTmpOutVar_0, hv_Mult, hv_Add);
                ho_Image_COPY_INP_TMP.Dispose();
                ho_Image_COPY_INP_TMP = ExpTmpOutVar_0;
            }
            ho_ImageScaled.Dispose();
            HOperatorSet.GenEmptyObj(out ho_ImageScaled);
            hv_Number.Dispose();
            // Each image object in the input is handled separately, and within it each channel, so
            // multi-object and multi-channel inputs keep their structure.
            HOperatorSet.CountObj(ho_Image_COPY_INP_TMP, out hv_Number);

            //Adjust gray values
            for (hv_i = 1; hv_i.Continue(hv_Number, 1); hv_i = hv_i.TupleAdd(1))
            {
                ho_SingleChannel.Dispose();
                HOperatorSet.SelectObj(ho_Image_COPY_INP_TMP, out ho_SingleChannel, hv_i);
                hv_NumChannels.Dispose();
                HOperatorSet.CountChannels(ho_SingleChannel, out hv_NumChannels);
                //Adjust channels of the current object
                for (hv_j = 1; hv_j.Continue(hv_NumChannels, 1); hv_j = hv_j.TupleAdd(1))
                {
                    ho_ImageMapped.Dispose();
                    HOperatorSet.AccessChannel(ho_SingleChannel, out ho_ImageMapped, hv_j);

                    //Determine current minimum and maximum
                    hv_Min1.Dispose(); hv_Max1.Dispose(); hv_Range.Dispose();
                    // The channel's actual extremes widen the threshold bounds below, so that
                    // every out-of-range pixel is caught even far from the limits.
                    HOperatorSet.MinMaxGray(ho_ImageMapped, ho_ImageMapped, 0, out hv_Min1, out hv_Max1, out hv_Range);

                    //Split up the picture in areas, which are
                    //smaller and greater than the limits.
                    using (new HDevDisposeHelper())
                    {
                        ho_LowerRegion.Dispose();
                        // Selects pixels from the lower of the channel minimum and the lower limit
                        // up to the lower limit. Pixels exactly at the limit are included, but
                        // painting them changes nothing.
                        HOperatorSet.Threshold(ho_ImageMapped, out ho_LowerRegion, (hv_Min1.TupleConcat(
                            hv_LowerLimit)).TupleMin(), hv_LowerLimit);
                    }
                    using (new HDevDisposeHelper())
                    {
                        ho_UpperRegion.Dispose();
                        HOperatorSet.Threshold(ho_ImageMapped, out ho_UpperRegion, hv_UpperLimit, (hv_UpperLimit.TupleConcat(
                            hv_Max1)).TupleMax());
                    }
                    //Adjust gray values within the ranges
                    {
                        HObject ExpTmpOutVar_0;
                        // Clamps: pixels below the lower limit are set to it, then pixels above
                        // the upper limit are set to the upper limit.
                        HOperatorSet.PaintRegion(ho_LowerRegion, ho_ImageMapped, out ExpTmpOutVar_0,
                            hv_LowerLimit, "fill");
                        ho_ImageMapped.Dispose();
                        ho_ImageMapped = ExpTmpOutVar_0;
                    }
                    {
                        HObject ExpTmpOutVar_0;
                        HOperatorSet.PaintRegion(ho_UpperRegion, ho_ImageMapped, out ExpTmpOutVar_0, hv_UpperLimit,
                            "fill");
                        ho_ImageMapped.Dispose();
                        ho_ImageMapped = ExpTmpOutVar_0;
                    }

                    //Add channel to output picture
                    if ((int)(new HTuple(hv_j.TupleEqual(1))) != 0)
                    {
                        ho_NewChannel.Dispose();
                        HOperatorSet.CopyObj(ho_ImageMapped, out ho_NewChannel, 1, 1);
                    }
                    else
                    {
                        HObject ExpTmpOutVar_0;
                        HOperatorSet.AppendChannel(ho_NewChannel, ho_ImageMapped, out ExpTmpOutVar_0);
                        ho_NewChannel.Dispose();
                        ho_NewChannel = ExpTmpOutVar_0;
                    }
                }
                {
                    HObject ExpTmpOutVar_0;
                    // The rebuilt object is appended, so the output holds as many objects as the
                    // input, in the same order.
                    HOperatorSet.ConcatObj(ho_ImageScaled, ho_NewChannel, out ExpTmpOutVar_0);
                    ho_ImageScaled.Dispose();
                    ho_ImageScaled = ExpTmpOutVar_0;
                }
            }
            ho_Image_COPY_INP_TMP.Dispose();
            ho_SingleChannel.Dispose();
            ho_ImageMapped.Dispose();
            ho_LowerRegion.Dispose();
            ho_UpperRegion.Dispose();
            ho_NewChannel.Dispose();

            hv_Max_COPY_INP_TMP.Dispose();
            hv_Min_COPY_INP_TMP.Dispose();
            hv_LowerLimit.Dispose();
            hv_UpperLimit.Dispose();
            hv_Mult.Dispose();
            hv_Add.Dispose();
            hv_Number.Dispose();
            hv_i.Dispose();
            hv_NumChannels.Dispose();
            hv_j.Dispose();
            hv_Min1.Dispose();
            hv_Max1.Dispose();
            hv_Range.Dispose();

            return;
        }



        /// <summary>
        /// Shows the unprocessed input in the editor window.
        /// </summary>
        internal void Dispobjimage()
        {
            UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(inputImage);
        }
        /// <summary>
        /// Shows the current working image, which after a run is the final result of the chain.
        /// </summary>
        internal void Dispoutimage()
        {
            UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(outputTemp);
        }

        public override bool ExeModule()
        {
            try
            {
                // Removes the previous outputs first so that an early return never leaves a stale
                // image from an earlier run.
                base.DeleteOutput();

                if (UI_ImagePropre.Instance == null)
                {
                    UI_Out.M_instance.OutputMsg("未实例，需要重新配置参数", Color.Red);
                    return false;
                }

                GetImage();
                if (this.inputImage == null)
                {
                    UI_Out.M_instance.Output("无图像输入", Color.Red);
                    return false;
                }
                // Reading the size is a probe: a HALCON object that is initialized but holds no
                // usable image throws here and is reported as a bad input.
                if (inputImage != null && inputImage.IsInitialized())
                {
                    try
                    {
                        inputImage.GetImageSize(out int width, out int height);
                    }
                    catch
                    {
                        UI_Out.M_instance.OutputMsg("输入图像异常", Color.Red);
                        return false;
                    }
                }
                else
                {
                    UI_Out.M_instance.OutputMsg("输入图像异常", Color.Red);
                    return false;
                }
                // Without an active ROI the chain works directly on the input object; no copy is
                // made before the first step.
                if (searchRegionType == RegionType.None || !CheckRoi)
                {
                    outputTemp = this.inputImage;
                }
                else
                {
                    // Restricting the domain to the region and then cropping gives a smaller image
                    // cut to the region's bounding box. Row and column positions in later steps
                    // are therefore relative to that box, not to the full input.
                    HImage inputimage = this.inputImage.ReduceDomain((HRegion)SearchRegion);
                    outputTemp = inputimage.CropDomain();
                    if (Runtool)
                        UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(outputTemp);

                }
                // Each step replaces outputTemp with a new image, so every step works on the
                // result of the one before. Items switched off in the grid are skipped.
                for (int j = 0; j < L_item.Count; j++)
                {
                    if (!L_item[j].enable)
                        continue;
                    switch (L_item[j].type)
                    {
                        case "二值化":
                            Binary binary = (Binary)L_item[j].item;
                            // Here the local hRegion hides the field of the same name, so the
                            // depth-colour scratch region is untouched.
                            HRegion hRegion = outputTemp.Threshold(binary.lowThreshold, binary.highThreshold);
                            outputTemp.GetImageSize(out int width1, out int height1);
                            // Gives a byte image of the current size, with 0 inside the
                            // thresholded region and 255 elsewhere. Any step that follows sees a
                            // plain binary image.
                            outputTemp = hRegion.RegionToBin(0, 255, width1, height1);
                            break;
                        case "均值二值化":
                            Varthreshold varthreshold = (Varthreshold)L_item[j].item;
                            // Local mean and deviation threshold with the deviation factor fixed
                            // at 0.2. The mask size, absolute threshold and light or dark choice
                            // come from the item. The result is turned into a binary image of the
                            // current size in the same way as the plain threshold.
                            HRegion hRegion1 = outputTemp.VarThreshold(
                              varthreshold.maskWidth, varthreshold.maskHeight, 0.2,
                              varthreshold.absThreshold, varthreshold.lightDark
                         );
                            outputTemp.GetImageSize(out int width2, out int height2);
                            this.outputTemp = hRegion1.RegionToBin(0, 255, width2, height2);
                            break;
                        // This case matches but runs no operation, so the image passes through
                        // unchanged.
                        case "填充":

                            break;
                        case "均值滤波":
                            MeanImage meanImage = (MeanImage)L_item[j].item;
                            outputTemp = outputTemp.MeanImage(meanImage.Width, meanImage.Heght);
                            break;
                        case "中值滤波":
                            Medianrect medianrect = (Medianrect)L_item[j].item;
                            outputTemp = outputTemp.MedianRect(medianrect.Width, medianrect.Heght);
                            break;
                        case "高斯滤波":
                            GaussImage gaussImage = (GaussImage)L_item[j].item;
                            // Gausize is used as the HALCON filter size; gauss_filter supports
                            // only a small set of odd sizes and rejects others with an exception,
                            // which ends the run as failed.
                            outputTemp = outputTemp.GaussFilter(gaussImage.Gausize);
                            break;
                        case "灰度膨胀":
                            Graydilation graydilation = (Graydilation)L_item[j].item;
                            // The HALCON rect morphology operators take height then width, so
                            // this call passes Heght first, and so do the next three.
                            this.outputTemp = outputTemp.GrayDilationRect(graydilation.Heght, graydilation.Width);
                            break;
                        case "灰度腐蚀":
                            GrayErosion grayErosion = (GrayErosion)L_item[j].item;
                            this.outputTemp = outputTemp.GrayErosionRect(grayErosion.Heght, grayErosion.Width);
                            break;
                        case "灰度开运算":
                            GrayOpenIm grayOpenIm = (GrayOpenIm)L_item[j].item;
                            this.outputTemp = outputTemp.GrayOpeningRect(grayOpenIm.Heght, grayOpenIm.Width);
                            break;
                        case "灰度闭运算":
                            GrayCloseIm grayCloseIm = (GrayCloseIm)L_item[j].item;
                            this.outputTemp = outputTemp.GrayClosingRect(grayCloseIm.Heght, grayCloseIm.Width);
                            break;
                        case "亮度调整":
                            ScaleImage scaleImage = (ScaleImage)L_item[j].item;
                            // Each gray value g becomes g * Mult + Add; for byte images results
                            // outside 0 to 255 are clipped by HALCON.
                            outputTemp = outputTemp.ScaleImage(scaleImage.Mult, scaleImage.Add);
                            break;
                        case "锐化":
                            Emphasize emphasize = (Emphasize)L_item[j].item;
                            outputTemp = outputTemp.Emphasize(emphasize.Width, emphasize.Heght, emphasize.factor);
                            break;
                        case "对比度":
                            Illnuma illnuma1 = (Illnuma)L_item[j].item;
                            outputTemp = outputTemp.Illuminate(illnuma1.Width, illnuma1.Heght, illnuma1.factor);
                            break;
                        case "彩色转灰":
                            ColorTran Trans = (ColorTran)L_item[j].item;
                            HImage imageR;
                            HImage imageB, channel2, channel3;
                            // Colortranl picks the colour space and Colortrannum picks one channel
                            // of it. Every mode except the first requires more than one channel; a
                            // single-channel image, or a channel name that matches no case, leaves
                            // the image unchanged.
                            switch (Trans.Colortranl)
                            {
                                case "通用转换比例":
                                    this.outputTemp = outputTemp.Rgb1ToGray(); break;
                                case "RGB":
                                    if (outputTemp.CountChannels() > 1)
                                    {
                                        // Decompose3 assumes exactly three channels; an image with
                                        // two or four channels makes HALCON throw and the run
                                        // fails.
                                        imageR = outputTemp.Decompose3(out HImage imageG, out imageB);
                                        switch (Trans.Colortrannum)
                                        {
                                            case "R":
                                                this.outputTemp = imageR; break;
                                            case "G":
                                                this.outputTemp = imageG; break;
                                            case "B":
                                                this.outputTemp = imageB; break;
                                        }
                                    }
                                    break;
                                case "HSV":
                                    if (outputTemp.CountChannels() > 1)
                                    {
                                        imageR = outputTemp.Decompose3(out HImage imageG, out imageB);
                                        // The three channels are converted together, and only the
                                        // one chosen by Colortrannum is kept as the working image.
                                        HImage hsv = imageR.TransFromRgb(imageG, imageB, out channel2, out channel3, "hsv");
                                        switch (Trans.Colortrannum)
                                        {
                                            case "H":
                                                this.outputTemp = hsv; break;
                                            case "S":
                                                this.outputTemp = channel2; break;
                                            case "V":
                                                this.outputTemp = channel3; break;
                                        }
                                    }
                                    break;
                                case "hsi":
                                    if (outputTemp.CountChannels() > 1)
                                    {
                                        imageR = outputTemp.Decompose3(out HImage imageG, out imageB);
                                        HImage hsi = imageR.TransFromRgb(imageG, imageB, out channel2, out channel3, "hsi");
                                        switch (Trans.Colortrannum)
                                        {
                                            case "h":
                                                this.outputTemp = hsi; break;
                                            case "s":
                                                this.outputTemp = channel2; break;
                                            case "i":
                                                this.outputTemp = channel3; break;
                                        }
                                    }
                                    break;
                                case "yuv":
                                    if (outputTemp.CountChannels() > 1)
                                    {
                                        imageR = outputTemp.Decompose3(out HImage imageG, out imageB);
                                        HImage yuv = imageR.TransFromRgb(imageG, imageB, out channel2, out channel3, "yuv");
                                        switch (Trans.Colortrannum)
                                        {
                                            case "y":
                                                this.outputTemp = yuv; break;
                                            case "u":
                                                this.outputTemp = channel2; break;
                                            case "v":
                                                this.outputTemp = channel3; break;
                                        }
                                    }
                                    break;
                            }
                            break;
                        case "反色":
                            this.outputTemp = this.outputTemp.InvertImage();
                            break;
                        case "镜像":
                            Mirrorimage mirrorimage = (Mirrorimage)L_item[j].item;
                            switch (mirrorimage.mirrortype)
                            {
                                case mirrortype.Horimirror:
                                    // In HALCON "column" mirrors about the vertical axis, which
                                    // swaps left and right, and "row" mirrors about the horizontal
                                    // axis, which swaps top and bottom.
                                    this.outputTemp = this.outputTemp.MirrorImage("column");
                                    break;
                                case mirrortype.vermirror:
                                    this.outputTemp = this.outputTemp.MirrorImage("row");
                                    break;
                                case mirrortype.hvmirror:
                                    // Flips both ways; the size stays.
                                    this.outputTemp = this.outputTemp.MirrorImage("row").MirrorImage("column");
                                    break;
                            }
                            break;
                        case "旋转":
                            Rotate rotate1 = (Rotate)L_item[j].item;
                            // Phi is passed as degrees with the item's interpolation mode, and the
                            // rotation is about the image centre.
                            this.outputTemp = outputTemp.RotateImage(rotate1.Phi, rotate1.Interpolation);
                            break;
                        case "Sobel":
                            Sobelt sobelt = (Sobelt)L_item[j].item;
                            outputTemp = this.outputTemp.SobelAmp(sobelt.FilterType, sobelt.Size);
                            break;
                        case "Laplace":
                            Laplace laplace = (Laplace)L_item[j].item;
                            outputTemp = this.outputTemp.Laplace(laplace.FilterType, laplace.Size, laplace.Mask);
                            break;
                        case "修改图像尺寸":
                            Changeforma changeforma = (Changeforma)L_item[j].item;
                            // Resizes to the exact target width and height, so the aspect ratio
                            // changes unless the item keeps it.
                            outputTemp = this.outputTemp.ZoomImageSize(changeforma.Width, changeforma.Heght, "constant");
                            break;
                        case "深度转灰度":
                            // Depth steps run only on non-byte pixel types; byte images pass
                            // through unchanged because they are already 8-bit.
                            string PixelType = (string)outputTemp.GetImageType();
                            if (PixelType != "byte")
                            {
                                Deeptogray deeptogray = (Deeptogray)L_item[j].item;
                                if (hObjectImage == null) hObjectImage = new HObject();
                                // Called with single values, so the target range is the default 0
                                // to 255. The clipping there keeps the following byte conversion
                                // from wrapping or saturating unevenly.
                                scale_image_range(outputTemp, out hObjectImage, deeptogray.lowdate, deeptogray.hightdate);
                                HOperatorSet.ConvertImageType(hObjectImage, out hObjectImage, "byte");
                                outputTemp = new HImage(hObjectImage);
                            }
                            break;
                        case "深度转彩色":
                            string PixelType1 = (string)outputTemp.GetImageType();
                            if (PixelType1 != "byte")
                            {
                                DeeptoRGB deeptoRGB = (DeeptoRGB)L_item[j].item;
                                // Returns a three-channel byte image, so later steps see colour
                                // data instead of depth values.
                                outputTemp = DeepValueImage(outputTemp, deeptoRGB.lowdate, deeptoRGB.hightdate);
                            }
                            break;
                        case "深度图标定":
                            string PixelType2 = (string)outputTemp.GetImageType();
                            if (PixelType2 != "byte")
                            {
                                ScaleWH scaleWh = (ScaleWH)L_item[j].item;
                                // Scales width and height by separate factors with bilinear
                                // interpolation; for example, 0.5 and 0.5 halve each side.
                                outputTemp = outputTemp.ZoomImageFactor(scaleWh.scaleWidth, scaleWh.scaleHeight, "bilinear");
                            }
                            break;
                    }
                }
                if (outputHImageEX == null)
                    outputHImageEX = new HImageEX();
                // The wrapper is rebuilt from the final image on every run, replacing any previous
                // one.
                outputHImageEX = HImageEX.Instance(this.outputTemp);
                string PixelType3 = (string)outputTemp.GetImageType();
                // Only the pixel type decides the format tag: non-byte results are marked RGB and
                // byte results are marked Image, whatever their channel count.
                if (PixelType3 != "byte")
                {
                    outputHImageEX.Format = Format.RGB;
                }
                else
                {
                    outputHImageEX.Format = Format.Image;
                }
                if (Runtool)
                {
                    UI_ImagePropre.Instance.hWindow_Final1.HobjectToHimage(outputHImageEX);
                }
                // The image is published before the success flag, and the catch block publishes
                // the flag as false, so consumers always find a status after this step runs.
                AddOutPutParam("图像", DataType.HImage.ToString(), outputHImageEX);
                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), true);
                return true;
            }
            catch (Exception ex)
            {
                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), false);
                Log.SaveError(ex);
                return false;
            }
        }

        /// <summary>
        /// Turns a depth image into a pseudo-colour byte image. Values in [rgbmin, rgbmax] are
        /// scaled linearly to 0..255 and mapped through the colour table. Example: rgbmin 0, rgbmax
        /// 1020 gives scale 0.25, so depth 510 maps to 127 after byte conversion, which lands in
        /// the green-to-yellow part of the table.
        /// </summary>
        internal HImage DeepValueImage(HImage Himage, int rgbmin, int rgbmax)
        {
            try
            {
                if (hRegion == null) hRegion = new HRegion();
                if (InputImageOri == null) InputImageOri = new HImage();
                if (h_region == null) h_region = new HRegion();
                if (h_imageR == null) h_imageR = new HImage();
                if (h_imageG == null) h_imageG = new HImage();
                if (h_imageB == null) h_imageB = new HImage();
                // The full-domain gray range is measured here, but the caller's bounds replace it
                // just below, so only rgbmin and rgbmax set the mapping.
                hRegion = Himage.GetDomain();
                double H_Min = 0, H_Max = 0, H_Range = 0;
                Himage.MinMaxGray(hRegion, 0, out H_Min, out H_Max, out H_Range);
                HTuple hv_R = new HTuple(), hv_G = new HTuple(), hv_B = new HTuple();
                GenMyLut(out hv_R, out hv_G, out hv_B);
                H_Min = rgbmin;
                H_Max = rgbmax;
                InputImageOri = Himage.Clone();
                // Pixels outside the bounds leave the domain, so they are not scaled and stay
                // outside the domain of the result.
                h_region = InputImageOri.Threshold(H_Min, H_Max);//集合内比例区
                InputImageOri = InputImageOri.ReduceDomain(h_region);//与集合
                double H_scale = 0, H_offset = 0;
                // Equal bounds make this a division by zero; with doubles that gives infinity, and
                // the HALCON calls that follow throw, so the catch returns the input image
                // unchanged.
                H_scale = 255.0 / (H_Max - H_Min);
                H_offset = -1 * H_scale * H_Min;
                InputImageOri = InputImageOri.ScaleImage(H_scale, H_offset);
                // Scaled values can have fractions; the byte conversion brings them into the
                // 0..255 index range that the lookup tables need.
                InputImageOri = InputImageOri.ConvertImageType("byte");
                h_imageR = InputImageOri.LutTrans(hv_R);
                h_imageG = InputImageOri.LutTrans(hv_G);
                h_imageB = InputImageOri.LutTrans(hv_B);
                // The three lookups share one index image, so each pixel's R, G and B come from
                // the same table entry.
                Himage = h_imageR.Compose3(h_imageG, h_imageB);
                return Himage;
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
                // On any failure the caller gets the image it passed in, so the chain continues
                // with the unconverted image.
                return Himage;
            }
        }

        /// <summary>
        /// Builds a 256-entry colour table that runs blue, cyan, green, yellow, red in four bands
        /// of 64 entries. In each band one channel ramps linearly while the others stay at 0 or
        /// 255. The values are truncated to whole numbers, so each ramp reaches 251 going up, or 3
        /// going down, instead of the exact endpoint.
        /// </summary>
        internal void GenMyLut(out HTuple hv_R, out HTuple hv_G, out HTuple hv_B)
        {
            // Local control variables 
            HTuple hv_Min = new HTuple(), hv_Max = new HTuple();
            HTuple hv_Div = new HTuple(), hv_i = new HTuple();

            hv_R = new HTuple();
            hv_G = new HTuple();
            hv_B = new HTuple();
            try
            {
                hv_Min.Dispose();
                hv_Min = 0;
                hv_Max.Dispose();
                hv_Max = 255;
                hv_Div.Dispose();
                using (new HDevDisposeHelper())
                {
                    // (255 + 1 - 0) / 4 = 64, the width of each band.
                    hv_Div = 1.0 * (((hv_Max + 1) - hv_Min) / 4.0).TupleInt();
                }
                hv_R.Dispose();
                using (new HDevDisposeHelper())
                {
                    // All three tables start as identity sequences 0..255; every entry is then
                    // overwritten by the four loops below.
                    hv_R = HTuple.TupleGenSequence(0, 255, 1);
                }
                hv_G.Dispose();
                using (new HDevDisposeHelper())
                {
                    hv_G = HTuple.TupleGenSequence(0, 255, 1);
                }
                hv_B.Dispose();
                using (new HDevDisposeHelper())
                {
                    hv_B = HTuple.TupleGenSequence(0, 255, 1);
                }
                HTuple end_val43 = ((((hv_Min + hv_Div) - 1)));
                HTuple step_val43 = 1;
                // Band 0..63: red off, blue full, green rising; for example index 32 gives green =
                // int(255 * 32 / 64) = 127.
                for (hv_i = hv_Min; hv_i.Continue(end_val43, step_val43); hv_i = hv_i.TupleAdd(step_val43))
                {
                    if (hv_R == null)
                        hv_R = new HTuple();
                    hv_R[hv_i] = 0;
                    if (hv_G == null)
                        hv_G = new HTuple();
                    hv_G[hv_i] = (255 * ((hv_i - hv_Min) / (hv_Div.TupleReal()))).TupleInt();
                    if (hv_B == null)
                        hv_B = new HTuple();
                    hv_B[hv_i] = 255;
                }
                HTuple end_val46 = ((((hv_Min + hv_Div) + (hv_Div - 1))));
                HTuple step_val46 = 1;
                // Band 64..127: red off, green full, blue falling from 255 toward 3.
                for (hv_i = ((hv_Min + hv_Div)); hv_i.Continue(end_val46, step_val46); hv_i = hv_i.TupleAdd(step_val46))
                {
                    if (hv_R == null)
                        hv_R = new HTuple();
                    hv_R[hv_i] = 0;
                    if (hv_G == null)
                        hv_G = new HTuple();
                    hv_G[hv_i] = 255;
                    if (hv_B == null)
                        hv_B = new HTuple();
                    hv_B[hv_i] = (255 * (1 - ((hv_i - (hv_Min + hv_Div)) / (hv_Div.TupleReal())))).TupleInt();
                }
                HTuple end_val50 = ((((hv_Min + (3 * hv_Div)) - 1)));
                HTuple step_val50 = 1;
                // Band 128..191: green full, blue off, red rising from 0 toward 251.
                for (hv_i = (hv_Min + (2 * hv_Div)); hv_i.Continue(end_val50, step_val50); hv_i = hv_i.TupleAdd(step_val50))
                {
                    if (hv_R == null)
                        hv_R = new HTuple();
                    hv_R[hv_i] = (255 * ((hv_i - (hv_Min + (2 * hv_Div))) / (hv_Div.TupleReal()))).TupleInt();
                    if (hv_G == null)
                        hv_G = new HTuple();
                    hv_G[hv_i] = 255;
                    if (hv_B == null)
                        hv_B = new HTuple();
                    hv_B[hv_i] = 0;
                }
                HTuple end_val53 = hv_Max;
                HTuple step_val53 = 1;
                // Band 192..255: red full, blue off, green falling from 255 toward 3. HALCON loop
                // bounds are inclusive, so entry 255 is set here.
                for (hv_i = (hv_Min + (3 * hv_Div)); hv_i.Continue(end_val53, step_val53); hv_i = hv_i.TupleAdd(step_val53))
                {
                    if (hv_R == null)
                        hv_R = new HTuple();
                    hv_R[hv_i] = 255;
                    if (hv_G == null)
                        hv_G = new HTuple();
                    hv_G[hv_i] = (255 * (1 - ((hv_i - (hv_Min + (3 * hv_Div))) / (hv_Div.TupleReal())))).TupleInt();
                    if (hv_B == null)
                        hv_B = new HTuple();
                    hv_B[hv_i] = 0;
                }
                hv_Min.Dispose();
                hv_Max.Dispose();
                hv_Div.Dispose();
                hv_i.Dispose();
            }
            catch (HalconException e)
            {
                hv_Min.Dispose();
                hv_Max.Dispose();
                hv_Div.Dispose();
                hv_i.Dispose();
                Log.SaveError(e);
            }
        }

        /// <summary>
        /// Deserialization does not run the constructor or field initializers, so every
        /// NonSerialized HALCON field would otherwise be null. This method recreates them as empty
        /// objects; the job is not restored here and is looked up again by the next GetImage.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            hRegion = new HRegion();
            h_region = new HRegion();
            InputImageOri = new HImage();
            h_imageR = new HImage();
            h_imageG = new HImage();
            h_imageB = new HImage();
            hObjectImage = new HObject();
            inputImage = new HImage();
            outputTemp = new HImage();
            outputHImageEX = new HImageEX();
        }
    }
}
