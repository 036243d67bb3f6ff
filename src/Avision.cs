using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HalconDotNet;

namespace Garretor.Avision
{
    public enum Format { Image, RGB }

    public enum DataType { HImage, Bool }

    public static class Log
    {
        /// <summary>
        /// 记录异常到程序目录下的 Error.log
        /// </summary>
        public static void SaveError(Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log"), DateTime.Now + " " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// An image that a step publishes, tagged with its format.
    /// </summary>
    [Serializable]
    public class HImageEX : HImage
    {
        public Format Format;

        public HImageEX()
        {
        }

        private HImageEX(HImage image) : base(image)
        {
        }

        public static HImageEX Instance(HImage image)
        {
            return new HImageEX(image);
        }
    }

    /// <summary>
    /// A step of a job. It runs, then publishes named outputs that later steps link to as
    /// "step name.output name".
    /// </summary>
    [Serializable]
    public abstract class ToolBase
    {
        public string toolName;
        /// <summary>
        /// Set while the step is run from its editor.
        /// </summary>
        public bool Runtool = false;
        internal Dictionary<string, Tuple<string, object>> D_outPut = new Dictionary<string, Tuple<string, object>>();

        public abstract bool ExeModule();

        public void DeleteOutput()
        {
            D_outPut.Clear();
        }

        public void AddOutPutParam(string name, string type, object value)
        {
            D_outPut[name] = Tuple.Create(type, value);
        }

        /// <summary>
        /// The job that holds this step. While the step is still being created, that is the job
        /// selected in the job tree.
        /// </summary>
        public Cthread GetJob()
        {
            return Cthread.L_job.FirstOrDefault(job => job.L_tool.Contains(this))
                ?? Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text);
        }

        /// <summary>
        /// 运行并在输出窗口显示状态
        /// </summary>
        public bool Run()
        {
            bool ok = ExeModule();
            UI_Out.M_instance.Output(toolName + (ok ? " 运行成功" : " 运行失败"), ok ? Color.Green : Color.Red);
            return ok;
        }
    }

    /// <summary>
    /// The first step of a job made from an image file: it reads the file and publishes "图像".
    /// </summary>
    [Serializable]
    public class ImageSource : ToolBase
    {
        public string fileName;

        public override bool ExeModule()
        {
            try
            {
                DeleteOutput();
                AddOutPutParam("图像", DataType.HImage.ToString(), new HImage(fileName));
                return true;
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// A job: its steps, run in order.
    /// </summary>
    [Serializable]
    public class Cthread
    {
        internal static List<Cthread> L_job = new List<Cthread>();
        public string jobName;
        internal List<ToolBase> L_tool = new List<ToolBase>();

        public static Cthread FindJobByName(string jobName)
        {
            return L_job.FirstOrDefault(job => job.jobName == jobName);
        }

        /// <summary>
        /// The link of the first image output of the steps, or null.
        /// </summary>
        public string GetOneImage()
        {
            foreach (ToolBase tool in L_tool)
                foreach (var output in tool.D_outPut)
                    if (output.Value.Item1 == DataType.HImage.ToString())
                        return tool.toolName + "." + output.Key;
            return null;
        }

        /// <summary>
        /// The value published under the link "step name.output name", whatever its type, or null.
        /// </summary>
        public object GetOutPutParamByName(string link, DataType dataType)
        {
            int dot = link.IndexOf('.');
            ToolBase tool = L_tool.FirstOrDefault(t => t.toolName == link.Substring(0, dot));
            return tool != null && tool.D_outPut.TryGetValue(link.Substring(dot + 1), out var output) ? output.Item2 : null;
        }

        public void Run()
        {
            foreach (ToolBase tool in L_tool)
                tool.Run();
        }
    }

    /// <summary>
    /// 输出窗口
    /// </summary>
    public class UI_Out : RichTextBox
    {
        public static UI_Out M_instance;

        public UI_Out()
        {
            M_instance = this;
            ReadOnly = true;
        }

        public void Output(string text, Color color)
        {
            SelectionStart = TextLength;
            SelectionColor = color;
            AppendText(DateTime.Now.ToString("HH:mm:ss ") + text + Environment.NewLine);
        }

        public void OutputMsg(string text, Color color)
        {
            Output(text, color);
        }
    }
}
