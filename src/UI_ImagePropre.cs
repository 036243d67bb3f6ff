/*
 * The editor window for a 预先处理 step. A single instance is created by UI_Tool and kept in Instance.
 * Open binds a step to the form, and every button and handler works on that bound step only while
 * tool is set. The grid lists the step's operation chain. Its name column is the key that ItemAt
 * uses to find the ItemType. The PropertyGrid edits the selected item's settings object in place.
 * Closing the window by hand only hides it, so the same form is reused for every step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using OldControl;
using ViewWindow;
using ViewWindow.Model;
using VisionControls;

namespace ZenviNo
{
    /// <summary>
    /// The editor of a 预先处理 step: its input link, search region, operation chain and runs.
    /// Closing it only hides it.
    /// </summary>
    public class UI_ImagePropre : Form
    {
        /// <summary>
        /// Set by the constructor. UI_Tool creates the form once, at startup.
        /// </summary>
        internal static UI_ImagePropre Instance;
        /// <summary>
        /// The operation types that ExeModule knows, with their settings classes.
        /// </summary>
        internal static readonly Dictionary<string, Type> D_itemType = new Dictionary<string, Type>
        {
            { "二值化", typeof(Binary) }, { "均值二值化", typeof(Varthreshold) }, { "填充", null },
            { "均值滤波", typeof(MeanImage) }, { "中值滤波", typeof(Medianrect) }, { "高斯滤波", typeof(GaussImage) },
            { "灰度膨胀", typeof(Graydilation) }, { "灰度腐蚀", typeof(GrayErosion) }, { "灰度开运算", typeof(GrayOpenIm) },
            { "灰度闭运算", typeof(GrayCloseIm) }, { "亮度调整", typeof(ScaleImage) }, { "锐化", typeof(Emphasize) },
            { "对比度", typeof(Illnuma) }, { "彩色转灰", typeof(ColorTran) }, { "反色", typeof(internerimage) },
            { "镜像", typeof(Mirrorimage) }, { "旋转", typeof(Rotate) }, { "Sobel", typeof(Sobelt) },
            { "Laplace", typeof(Laplace) }, { "修改图像尺寸", typeof(Changeforma) }, { "深度转灰度", typeof(Deeptogray) },
            { "深度转彩色", typeof(DeeptoRGB) }, { "深度图标定", typeof(ScaleWH) },
        };
        /// <summary>
        /// The step being edited. It is null until Open is called, and UI_Tool.AddTool sets it back
        /// to null. The buttons and handlers do nothing while it is null.
        /// </summary>
        internal ImagePropre tool;
        /// <summary>
        /// The same list object as the step's L_regions, so regions drawn in the window belong to
        /// the step.
        /// </summary>
        internal List<ROI> regions;
        internal LinkControls linkControls1 = new LinkControls { Width = 300 };
        internal HWindow_Final hWindow_Final1 = new HWindow_Final { Dock = DockStyle.Fill };
        /// <summary>
        /// Rows can't be added by hand, and only one can be selected. This keeps every row tied to
        /// an item and lets SelectedItem read a single row.
        /// </summary>
        internal DataGridView dataGridView1 = new DataGridView { Width = 300, Height = 170, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        internal RadioButton radioButton1 = new RadioButton { Name = "radioButton1", Text = "矩形", AutoSize = true };
        internal RadioButton radioButton2 = new RadioButton { Name = "radioButton2", Text = "椭圆", AutoSize = true };
        internal RadioButton radioButton3 = new RadioButton { Name = "radioButton3", Text = "圆", AutoSize = true };
        internal RadioButton radioButton4 = new RadioButton { Name = "radioButton4", Text = "无", AutoSize = true };
        internal CCheckBox cCheckBox1 = new CCheckBox { Text = "裁剪到搜索区域", AutoSize = true };
        internal ComboBox typeBox = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        internal PropertyGrid propertyGrid1 = new PropertyGrid { Width = 300, Height = 200, ToolbarVisible = false };
        internal Button addButton, removeButton, runButton;

        public UI_ImagePropre()
        {
            Instance = this;
            Text = "预先处理";
            Size = new Size(1000, 700);
            dataGridView1.Columns.Add(new DataGridViewCheckBoxColumn { Name = "enable", HeaderText = "启用", Width = 40 });
            dataGridView1.Columns.Add("type", "类型");
            dataGridView1.Columns.Add("name", "名称");
            // Only the enable column can be edited. The name cell must keep the item's name,
            // because ItemAt looks items up by it.
            dataGridView1.Columns[1].ReadOnly = dataGridView1.Columns[2].ReadOnly = true;
            typeBox.Items.AddRange(D_itemType.Keys.ToArray());
            // Selecting the first type means the add button always has a type to read.
            typeBox.SelectedIndex = 0;
            var regionPanel = new FlowLayoutPanel { Width = 300, Height = 28 };
            regionPanel.Controls.AddRange(new Control[] { radioButton1, radioButton2, radioButton3, radioButton4 });
            var panel = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 320, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            panel.Controls.AddRange(new Control[] { new Label { Text = "输入图像", AutoSize = true }, linkControls1, regionPanel, cCheckBox1, typeBox });
            addButton = NewButton(panel, "添加", () =>
            {
                string type = (string)typeBox.SelectedItem;
                // Finds the first free number. For example, if 均值滤波1 and 均值滤波3 exist, n stops at 2
                // and the new item is 均值滤波2.
                int n = 1;
                while (tool.FindItemByName(type + n) != null)
                    n++;
                // A type mapped to null (填充) gets no settings object.
                tool.L_item.Add(new ItemType { type = type, itemName = type + n, item = D_itemType[type] == null ? null : Activator.CreateInstance(D_itemType[type]) });
                LoadFrom();
            });
            removeButton = NewButton(panel, "删除", () =>
            {
                // Removes the selected item, then the chain and the property grid are shown again.
                tool.L_item.Remove(SelectedItem());
                LoadFrom();
            });
            panel.Controls.AddRange(new Control[] { dataGridView1, propertyGrid1 });
            runButton = NewButton(panel, "运行", () =>
            {
                // Runtool is true only during this call, so the step can tell it was run from the
                // editor.
                tool.Runtool = true;
                tool.Run();
                tool.Runtool = false;
            });
            NewButton(panel, "显示输入", () => tool.Dispobjimage());
            NewButton(panel, "显示输出", () => tool.Dispoutimage());
            Controls.Add(hWindow_Final1);
            Controls.Add(panel);

            foreach (RadioButton radio in new[] { radioButton1, radioButton2, radioButton3, radioButton4 })
                radio.CheckedChanged += (s, e) =>
                {
                    // CheckedChanged fires both for the button being unchecked and for the one
                    // being checked. Only the newly checked one passes, and it is handed to the
                    // step as sender.
                    if (tool != null && ((RadioButton)s).Checked)
                        tool.DrawSearchRegion(s);
                };
            cCheckBox1.CheckedChanged += (s, e) =>
            {
                if (tool != null)
                    tool.CheckRoi = cCheckBox1.Checked;
            };
            linkControls1.SelectedIndexChanged += (s, e) =>
            {
                // Returns when no step is open or no entry is selected in the list.
                if (tool == null || linkControls1.SelectedItem == null)
                    return;
                // The chosen link "step name.output name" is stored on the step before it loads
                // its input image.
                tool.Linkstring = (string)linkControls1.SelectedItem;
                tool.GetImage();
            };
            // Commits a check box click at once. Without this, CellValueChanged would wait until
            // the cell loses focus.
            dataGridView1.CurrentCellDirtyStateChanged += (s, e) => dataGridView1.CommitEdit(DataGridViewDataErrorContexts.Commit);
            dataGridView1.CellValueChanged += (s, e) =>
            {
                // Only the enable column is written back. A header row has index -1, and ItemAt
                // returns null for it.
                ItemType item = e.ColumnIndex == 0 ? ItemAt(e.RowIndex) : null;
                if (item != null)
                    item.enable = (bool)dataGridView1.Rows[e.RowIndex].Cells[0].Value;
            };
            // The grid edits the same settings object that the item holds, so changes apply
            // without copying.
            dataGridView1.SelectionChanged += (s, e) => propertyGrid1.SelectedObject = SelectedItem()?.item;
            FormClosing += (s, e) =>
            {
                // Only a close by the user is turned into Hide, so the single form survives. Other
                // reasons, such as the application exiting, close it.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// Wraps a button action: it runs only while a step is open, and any exception is written
        /// to Error.log.
        /// </summary>
        private Button NewButton(FlowLayoutPanel panel, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) =>
            {
                try
                {
                    if (tool != null)
                        click();
                }
                catch (Exception ex)
                {
                    Garretor.Avision.Log.SaveError(ex);
                }
            };
            panel.Controls.Add(button);
            return button;
        }

        private ItemType ItemAt(int row)
        {
            // Resolves a row to its item through the name column. It returns null with no step or
            // a negative row.
            return tool == null || row < 0 ? null : tool.FindItemByName((string)dataGridView1.Rows[row].Cells[2].Value);
        }

        /// <summary>
        /// Shows the step's chain again, with the settings of the selected item.
        /// </summary>
        private void LoadFrom()
        {
            tool.LoadFrom();
            propertyGrid1.SelectedObject = SelectedItem()?.item;
        }

        internal ItemType SelectedItem()
        {
            return dataGridView1.SelectedRows.Count > 0 ? ItemAt(dataGridView1.SelectedRows[0].Index) : null;
        }

        /// <summary>
        /// Shows the step in the editor with its link choices, chain, region and input image.
        /// </summary>
        internal void Open(ImagePropre step)
        {
            // The step is set first, so that the handlers fired by the following lines see it.
            tool = step;
            regions = step.L_regions;
            // Lists the outputs of the other steps in the step's job, then shows the link already
            // stored on the step.
            linkControls1.Fill(step.GetJob(), step);
            linkControls1.Text = step.Linkstring;
            Show();
            hWindow_Final1.viewWindow.displayROI(regions);
            LoadFrom();
            step.GetImage();
        }
    }
}
