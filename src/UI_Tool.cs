/*
 * The main window. It keeps the jobs in the static Cthread.L_job and shows one tree node per job,
 * labelled with the job's name. The selected job is always found again from that node's text, so
 * job names are kept unique by NewJobName and OpenJob. The constructor creates the single step
 * editor and the output panel before any job runs. Every button action is wrapped so that a
 * failure is logged and reported in red instead of escaping. Each command-line file becomes a job
 * that is run once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using ZenviNo;

namespace Garretor.Avision
{
    /// <summary>
    /// The main window: the job tree, the selected job's steps, the output panel and the buttons
    /// that add, edit, run, save and open.
    /// </summary>
    public class UI_Tool : Form
    {
        public static UI_Tool M_instance;
        public TreeView jobView = new TreeView { Dock = DockStyle.Left, Width = 160, HideSelection = false };
        internal ListBox toolView = new ListBox { Dock = DockStyle.Fill };
        /// <summary>
        /// Read from the DisplayNameAttribute on ImagePropre when the class is first used. First()
        /// throws if the attribute is missing, which stops the type from initializing.
        /// </summary>
        private static readonly string toolDisplayName = TypeDescriptor.GetAttributes(typeof(ImagePropre)).OfType<DisplayNameAttribute>().First().DisplayName;

        /// <summary>
        /// Makes a job for each image file, whose step 图像源 reads the file, and runs it once.
        /// </summary>
        public UI_Tool(string[] fileNames)
        {
            M_instance = this;
            Text = "视觉检测";
            Size = new Size(900, 600);
            // The editor registers itself in UI_ImagePropre.Instance. AddTool and OpenTool use
            // that instance.
            new UI_ImagePropre();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            AddButton(buttons, "添加" + toolDisplayName, () => AddTool());
            AddButton(buttons, "编辑步骤", OpenTool);
            // Does nothing when no job is selected.
            AddButton(buttons, "运行流程", () => SelectedJob()?.Run());
            AddButton(buttons, "保存流程", () =>
            {
                using (var dialog = new SaveFileDialog { Filter = "流程|*.job" })
                    if (SelectedJob() != null && dialog.ShowDialog() == DialogResult.OK)
                        SaveJob(SelectedJob(), dialog.FileName);
            });
            AddButton(buttons, "打开流程", () =>
            {
                using (var dialog = new OpenFileDialog { Filter = "流程|*.job" })
                    if (dialog.ShowDialog() == DialogResult.OK)
                        OpenJob(dialog.FileName);
            });
            Controls.Add(toolView);
            Controls.Add(jobView);
            Controls.Add(buttons);
            // UI_Out's constructor sets UI_Out.M_instance. It has to exist before the loop below
            // runs jobs, because every step run writes its status there.
            Controls.Add(new UI_Out { Dock = DockStyle.Bottom, Height = 150 });
            jobView.AfterSelect += (s, e) => ShowTools();
            toolView.DoubleClick += (s, e) => OpenTool();
            foreach (string fileName in fileNames)
            {
                var job = new Cthread { jobName = NewJobName() };
                job.L_tool.Add(new ImageSource { toolName = "图像源", fileName = fileName });
                AddJob(job);
                job.Run();
            }
        }

        private static void AddButton(FlowLayoutPanel panel, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                try
                {
                    // An exception is logged to Error.log and shown as the button text followed by
                    // 失败.
                    click();
                }
                catch (Exception ex)
                {
                    Log.SaveError(ex);
                    UI_Out.M_instance.Output(text + "失败", Color.Red);
                }
            };
            panel.Controls.Add(button);
        }

        private static string NewJobName()
        {
            int n = 1;
            // Gaps are filled first. For example, with 流程1 and 流程3 open, the new name is 流程2.
            while (Cthread.FindJobByName("流程" + n) != null)
                n++;
            return "流程" + n;
        }

        private void AddJob(Cthread job)
        {
            Cthread.L_job.Add(job);
            // The new job's node becomes the selected one, so the new job becomes the selected
            // job.
            jobView.SelectedNode = jobView.Nodes.Add(job.jobName);
            ShowTools();
        }

        internal Cthread SelectedJob()
        {
            // Looks the job up by the node text. This relies on unique job names.
            return jobView.SelectedNode == null ? null : Cthread.FindJobByName(jobView.SelectedNode.Text);
        }

        private void ShowTools()
        {
            toolView.Items.Clear();
            if (SelectedJob() != null)
                toolView.Items.AddRange(SelectedJob().L_tool.Select(tool => tool.toolName).ToArray());
        }

        /// <summary>
        /// Adds a step to the selected job, named after its DisplayName.
        /// </summary>
        internal ImagePropre AddTool()
        {
            Cthread job = SelectedJob();
            if (job == null)
                return null;
            // The new step's constructor takes over the editor's link box, so the editor lets go
            // of the step it showed.
            UI_ImagePropre.Instance.tool = null;
            var tool = new ImagePropre { toolName = toolDisplayName + job.L_tool.Count };
            job.L_tool.Add(tool);
            ShowTools();
            return tool;
        }

        internal void OpenTool()
        {
            // The list box index maps straight to L_tool, because ShowTools fills the box in
            // L_tool order. Only ImagePropre steps open the editor.
            if (SelectedJob() != null && toolView.SelectedIndex >= 0 && SelectedJob().L_tool[toolView.SelectedIndex] is ImagePropre tool)
                UI_ImagePropre.Instance.Open(tool);
        }

        internal void SaveJob(Cthread job, string fileName)
        {
            // BinaryFormatter writes the job's whole object graph, including each step's outputs.
            // The static job list is not part of it.
            using (FileStream stream = File.Create(fileName))
                new BinaryFormatter().Serialize(stream, job);
        }

        /// <summary>
        /// Opens a saved job. A job of the same name that is open already keeps its name.
        /// </summary>
        internal Cthread OpenJob(string fileName)
        {
            Cthread job;
            using (FileStream stream = File.OpenRead(fileName))
                job = (Cthread)new BinaryFormatter().Deserialize(stream);
            // A clashing loaded job is renamed to a free name before it is added.
            if (Cthread.FindJobByName(job.jobName) != null)
                job.jobName = NewJobName();
            AddJob(job);
            return job;
        }
    }
}
